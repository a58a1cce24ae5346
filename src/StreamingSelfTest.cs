/*
 * Runs a self-test of the streaming code and appends one PASS line to the report for each group of
 * checks that succeeds; the first failed check throws and stops the run. It checks password
 * generation, the coalescing and bounds of the incoming message queue, the one-frame-in-flight
 * rule in FrameFlow, and JPEG encoding and decoding. Most checks build real forms and relay
 * clients and write their private fields by reflection, so no connection is needed. The checks
 * then drive the forms by pumping the message loop on the calling thread. The steps depend on the
 * field names "client", "session", "role", "viewer", "incoming", "queue", "screen" and "end".
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace Dordavio
{
    internal static class StreamingSelfTest
    {
        /// <summary>
        /// Instance non-public lookup finds private fields declared on the runtime type, but not
        /// private fields declared only on a base class.
        /// </summary>
        internal const BindingFlags Fields = BindingFlags.Instance | BindingFlags.NonPublic;

        /// <summary>
        /// Writes a private field by name; a misspelled or inherited name makes GetField return
        /// null, so the call fails with NullReferenceException.
        /// </summary>
        internal static void Set(object instance, string field, object value)
        {
            instance.GetType().GetField(field, Fields).SetValue(instance, value);
        }

        internal static object Get(object instance, string field)
        {
            return instance.GetType().GetField(field, Fields).GetValue(instance);
        }

        /// <summary>
        /// Every check goes through here, so the first false condition ends the whole run with its
        /// reason as the exception message.
        /// </summary>
        internal static void Require(bool value, string reason)
        {
            if (!value) throw new InvalidOperationException(reason);
        }

        /// <summary>
        /// Tests the condition before pumping, so a condition that is already true returns at once.
        /// Otherwise it runs pending window messages, timers and posted calls on this thread every
        /// 5 ms. It throws only once more than timeout milliseconds have passed, so with 2000 it
        /// polls about 400 times at most.
        /// </summary>
        internal static void PumpUntil(Func<bool> ready, int timeout)
        {
            var clock = Stopwatch.StartNew();
            while (!ready())
            {
                if (clock.ElapsedMilliseconds > timeout) throw new TimeoutException("UI check timed out");
                Application.DoEvents();
                Thread.Sleep(5);
            }
        }

        public static void Run(StringBuilder report)
        {
            // Set if any of the 2000 draws starts with '0'; the check fails if none of them does.
            bool leadingZero = false;
            for (int counter = 0; counter < 2000; counter++)
            {
                string generated = Settings.Password();
                Require(Regex.IsMatch(generated, "^[0-9]{6}$"), "Password must contain exactly six digits");
                leadingZero |= generated[0] == '0';
            }
            Require(leadingZero, "Leading zeros must be preserved");
            report.AppendLine("PASS 2000 six-digit passwords, including leading zeros (values not logged)");

            // Fills the queue with a start, 50000 frames and an end, then expects started, ended
            // and frame 49999 in that order, then an empty queue. So control messages overtake the
            // frames, and only the newest frame is kept.
            var incoming = new IncomingMessages();
            incoming.Add(null, Message.New("started"));
            for (int counter = 0; counter < 50000; counter++) incoming.Add(null, Message.New("frame", "sequence", counter));
            incoming.Add(null, Message.New("ended"));
            IncomingMessages.Item item;
            Require(incoming.TryTake(out item) && Message.Text(item.Message, "type") == "started", "Lost start event");
            Require(incoming.TryTake(out item) && Message.Text(item.Message, "type") == "ended", "End event blocked by frames");
            Require(incoming.TryTake(out item) && Message.Int(item.Message, "sequence") == 49999, "Newest frame was not retained");
            Require(!incoming.TryTake(out item), "Frame queue grew unbounded");

            bool commandFull = false;
            // After the drain the queue is empty, so one of these 129 pings must hit the command
            // limit and throw IOException.
            try { for (int counter = 0; counter < 129; counter++) incoming.Add(null, Message.New("ping")); }
            catch (IOException) { commandFull = true; }
            Require(commandFull, "Command queue is unbounded");
            incoming.Clear();
            report.AppendLine("PASS 50000 queued frames coalesced; control order preserved; command queue bounded");

            // The injected clock makes latency exact: the first acknowledgement arrives 2500 ms
            // after Begin, the second 200 ms after its Begin.
            long clockNow = 0;
            var flow = new FrameFlow(() => clockNow);
            int firstSequence = flow.Begin();
            // Acknowledging the next number must not release the frame, and a second Begin while
            // one is unacknowledged must throw.
            flow.Acknowledge(firstSequence + 1);
            Require(flow.Waiting, "Wrong acknowledgement released sender");
            bool overlap = false;
            try { flow.Begin(); } catch (InvalidOperationException) { overlap = true; }
            Require(overlap, "Multiple unacknowledged frames allowed");
            clockNow = 2500;
            flow.Acknowledge(firstSequence);
            Require(!flow.Waiting && flow.Dimension < 1024, "Slow link did not lower resolution");
            int secondSequence = flow.Begin();
            // Reuses the first sequence after the second Begin, so an old acknowledgement must be
            // ignored and the sender must keep waiting.
            flow.Acknowledge(firstSequence);
            Require(flow.Waiting, "Stale acknowledgement released new frame");
            clockNow += 200;
            flow.Acknowledge(secondSequence);
            Require(!flow.Waiting && flow.Dimension > 768, "Fast link did not recover resolution");
            report.AppendLine("PASS one frame in flight; stale acknowledgements ignored; resolution adapts to latency");

            using (var decodeStarted = new ManualResetEvent(false))
            using (var releaseDecode = new ManualResetEvent(false))
            using (var decodeFinished = new ManualResetEvent(false))
            using (var owner = new MainForm(false))
            using (var relay = new RelayClient(null))
            {
                // The decoder blocks until releaseDecode is set or 5 s pass. It signals when it
                // starts and when it finishes, so the test can tell whether decoding was still
                // held.
                var decoder = new FrameDecoder(delegate(Dictionary<string, object> message) {
                    decodeStarted.Set();
                    releaseDecode.WaitOne(5000);
                    Bitmap image = new Bitmap(16, 16);
                    decodeFinished.Set();
                    return image;
                });
                using (var viewer = new ViewerForm(owner, "Synthetic test", false, false, false, decoder))
                using (var probe = new System.Windows.Forms.Timer { Interval = 15 })
                {
                    try
                    {
                        // Reading Handle creates the owner's native window before the fields below
                        // are set and messages are routed to it.
                        IntPtr ownerHandle = owner.Handle;
                        Set(owner, "client", relay);
                        Set(owner, "session", "test");
                        Set(owner, "role", "viewer");
                        Set(owner, "viewer", viewer);
                        // Starts a decode that stays blocked; the code below checks that the UI
                        // thread keeps working while it waits.
                        viewer.SetFrame(Message.New("frame"));
                        Require(decodeStarted.WaitOne(2000), "Decoder did not start");
                        int pulses = 0;
                        probe.Tick += delegate { pulses++; };
                        probe.Start();
                        IncomingMessages queue = (IncomingMessages)Get(owner, "incoming");
                        // Floods the owner's incoming queue with 5000 frames for the session. The
                        // timer must still tick five times within 2 s, which shows the window loop
                        // is not starved.
                        for (int counter = 0; counter < 5000; counter++) queue.Add(relay, Message.New("frame", "session", "test"));
                        PumpUntil(delegate { return pulses >= 5; }, 2000);
                        Require(!decodeFinished.WaitOne(0), "Slow decoder was not held during UI test");
                        // The end message must still get through the flood. The owner clears its
                        // session, but the viewer stays open, marked Ended, with its controls kept
                        // so the reason can still be read.
                        queue.Add(relay, Message.New("ended", "session", "test", "reason", "test end"));
                        PumpUntil(delegate { return Get(owner, "session") == null; }, 1000);
                        Require(viewer.Ended && !viewer.IsDisposed && !owner.IsDisposed, "Disconnect did not preserve the reason and main window");
                        Require(viewer.Controls.Count > 0, "Disconnect cleared the window");
                        report.AppendLine("PASS UI timer and disconnect remain responsive during blocked decoding and frame flood; end reason remains visible");
                    }
                    finally
                    {
                        // Always releases the blocked decoder, even on failure, so its thread can
                        // finish before the events and forms are disposed; only a decoder that
                        // started is awaited, so a failure to start remains the reported cause.
                        releaseDecode.Set();
                        if (decodeStarted.WaitOne(0)) Require(decodeFinished.WaitOne(2000), "Decoder did not stop");
                    }
                }
            }

            Dictionary<string, object> jpegMessage;
            // Builds one 1600x900 frame message by hand with sequence 17. It also checks that
            // EncodedFrame output for a plain desktop fits in 49152 bytes (48 KiB).
            using (Bitmap source = new Bitmap(1600, 900))
            using (var memory = new MemoryStream())
            {
                using (Graphics graphics = Graphics.FromImage(source)) graphics.Clear(Color.CornflowerBlue);
                source.Save(memory, ImageFormat.Jpeg);
                jpegMessage = Message.New("frame", "sequence", 17, "width", 1600,
                    "height", 900, "data", Convert.ToBase64String(memory.ToArray()));
                EncodedFrame encoded = EncodedFrame.Encode(source, 80);
                Require(encoded.Data.Length <= 49152, "Simple desktop exceeds frame budget");
                FrameValidator.Validate(encoded.Data, encoded.Width, encoded.Height);
            }
            // A decoder with no delegate is used here, so this checks the real JPEG path running
            // in the background.
            using (var decoder = new FrameDecoder(null))
            {
                decoder.Submit(jpegMessage);
                Bitmap image = null;
                string failure = null;
                int completedSequence = 0;
                // Polls until Take gives an image or a failure. The result must keep 1600x900 and
                // report the sequence 17 it was submitted with.
                PumpUntil(delegate { image = decoder.Take(out failure, out completedSequence); return image != null || failure != null; }, 5000);
                Require(failure == null && image.Width == 1600 && image.Height == 900, "JPEG decoder failed");
                Require(completedSequence == 17, "Decoded frame lost acknowledgement sequence");
                image.Dispose();
                // "invalid" is not valid frame data, so the decoder must report a failure. Any
                // image that comes out meanwhile is disposed inside the loop.
                decoder.Submit(Message.New("frame", "width", 1600, "height", 900, "data", "invalid"));
                PumpUntil(delegate { image = decoder.Take(out failure); if (image != null) image.Dispose(); return failure != null; }, 2000);
                report.AppendLine("PASS background JPEG decoding and malformed-frame recovery");
            }

            CheckViewerLifecycle(report);
            CheckRecovery(report);
        }

        /// <summary>
        /// Runs three viewer sessions of 40 frames each, 120 in all. Each frame needs its own
        /// frame_ack, must show at its decoded size, and must survive a resize, a repaint and a
        /// mouse move. Ending each session must close only the viewer.
        /// </summary>
        private static void CheckViewerLifecycle(StringBuilder report)
        {
            using (var owner = new MainForm(false))
            using (var relay = new RelayClient(null))
            {
                IntPtr ownerHandle = owner.Handle;
                Set(owner, "client", relay);
                // The relay's private outgoing queue, read directly to see acknowledgements and
                // input commands in the order they were sent.
                var outgoing = (BlockingCollection<Dictionary<string, object>>)Get(relay, "queue");
                for (int session = 0; session < 3; session++)
                using (var viewer = new ViewerForm(owner, "Synthetic render test", true, false, false, null))
                {
                    Set(owner, "session", "render-test");
                    Set(owner, "role", "viewer");
                    Set(owner, "viewer", viewer);
                    IntPtr viewerHandle = viewer.Handle;
                    PictureBox picture = (PictureBox)Get(viewer, "screen");
                    for (int sequence = 1; sequence <= 40; sequence++)
                    {
                        // Odd sequences are 1600x900 and even ones 1024x768, so every frame
                        // changes the picture size.
                        int width = sequence % 2 == 0 ? 1024 : 1600;
                        int height = sequence % 2 == 0 ? 768 : 900;
                        using (var bitmap = new Bitmap(width, height))
                        {
                            using (Graphics graphics = Graphics.FromImage(bitmap))
                                graphics.Clear(sequence % 2 == 0 ? Color.Coral : Color.CornflowerBlue);
                            EncodedFrame encoded = EncodedFrame.Encode(bitmap, 55);
                            viewer.SetFrame(Message.New("frame", "sequence", sequence, "width", encoded.Width,
                                "height", encoded.Height, "data", Convert.ToBase64String(encoded.Data)));
                        }
                        Dictionary<string, object> acknowledgement = null;
                        // Waits up to 3 s for the first outgoing message, which must be the
                        // acknowledgement of this exact sequence.
                        PumpUntil(delegate { return outgoing.TryTake(out acknowledgement); }, 3000);
                        Require(Message.Text(acknowledgement, "type") == "frame_ack" && Message.Int(acknowledgement, "sequence") == sequence,
                            "Displayed frame was not acknowledged");
                        Require(picture.Image != null && picture.Image.Width == width && picture.Image.Height == height,
                            "Displayed image dimensions changed unexpectedly");
                        viewer.ClientSize = sequence % 2 == 0 ? new Size(900, 600) : new Size(1100, 760);
                        // DrawToBitmap forces a full paint at the new client size, so a drawing
                        // error with the new frame would surface here.
                        using (var drawn = new Bitmap(viewer.Width, viewer.Height))
                            viewer.DrawToBitmap(drawn, new Rectangle(Point.Empty, drawn.Size));
                        // OnMouseMove is protected, so it is called by reflection on the picture's
                        // center. Whatever it queues must be input commands only.
                        typeof(Control).GetMethod("OnMouseMove", Fields)
                            .Invoke(picture, new object[] { new MouseEventArgs(MouseButtons.None, 0, picture.Width / 2, picture.Height / 2, 0) });
                        Dictionary<string, object> command;
                        while (outgoing.TryTake(out command)) Require(Message.Text(command, "type") == "input", "Unexpected viewer command");
                    }
                    owner.EndSession();
                    Require(viewer.IsDisposed && !owner.IsDisposed, "Ending viewer closed the main window");
                    Dictionary<string, object> cleanup;
                    // Drains leftover messages so the next session's first TryTake sees its own
                    // acknowledgement.
                    do ; while (outgoing.TryTake(out cleanup));
                }
            }
            report.AppendLine("PASS 120 frames rendered in viewer with changing dimensions, mouse messages and three reconnects; main window survives");
        }

        private static void CheckRecovery(StringBuilder report)
        {
            using (var relay = new RelayClient(null))
            {
                BlockingCollection<Dictionary<string, object>> queue = (BlockingCollection<Dictionary<string, object>>)Get(relay, "queue");
                // After CompleteAdding, adding to a BlockingCollection throws
                // InvalidOperationException. Send is expected to turn this into IOException.
                queue.CompleteAdding();
                bool converted = false;
                try { relay.Send(Message.New("input", "action", "release")); }
                catch (IOException) { converted = true; }
                Require(converted, "Queue closure escaped the handled connection error path");
            }
            report.AppendLine("PASS concurrent send/queue closure surfaces as a handled connection error");

            using (var owner = new MainForm(false))
            {
                using (var viewer = new ViewerForm(owner, "Recovery test", true, false, false, null))
                {
                    IntPtr ownerHandle = owner.Handle;
                    Set(owner, "session", "recovery");
                    Set(owner, "role", "viewer");
                    Set(owner, "viewer", viewer);
                    // "malformed" is not decodable, so the viewer must end itself. The owner must
                    // clear the session, and both windows must stay open.
                    viewer.SetFrame(Message.New("frame", "width", 800, "height", 600, "data", "malformed"));
                    PumpUntil(delegate { return viewer.Ended; }, 2000);
                    Require(!owner.IsDisposed && !viewer.IsDisposed && Get(owner, "session") == null,
                        "Decoder failure exited the app or left access active");
                    PictureBox screen = (PictureBox)Get(viewer, "screen");
                    // The reason must be the only child of the picture box, with no image left
                    // behind.
                    Require(screen.Image == null && screen.Controls.Count == 1
                        && screen.Controls[0].Text.Contains("прочитать кадр"), "Decoder failure has no visible reason");
                    // Installs a newer session before clicking the old viewer's end control.
                    // Closing the old window must then leave "new-session" in place.
                    Set(owner, "session", "new-session");
                    object end = Get(viewer, "end");
                    typeof(Control).GetMethod("OnClick", Fields).Invoke(end, new object[] { EventArgs.Empty });
                    Require(viewer.IsDisposed && (string)Get(owner, "session") == "new-session",
                        "Old session window ended the new session or failed to close");
                    // Throwing and catching gives the exception a real stack trace. After
                    // handling, the session must be cleared while the main form stays open.
                    try { throw new InvalidOperationException("PRIVATE_TEST_CONTENT_MUST_NOT_BE_LOGGED"); }
                    catch (Exception exception) { Program.HandleUiException(owner, exception); }
                    Require(Get(owner, "session") == null && !owner.IsDisposed, "UI recovery failed to revoke access without exiting");
                }
            }
            report.AppendLine("PASS malformed-frame reason persists, closing old result cannot end a new session, UI recovery revokes access without exiting");
        }
    }
}
