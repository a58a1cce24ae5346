/*
 * Starts diagnostic logging and installs two exception hooks, then takes one of two paths. With
 * "--smoke-test" as the first argument it runs SmokeTest and exits with its result code; otherwise
 * it holds a per-user named mutex so only one main window runs, and shows MainForm. UI-thread
 * errors go through HandleUiException, which makes one recovery attempt before quitting. Settings
 * supplies the stored local token and fresh six-digit passwords. SmokeTest drives two RelayClient
 * instances as host and viewer through a full session and writes a PASS/FAIL report next to the
 * log.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace Dordavio
{
    internal static class Program
    {
        /// <summary>
        /// True only while a recovery attempt runs, so an error raised by RecoverUiError itself, or
        /// by the message box, exits the application instead of recursing.
        /// </summary>
        private static bool recovering;

        /// <summary>
        /// Logs the error, then asks the live form to recover or, with no usable form, shows the
        /// log folder in a message box. A second error during that attempt ends the process.
        /// </summary>
        internal static void HandleUiException(MainForm main, Exception error)
        {
            DiagnosticLog.Write("ui.unhandled", error);
            if (recovering) {
                Application.Exit();
                return;
            }
            // Set before calling into the form, so any nested ThreadException raised during
            // recovery takes the exit path above.
            recovering = true;
            try {
                if (main != null && !main.IsDisposed) main.RecoverUiError();
                else MessageBox.Show("Ошибка DordaVio. Журнал: " + DiagnosticLog.Folder,
                    "DordaVio", MessageBoxButtons.OK, MessageBoxIcon.Error);
            } catch (Exception fatal) {
                DiagnosticLog.Write("ui.recovery.failed", fatal);
                MessageBox.Show("Не удалось восстановить окно. Перезапустите DordaVio. Журнал: " +
                    DiagnosticLog.Folder, "DordaVio", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Application.Exit();
            } finally {
                // Cleared in finally, so a later, unrelated error gets its own recovery attempt.
                recovering = false;
            }
        }

        [STAThread]
        private static void Main(string[] args)
        {
            // Expected smoke arguments: args[0] is "--smoke-test", args[1] the report path, and
            // optional args[2] the mode.
            bool smoke = args.Length > 0 && args[0] == "--smoke-test";
            // The log sits beside the report: a report path "out.txt" gives "<full
            // path>\out.txt.log", which SmokeTest later reads back as output + ".log". Outside
            // smoke mode the log uses its default location.
            DiagnosticLog.Initialize(smoke && args.Length > 1 ? Path.GetFullPath(args[1]) + ".log" : null);
            AppDomain.CurrentDomain.UnhandledException += (sender, e) =>
                DiagnosticLog.Write("application.fatal terminating=" + e.IsTerminating,
                    e.ExceptionObject as Exception);
            // In smoke mode UI-thread exceptions are thrown on instead of reaching
            // ThreadException, so they surface as failures; in normal mode they are caught and
            // routed to HandleUiException.
            Application.SetUnhandledExceptionMode(smoke
                ? UnhandledExceptionMode.ThrowException
                : UnhandledExceptionMode.CatchException);
            MainForm main = null;
            // The handler captures the variable main, not its current value. It sees null until
            // the form is created below, and until then errors fall back to a message box.
            Application.ThreadException += (sender, e) => HandleUiException(main, e.Exception);
            // Both calls must come before any window is created; SetCompatibleTextRenderingDefault
            // throws once a window exists, which is why the smoke branch also comes after them.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            if (smoke) {
                // The test result (0 pass, 1 fail) becomes the process exit code.
                Environment.Exit(SmokeTest.Run(args));
                return;
            }
            // The user's SID makes the mutex name per account; where WindowsIdentity is not
            // implemented, the user name stands in.
            string id; try { id = WindowsIdentity.GetCurrent().User.Value; } catch (NotImplementedException) { id = Environment.UserName; /* Mono has no SID. */ }
            bool created;
            // The "Local\" prefix scopes the name to the current logon session. Requesting initial
            // ownership means created is true only for the first instance, which then owns the
            // mutex.
            using (Mutex mutex = new Mutex(true, "Local\\DordaVio-" + id, out created)) {
                if (!created) {
                    MessageBox.Show("DordaVio уже запущен. Откройте его окно на панели задач.",
                        "DordaVio", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    // Returning here skips ReleaseMutex, which is correct because this instance
                    // never owned the mutex.
                    return;
                }
                try {
                    main = new MainForm(true);
                    Application.Run(main);
                } catch (Exception error) {
                    DiagnosticLog.Write("application.run.failed", error);
                    MessageBox.Show("Не удалось запустить DordaVio. Журнал: " +
                        DiagnosticLog.Folder, "DordaVio", MessageBoxButtons.OK, MessageBoxIcon.Error);
                } finally {
                    // Released in finally so the name is freed even when startup or the message
                    // loop throws.
                    mutex.ReleaseMutex();
                }
            }
            DiagnosticLog.Write("application.exit", null);
        }
    }

    internal static class Settings
    {
        /// <summary>
        /// Returns the per-user secret kept in LocalApplicationData, encrypted with DPAPI for the
        /// current user. A file that cannot be decrypted, or that decrypts to anything other than
        /// 64 lowercase hex characters, is overwritten with a new value from Message.Random(32).
        /// Other I/O errors are not caught and reach the caller.
        /// </summary>
        public static string LoadToken()
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DordaVio");
            string file = Path.Combine(folder, "identity.dat");
            Directory.CreateDirectory(folder);
            if (File.Exists(file)) {
                try {
                    string value = Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(file), null, DataProtectionScope.CurrentUser));
                    // A value of the wrong format falls through to regeneration just as a
                    // decryption failure does.
                    if (Regex.IsMatch(value, "^[a-f0-9]{64}$")) return value;
                } catch (CryptographicException) { /* Replace an incompatible local secret. */ }
            }
            string created = Message.Random(32);
            File.WriteAllBytes(file, ProtectedData.Protect(Encoding.UTF8.GetBytes(created), null, DataProtectionScope.CurrentUser));
            return created;
        }

        /// <summary>
        /// Builds a six-digit numeric password by rejection sampling over cryptographic random
        /// bytes. Bytes 250 to 255 are dropped because 250 is a multiple of 10, so each digit stays
        /// equally likely; byte 137 gives '7', byte 252 is skipped. A 32-byte batch almost always
        /// yields six digits, and the loop refills it when it does not.
        /// </summary>
        public static string Password()
        {
            byte[] raw = new byte[32];
            StringBuilder value = new StringBuilder(6);
            using (RNGCryptoServiceProvider random = new RNGCryptoServiceProvider()) {
                while (value.Length < 6) {
                    random.GetBytes(raw);
                    foreach (byte item in raw) {
                        if (item < 250) {
                            value.Append((char)('0' + item % 10));
                            if (value.Length == 6) break;
                        }
                    }
                }
            }
            return value.ToString();
        }
    }

    internal static class SmokeTest
    {
        /// <summary>
        /// Runs one self-test selected by args[2] (streaming, consent, desktop or render) or, with
        /// no mode, the full relay integration test. It writes the report to args[1] (default
        /// "smoke-test.txt") and returns 0 on success; any exception becomes a FAIL line and return
        /// code 1.
        /// </summary>
        public static int Run(string[] args)
        {
            string output = args.Length > 1 ? args[1] : "smoke-test.txt";
            StringBuilder report = new StringBuilder();
            try {
                if (args.Length > 2 && args[2] == "--streaming") {
                    StreamingSelfTest.Run(report);
                    // The log was opened under this same name plus ".log" at startup, so the
                    // entries from the streaming test can be checked here.
                    string log = File.ReadAllText(output + ".log");
                    // The log must record the handled UI error with its stack frame
                    // (CheckRecovery), but never the marker text that the exception carried.
                    if (!log.Contains("ui.unhandled") || !log.Contains("CheckRecovery") ||
                        log.Contains("PRIVATE_TEST_CONTENT_MUST_NOT_BE_LOGGED"))
                        throw new IOException("Diagnostic log lacks a stack trace or exposed exception content");
                    report.AppendLine("PASS diagnostic log contains exception type and stack, without private exception content");
                    File.WriteAllText(output, report.ToString(), Encoding.UTF8);
                    return 0;
                }
                if (args.Length > 2 && args[2] == "--consent") {
                    ConsentSelfTest.Run(report);
                    File.WriteAllText(output, report.ToString(), Encoding.UTF8);
                    return 0;
                }
                if (args.Length > 2 && args[2] == "--desktop") {
                    DesktopSelfTest.Run(report);
                    File.WriteAllText(output, report.ToString(), Encoding.UTF8);
                    return 0;
                }
                if (args.Length > 2 && args[2] == "--render") {
                    // The form is shown far off-screen and DoEvents lets it paint before
                    // DrawToBitmap copies it. The PNG takes the report's name with a .png
                    // extension.
                    using (MainForm form = new MainForm(false))
                    using (Bitmap bitmap = new Bitmap(form.Width, form.Height)) {
                        form.StartPosition = FormStartPosition.Manual;
                        form.Location = new Point(-2400, -2400);
                        form.Show();
                        Application.DoEvents();
                        form.DrawToBitmap(bitmap, new Rectangle(0, 0, bitmap.Width, bitmap.Height));
                        form.Hide();
                        bitmap.Save(Path.ChangeExtension(output, ".png"), ImageFormat.Png);
                    }
                    File.WriteAllText(output, "PASS UI render", Encoding.UTF8);
                    return 0;
                }
                string hostId = null, session = null, failure = null;
                int frameCount = 0, inputCount = 0;
                // The host sends a frame only when flow is not Waiting; Begin supplies the
                // sequence number, and the viewer's frame_ack echoes it back to Acknowledge.
                FrameFlow flow = new FrameFlow(null);
                // The host registers with this password, and the viewer later connects with the
                // same value.
                string password = Settings.Password();
                string fileId = Guid.NewGuid().ToString("N");
                byte[] payload = Encoding.UTF8.GetBytes("DordaVio integration: файл и буфер обмена\n");
                using (RelayClient host = new RelayClient(null))
                using (RelayClient viewer = new RelayClient(null))
                using (ManualResetEvent hostReady = new ManualResetEvent(false), viewerReady = new ManualResetEvent(false), started = new ManualResetEvent(false), frame = new ManualResetEvent(false), input = new ManualResetEvent(false), clipboard = new ManualResetEvent(false), delivered = new ManualResetEvent(false), ended = new ManualResetEvent(false)) {
                    // Synthetic image with enough detail for the JPEG encoder.
                    byte[] jpeg; int jpegWidth, jpegHeight;
                    // A fixed seed of 7 draws the same 1800 coloured rectangles each run, so the
                    // encoded frame is repeatable.
                    using (Bitmap image = new Bitmap(1600, 900))
                    using (MemoryStream stream = new MemoryStream()) {
                        using (Graphics graphics = Graphics.FromImage(image)) {
                            graphics.Clear(Color.CornflowerBlue);
                            Random random = new Random(7);
                            for (int i = 0; i < 1800; i++)
                                using (SolidBrush brush = new SolidBrush(Color.FromArgb(random.Next(256), random.Next(256), random.Next(256))))
                                    graphics.FillRectangle(brush, random.Next(1600), random.Next(900), 24, 16);
                        }
                        EncodedFrame encoded = EncodedFrame.Encode(image, 55);
                        jpeg = encoded.Data;
                        jpegWidth = encoded.Width;
                        jpegHeight = encoded.Height;
                        FrameValidator.Validate(jpeg, jpegWidth, jpegHeight);
                        bool rejected = false;
                        // Validation against a height that differs from the encoded one must throw
                        // IOException, which proves dimensions are checked.
                        try { FrameValidator.Validate(jpeg, 1600, 1600); }
                        catch (IOException) { rejected = true; }
                        if (!rejected) throw new IOException("JPEG dimension validation failed");
                        report.AppendLine("PASS JPEG dimensions checked before GDI+ decode");
                    }
                    string checksum;
                    using (SHA256 sha = SHA256.Create()) checksum = Message.Hex(sha.ComputeHash(payload));
                    // Any close or failure is written to failure and checked only after the session
                    // ends, so a failure shows up there or as a wait timeout.
                    host.Closed += r => failure = r;
                    viewer.Closed += r => failure = r;
                    // Host side of the protocol: record its id, accept the incoming session with
                    // all permissions, send the first frame on start, release flow on each ack,
                    // count the expected key, answer clipboard and file requests, and signal the
                    // end.
                    host.Received += delegate (Dictionary<string, object> m) {
                        switch (Message.Text(m, "type")) {
                            case "welcome": hostId = Message.Text(m, "id"); hostReady.Set(); break;
                            case "incoming":
                                session = Message.Text(m, "session");
                                host.Send(Message.New("accept", "session", session, "allow", true, "permissions", new Dictionary<string, object> { { "control", true }, { "files", true }, { "clipboard", true } }));
                                break;
                            case "started":
                                host.Send(Message.New("frame", "session", session, "sequence", flow.Begin(),
                                    "width", jpegWidth, "height", jpegHeight, "data", Convert.ToBase64String(jpeg)));
                                break;
                            case "frame_ack":
                                flow.Acknowledge(Message.Int(m, "sequence"));
                                break;
                            case "input":
                                // 0x41 is the key code the viewer sends below; any other
                                // input is ignored.
                                if (Message.Text(m, "action") == "key" && Message.Int(m, "key") == 0x41) {
                                    Interlocked.Increment(ref inputCount);
                                    input.Set();
                                }
                                break;
                            case "clipboard_get": host.Send(Message.New("clipboard", "session", session, "text", "Проверка буфера")); break;
                            case "file_offer": host.Send(Message.New("file_accept", "session", session, "file", fileId)); break;
                            case "file_chunk":
                                // Only a single chunk at offset 0 is expected, because the whole
                                // payload is sent in one file_chunk.
                                if (Convert.ToBase64String(payload) != Message.Text(m, "data") || Message.Long(m, "offset") != 0) failure = "File payload mismatch";
                                break;
                            case "file_end":
                                // file_done is sent even after a checksum mismatch, so the
                                // viewer's wait finishes and the recorded failure is raised once
                                // the session ends.
                                if (Message.Text(m, "sha256") != checksum) failure = "SHA mismatch"; host.Send(Message.New("file_done", "session", session, "file", fileId)); break;
                            case "ended": ended.Set(); break;
                        }
                    };
                    // Viewer side: signals registration and session start, decodes each frame, and
                    // acks it with the same sequence so the host can send the next one. It also
                    // confirms the clipboard text, streams the file once it is accepted, and
                    // records relay errors.
                    viewer.Received += delegate (Dictionary<string, object> m) {
                        switch (Message.Text(m, "type")) {
                            case "welcome": viewerReady.Set(); break;
                            case "started": started.Set(); break;
                            case "frame":
                                using (MemoryStream stream = new MemoryStream(Convert.FromBase64String(Message.Text(m, "data"))))
                                using (Image decoded = Image.FromStream(stream)) if (decoded.Width != jpegWidth) failure = "Frame mismatch";
                                Interlocked.Increment(ref frameCount);
                                frame.Set();
                                viewer.Send(Message.New("frame_ack", "session", session, "sequence", Message.Int(m, "sequence")));
                                break;
                            case "clipboard": if (Message.Text(m, "text") == "Проверка буфера") clipboard.Set(); break;
                            case "file_accept":
                                viewer.Send(Message.New("file_chunk", "session", session, "file", fileId, "offset", 0, "data", Convert.ToBase64String(payload)));
                                viewer.Send(Message.New("file_end", "session", session, "file", fileId, "sha256", checksum));
                                break;
                            case "file_done": delivered.Set(); break;
                            case "error": failure = Message.Text(m, "message"); break;
                        }
                    };
                    // The viewer gets an unrelated password of its own, since it joins the host
                    // with the host's password below.
                    host.Connect(Message.Random(32), password, "DordaVio test host");
                    viewer.Connect(Message.Random(32), Settings.Password(), "DordaVio test viewer");
                    Wait(hostReady, "host registration", report);
                    Wait(viewerReady, "viewer registration", report);
                    // hostId and session are filled in by the welcome and incoming handlers, which
                    // is why this send and the later ones follow the matching Wait.
                    viewer.Send(Message.New("connect", "target", hostId, "password", password));
                    Wait(started, "consent and session", report);
                    Wait(frame, "JPEG screen frame", report);
                    viewer.Send(Message.New("input", "session", session, "action", "key", "key", 0x41, "down", true));
                    Wait(input, "keyboard event relay", report);
                    report.AppendLine("INFO synthetic JPEG bytes=" + jpeg.Length);
                    // One initial frame plus 30 in both directions demonstrates the pipeline remains alive.
                    for (int i = 0; i < 30; i++) {
                        if (!SpinWait.SpinUntil(delegate { return !flow.Waiting; }, 30000))
                            throw new TimeoutException("Frame acknowledgement timed out");
                        host.Send(Message.New("frame", "session", session, "sequence", flow.Begin(),
                            "width", jpegWidth, "height", jpegHeight, "data", Convert.ToBase64String(jpeg)));
                        viewer.Send(Message.New("input", "session", session, "action", "key", "key", 0x41, "down", false));
                        // Progress is written at i = 0, 10 and 20, so a stall still leaves a
                        // partial report on disk.
                        if (i % 10 == 0) {
                            report.AppendLine("INFO delivered frames=" + frameCount + ", inputs=" + inputCount);
                            File.WriteAllText(output, report.ToString(), Encoding.UTF8);
                        }
                        Thread.Sleep(100);
                    }
                    // Frames and inputs flow both ways at once, so both counters must reach 31
                    // with no frame still awaiting an ack; the timeout message includes both
                    // clients' pending counts.
                    if (!SpinWait.SpinUntil(delegate {
                        return Volatile.Read(ref frameCount) == 31 && Volatile.Read(ref inputCount) == 31 && !flow.Waiting;
                    }, 30000)) throw new TimeoutException("Simultaneous stream stalled: frames=" + frameCount + ", inputs=" + inputCount + ", hostPending=" + host.Pending + ", viewerPending=" + viewer.Pending + ", failure=" + failure);
                    report.AppendLine("PASS 31 acknowledged adaptive frames and 31 reverse input messages without a backlog");
                    viewer.Send(Message.New("clipboard_get", "session", session));
                    Wait(clipboard, "Unicode clipboard roundtrip", report);
                    viewer.Send(Message.New("file_offer", "session", session, "file", fileId, "name", "test.txt", "size", payload.Length));
                    Wait(delivered, "file transfer and SHA-256", report);
                    viewer.Send(Message.New("end", "session", session));
                    Wait(ended, "session termination", report);
                    // Closures and error replies only set failure, so it is checked here after all
                    // waits have passed.
                    if (failure != null) throw new IOException(failure);
                }
                // A client given a pin that does not match the relay certificate must fail to
                // connect; any exception from Connect counts as rejection.
                using (RelayClient bad = new RelayClient(new string('0', 64))) {
                    bool rejected = false;
                    try { bad.Connect(Message.Random(32), Settings.Password(), "Pin rejection test"); }
                    catch (Exception) { rejected = true; }
                    if (!rejected) throw new IOException("Invalid certificate pin was accepted");
                    report.AppendLine("PASS incorrect TLS certificate pin rejected");
                }
                File.WriteAllText(output, report.ToString(), Encoding.UTF8);
                return 0;
            } catch (Exception error) {
                report.AppendLine("FAIL " + error);
                File.WriteAllText(output, report.ToString(), Encoding.UTF8);
                return 1;
            }
        }

        /// <summary>
        /// Waits up to 20 s for the event; a timeout throws with the label as its message, which
        /// reaches the FAIL line, and success appends a PASS line with the same label.
        /// </summary>
        private static void Wait(WaitHandle handle, string label, StringBuilder report)
        {
            if (!handle.WaitOne(20000)) throw new TimeoutException(label);
            report.AppendLine("PASS " + label);
        }
    }
}
