/*
 * Shares the host's primary screen and applies the viewer's input. Start runs a background loop
 * that captures the screen, scales it to fit flow.Dimension and encodes it as a JPEG at the
 * current quality. The loop then sends the frame and waits until Acknowledge clears flow.Waiting
 * before it captures again. Input turns viewer messages into SendInput events, using the width and
 * height of the last frame sent, and records held keys and buttons so that Release and Dispose can
 * let go of them. The failed callback runs on the capture thread when acknowledgements stop for 20
 * seconds or capture throws.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace Dordavio {
    /// <summary>
    /// The host's side of a session: sends the primary screen as JPEG frames, one in flight, and
    /// applies the viewer's input through SendInput, remembering what is held down.
    /// </summary>
    internal sealed class Desktop : IDisposable {
        private readonly RelayClient client;
        private readonly string session;
        private readonly Action<string> failed;
        /// <summary>
        /// Shared between the capture thread, which begins frames, and the caller of Acknowledge.
        /// </summary>
        private readonly FrameFlow flow = new FrameFlow ();
        /// <summary>
        /// Held virtual-key codes, added on down and removed on up, so Release sends an up for each
        /// one that is still down.
        /// </summary>
        private readonly HashSet<int> keys = new HashSet<int> ();
        private readonly HashSet<string> buttons = new HashSet<string> ();
        /// <summary>
        /// Set by Dispose and read by the capture loop, which stops at its next check.
        /// </summary>
        private volatile bool stopped;
        /// <summary>
        /// Width and height start at 1 so that Input before the first frame does not divide by
        /// zero; afterwards they hold the size of the last frame sent, which is what viewer
        /// positions refer to.
        /// </summary>
        private volatile int quality = 55, fps = 10, width = 1, height = 1;
        public Desktop (RelayClient client, string session, Action<string> failed) {
            this.client = client;
            this.session = session;
            this.failed = failed;
        }
        public void Start () {
            // Background, so the capture thread does not keep the process alive after the forms
            // close.
            new Thread (Run) { IsBackground = true, Name = "DordaVio screen" }.Start ();
        }
        public void Acknowledge (int sequence) {
            flow.Acknowledge (sequence);
        }
        public void SetQuality (int quality, int fps) {
            // Out-of-range values are clamped, for example quality 100 and fps 60 become 90 and
            // 30; the loop uses the new values from its next frame.
            this.quality = Math.Max (25, Math.Min (90, quality));
            this.fps = Math.Max (1, Math.Min (30, fps));
        }
        private void Run () {
            try {
                while (!stopped) {
                    long started = Environment.TickCount;
                    Rectangle bounds = Screen.PrimaryScreen.Bounds;
                    // The larger side is fitted to flow.Dimension and never enlarged; for example,
                    // Dimension 1024 on a 1920 × 1080 screen gives scale 0.533 and a 1024 × 576
                    // frame.
                    double scale = Math.Min (1.0, (double)flow.Dimension / Math.Max (bounds.Width, bounds.Height));
                    EncodedFrame encoded;
                    using (var screen = new Bitmap (bounds.Width, bounds.Height, PixelFormat.Format24bppRgb))
                    using (var frame = new Bitmap (Math.Max (1, (int)(bounds.Width * scale)), Math.Max (1, (int)(bounds.Height * scale)), PixelFormat.Format24bppRgb)) {
                        // The screen is captured at full size first and then drawn scaled into the
                        // smaller bitmap.
                        using (var graphics = Graphics.FromImage (screen))
                            graphics.CopyFromScreen (bounds.Location, Point.Empty, bounds.Size);
                        using (var graphics = Graphics.FromImage (frame))
                            graphics.DrawImage (screen, 0, 0, frame.Width, frame.Height);
                        encoded = EncodedFrame.Encode (frame, quality);
                    }
                    // Updated before the frame goes out, so input aimed at this frame is mapped
                    // with its size.
                    width = encoded.Width;
                    height = encoded.Height;
                    // The sequence comes from flow.Begin, and the loop below holds the next
                    // capture until this frame is acknowledged.
                    client.Send (Message.New ("frame", "session", session, "sequence", flow.Begin (), "width", encoded.Width,
                        "height", encoded.Height, "data", Convert.ToBase64String (encoded.Data)));
                    while (!stopped && flow.Waiting) {
                        // After 20000 ms without an acknowledgement, the session is reported
                        // failed and the thread ends.
                        if (flow.WaitMilliseconds > 20000) {
                            failed ("Удалённый компьютер не подтверждает кадры. Сеанс завершён.");
                            return;
                        }
                        Thread.Sleep (10);
                    }
                    // The wait for the acknowledgement counts against the frame budget; at 10 fps
                    // the budget is 100 ms, so a frame that took 40 ms sleeps for 60 ms, and one
                    // that took more does not sleep.
                    int rest = (int)(1000 / fps - (Environment.TickCount - started));
                    if (rest > 0)
                        Thread.Sleep (rest);
                }
            } catch (Exception ex) {
                // Errors after Dispose come from stopping, so they are neither logged nor
                // reported.
                if (stopped)
                    return;
                DiagnosticLog.Write ("desktop.capture.failed", ex);
                failed ("Не удалось передать изображение экрана. Сеанс завершён.");
            }
        }
        /// <summary>
        /// Applies one input message from the viewer; positions are in frame pixels and become
        /// absolute coordinates, 0 to 65535 across the screen.
        /// </summary>
        public void Input (Dictionary<string, object> message) {
            string action = Message.Text (message, "action");
            // Release lets go of everything held, as recorded in keys and buttons.
            if (action == "release") {
                Release ();
                return;
            }
            // Key state is recorded before the event is sent, so a later release covers this key.
            if (action == "key") {
                int key = Message.Int (message, "key");
                bool down = Message.Flag (message, "down");
                if (down)
                    keys.Add (key);
                else
                    keys.Remove (key);
                Key (key, down);
                return;
            }
            // Every mouse event carries move and absolute, so the pointer goes to x and y in the
            // same event as a click or wheel turn.
            int flags = MouseMove | MouseAbsolute, data = 0;
            string button = Message.Text (message, "button");
            // A button name outside ButtonNames fails this test and reaches the return below, so
            // it sends nothing.
            if (action == "button" && Array.IndexOf (ButtonNames, button) >= 0) {
                bool down = Message.Flag (message, "down");
                if (down)
                    buttons.Add (button);
                else
                    buttons.Remove (button);
                flags |= ButtonFlag (button, down);
            } else if (action == "wheel") {
                flags |= MouseWheel;
                // The wheel delta is passed through unchanged as the event's data.
                data = Message.Int (message, "delta");
            } else if (action != "move")
                return;
            // A frame position becomes 0 to 65535 across the screen; for example, x 512 on a
            // 1024-wide frame gives 512 × 65536 / 1024 = 32768.
            Mouse (Message.Int (message, "x") * 65536 / width, Message.Int (message, "y") * 65536 / height, data, flags);
        }
        /// <summary>
        /// Sends an up for every held key and then every held button, and empties both sets; the
        /// button events carry no move flag, so the pointer stays where it is.
        /// </summary>
        private void Release () {
            foreach (int key in keys)
                Key (key, false);
            keys.Clear ();
            foreach (string button in buttons)
                Mouse (0, 0, 0, ButtonFlag (button, false));
            buttons.Clear ();
        }
        public void Dispose () {
            // Stopping before releasing means the loop sends no further frame once its current
            // step ends.
            stopped = true;
            Release ();
        }

        private static readonly string [] ButtonNames = { "left", "right", "middle" };
        /// <summary>
        /// These are the Win32 values for a mouse move, a wheel turn, absolute coordinates and a
        /// key going up.
        /// </summary>
        private const int MouseMove = 0x1, MouseWheel = 0x800, MouseAbsolute = 0x8000, KeyUp = 0x2;
        /// <summary>
        /// Down flags are 0x2, 0x8 and 0x20 for left, right and middle; each up flag is twice its
        /// down flag.
        /// </summary>
        private static int ButtonFlag (string button, bool down) {
            // The index 0, 1 or 2 shifts 0x2 by 0, 2 or 4 bits; for example, right gives 0x8 for
            // down and 0x10 for up.
            int flag = 0x2 << (Array.IndexOf (ButtonNames, button) * 2);
            return down ? flag : flag * 2;
        }
        private static void Mouse (int x, int y, int data, int flags) {
            // Type 0 marks a mouse event and type 1 a keyboard event for SendInput.
            var input = new NativeInput { Type = 0 };
            input.Data.Mouse = new MouseInput { X = x, Y = y, Data = data, Flags = flags };
            SendInput (1, new [] { input }, Marshal.SizeOf (typeof (NativeInput)));
        }
        private static void Key (int key, bool down) {
            var input = new NativeInput { Type = 1 };
            // Scan stays 0 and no scan-code flag is set, so the virtual-key code is what Windows
            // uses.
            input.Data.Keyboard = new KeyboardInput { Key = (ushort)key, Flags = down ? 0 : KeyUp };
            SendInput (1, new [] { input }, Marshal.SizeOf (typeof (NativeInput)));
        }
        [DllImport ("user32.dll", SetLastError = true)]
        private static extern uint SendInput (uint count, NativeInput [] inputs, int size);
        [StructLayout (LayoutKind.Sequential)]
        private struct NativeInput {
            public int Type;
            public InputData Data;
        }
        /// <summary>
        /// Both structs start at offset 0 as in the Win32 union, and the union takes the size of
        /// the larger, MouseInput.
        /// </summary>
        [StructLayout (LayoutKind.Explicit)]
        private struct InputData {
            [FieldOffset (0)] public MouseInput Mouse;
            [FieldOffset (0)] public KeyboardInput Keyboard;
        }
        [StructLayout (LayoutKind.Sequential)]
        private struct MouseInput {
            /// <summary>
            /// The field order follows the Win32 MOUSEINPUT struct; Time 0 lets the system stamp
            /// the event.
            /// </summary>
            public int X, Y, Data, Flags, Time;
            public IntPtr Extra;
        }
        [StructLayout (LayoutKind.Sequential)]
        private struct KeyboardInput {
            public ushort Key, Scan;
            public int Flags, Time;
            public IntPtr Extra;
        }
    }
}
