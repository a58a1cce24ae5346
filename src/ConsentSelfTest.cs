/*
 * Drives a MainForm through its session rules by feeding it relay messages and reading what it
 * queues on a RelayClient that is never connected. The covered areas are identity, connection
 * requests, consent, clipboard, file receiving and ending. Feed hands each message to the form and
 * handles it at once, so every check sees the result as soon as the call returns. The sent helper
 * waits for the form's next non-frame message. The steps depend on their order: session s1 is
 * accepted before the clipboard and file checks use it, and it is ended before s3 and s4 are
 * offered. Each check goes through Require, and each group that passes appends one line to report.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using static Dordavio.StreamingSelfTest;

namespace Dordavio
{
    /// <summary>
    /// Self-test of MainForm's session rules, in StreamingSelfTest's manner: messages go in through
    /// the form's own incoming queue and what it sends is read from the relay client's private queue.
    /// </summary>
    internal static class ConsentSelfTest
    {
        /// <summary>
        /// Hands one message to the form as its relay client would, and handles it at once.
        /// </summary>
        internal static void Feed(MainForm owner, Dictionary<string, object> message)
        {
            ((IncomingMessages)Get(owner, "incoming")).Add((RelayClient)Get(owner, "client"), message);
            // Invoking ProcessIncoming right after Add means this message has been handled by the
            // time Feed returns, on the calling thread.
            typeof(MainForm).GetMethod("ProcessIncoming", Fields).Invoke(owner, null);
        }

        public static void Run(StringBuilder report)
        {
            // The relay is never connected, so its Send only adds to its queue and nothing leaves
            // the process; both objects are disposed when the block ends.
            using (var owner = new MainForm(false))
            using (var relay = new RelayClient(null))
            {
                // Reading Handle makes WinForms create the form's window before any message is
                // fed; the value itself is not used.
                IntPtr ownerHandle = owner.Handle;
                // With the unconnected relay in the form's client field, everything the form sends
                // lands in the queue read below.
                Set(owner, "client", relay);
                // This is the queue that RelayClient.Send adds to, so taking from it sees the
                // form's messages in the order they were sent.
                var outgoing = (BlockingCollection<Dictionary<string, object>>)Get(relay, "queue");
                Label status = (Label)Get(owner, "log");
                // The next message the form sent; the host's screen frames are skipped.
                Func<Dictionary<string, object>> sent = delegate
                {
                    Dictionary<string, object> message = null;
                    // Each round waits up to 3000 ms for a message; screen frames are taken and
                    // dropped so that callers see the next message of any other type.
                    do PumpUntil(delegate { return outgoing.TryTake(out message); }, 3000);
                    while (Message.Text(message, "type") == "frame");
                    return message;
                };

                string token = Settings.LoadToken();
                // Loading twice and comparing shows the secret is stored rather than made anew; 64
                // lowercase hex digits is the format Message.Hex gives for 32 bytes.
                Require(Regex.IsMatch(token, "^[a-f0-9]{64}$") && Settings.LoadToken() == token, "Identity secret was not kept");
                // The welcome carries the form's own ID, which must show grouped in threes, for
                // example 123456789 as 123 456 789.
                Feed(owner, Message.New("welcome", "id", "123456789"));
                Require(((Label)Get(owner, "myId")).Text == "123 456 789" && ((TextBox)Get(owner, "myPassword")).UseSystemPasswordChar,
                    "ID not grouped or password not hidden");
                // Clearing the status first means a stale text cannot pass for this request's
                // answer; the returned text shows whether RequestConnection refused.
                Func<string, string, string> request = delegate(string id, string password)
                {
                    ((TextBox)Get(owner, "target")).Text = id;
                    ((TextBox)Get(owner, "password")).Text = password;
                    status.Text = "";
                    typeof(MainForm).GetMethod("RequestConnection", Fields).Invoke(owner, null);
                    return status.Text;
                };
                // An 8-digit ID and a 5-digit password are both refused, and an empty outgoing
                // queue shows nothing was sent for either.
                Require(request("12345678", "123456") == "Введите ID из 9 цифр и пароль из 6 цифр." &&
                    request("123456789", "12345") == "Введите ID из 9 цифр и пароль из 6 цифр." && outgoing.Count == 0, "Malformed ID or password was sent");
                // The dash and space are ignored, so this reads as the form's own ID 123456789 and
                // is refused.
                Require(request("123-456 789", "654321") == "Для подключения нужен ID другого компьютера." && outgoing.Count == 0, "Own ID was not refused");
                // The same separators in another ID are stripped, so the connect below carries
                // 987654321.
                request("987 654-321", "654321");
                var connect = sent();
                Require(Message.Text(connect, "type") == "connect" && Message.Text(connect, "target") == "987654321" &&
                    Message.Text(connect, "password") == "654321", "Valid request was not sent");
                report.AppendLine("PASS identity kept, ID grouped, password hidden; malformed IDs, passwords and one's own ID refused; valid request sent");

                // A request from another ID while idle must open the consent dialog and keep it in
                // the form's consent field.
                Feed(owner, Message.New("incoming", "session", "s1", "id", "987654321", "name", "Помощник"));
                var consent = (ConsentForm)Get(owner, "consent");
                Require(consent != null && consent.Visible, "Request did not open the consent dialog");
                ((CheckBox)Get(consent, "control")).Checked = false;
                // Only the control box is unticked; the files and clipboard boxes are left as they
                // were and are expected ticked in the answer.
                consent.Controls.OfType<Button>().First(b => b.Text == "Разрешить").PerformClick();
                var accept = sent();
                // The granted permissions travel as a nested dictionary inside the accept message.
                var permissions = (Dictionary<string, object>)accept["permissions"];
                Require(Message.Text(accept, "session") == "s1" && Message.Flag(accept, "allow") && !Message.Flag(permissions, "control") &&
                    Message.Flag(permissions, "files") && Message.Flag(permissions, "clipboard"), "Consent answer did not carry the ticked permissions");
                var all = new Dictionary<string, object> { { "control", true }, { "files", true }, { "clipboard", true } };
                // The started message offers all three permissions, but the form must keep control
                // off because the user did not tick it.
                Feed(owner, Message.New("started", "session", "s1", "role", "host", "name", "Помощник", "permissions", all));
                Require((string)Get(owner, "role") == "host" && !(bool)Get(owner, "controlAllowed") && (bool)Get(owner, "filesAllowed") &&
                    (bool)Get(owner, "clipboardAllowed"), "Session gained a permission that the user withheld");
                // A second request arrives while s1 is running, and it must be refused at once
                // with allow false for s2.
                Feed(owner, Message.New("incoming", "session", "s2", "id", "111222333", "name", "Другой"));
                accept = sent();
                Require(Message.Text(accept, "session") == "s2" && !Message.Flag(accept, "allow"), "Request while busy was not refused");

                // Text from the helper is put on the local clipboard only while clipboard
                // permission holds.
                Feed(owner, Message.New("clipboard", "session", "s1", "text", "Текст помощника"));
                Require(Clipboard.GetText() == "Текст помощника", "Allowed clipboard text was not set");
                // 262145 characters is one more than 256 × 1024, so this text is dropped and the
                // clipboard keeps the previous text.
                Feed(owner, Message.New("clipboard", "session", "s1", "text", new string('x', 262145)));
                Require(Clipboard.GetText() == "Текст помощника", "Oversized clipboard text was set");
                // A clipboard_get is answered with the current clipboard text, which is the text
                // set two steps earlier.
                Feed(owner, Message.New("clipboard_get", "session", "s1"));
                Require(Message.Text(sent(), "text") == "Текст помощника", "Clipboard was not sent on request");
                // Clearing the permission field directly shows that the check happens on every
                // message, not only when the session starts.
                Set(owner, "clipboardAllowed", false);
                Feed(owner, Message.New("clipboard", "session", "s1", "text", "Чужой текст"));
                Require(Clipboard.GetText() == "Текст помощника", "Clipboard was set without permission");
                report.AppendLine("PASS clipboard set and sent only when allowed; oversized text dropped");

                // Session s1 is still running here, since the file messages below carry it.
                CheckFiles(owner, sent);
                report.AppendLine("PASS received file kept only when offsets, size and SHA-256 match; no .part file left");

                // Ending s1 must send an end before the next requests are offered.
                owner.EndSession();
                Require(Message.Text(sent(), "type") == "end", "Ending sent no end");
                // This request is refused with the deny button, so the started that follows has no
                // consent behind it.
                Feed(owner, Message.New("incoming", "session", "s3", "id", "987654321", "name", "Помощник"));
                ((ConsentForm)Get(owner, "consent")).Controls.OfType<Button>().First(b => b.Text == "Отклонить").PerformClick();
                accept = sent();
                Require(Message.Text(accept, "session") == "s3" && !Message.Flag(accept, "allow"), "Denying did not refuse");
                // A started for a session the user refused must be answered with an end and must
                // not start screen sharing, so the desktop field stays null.
                Feed(owner, Message.New("started", "session", "s3", "role", "host", "name", "Помощник", "permissions", all));
                var end = sent();
                Require(Message.Text(end, "type") == "end" && Message.Text(end, "session") == "s3" && Get(owner, "desktop") == null,
                    "Unapproved session was not ended");
                ((CheckBox)Get(owner, "available")).Checked = false;
                // Availability was unticked just before, so this request must be refused without
                // opening a consent dialog.
                Feed(owner, Message.New("incoming", "session", "s4", "id", "987654321", "name", "Помощник"));
                accept = sent();
                Require(Message.Text(accept, "session") == "s4" && !Message.Flag(accept, "allow") && Get(owner, "consent") == null,
                    "Request while unavailable was not refused");
                report.AppendLine("PASS consent grants only ticked permissions; deny, busy, unavailable and unapproved sessions refused");
                CheckEnding(owner, sent);
                report.AppendLine("PASS session ends on closing the viewer, unticking availability and a lost connection; the viewer keeps the reason");
            }
        }

        /// <summary>
        /// Checks the three ways a session ends: closing the viewer window, unticking availability
        /// on the host, and losing the relay connection. For each one it sets up the form's
        /// session, role and viewer fields by hand.
        /// </summary>
        private static void CheckEnding(MainForm owner, Func<Dictionary<string, object>> sent)
        {
            Set(owner, "session", "v1");
            Set(owner, "role", "viewer");
            var viewer = new ViewerForm(owner, "Помощник", true, true, true, null);
            Set(owner, "viewer", viewer);
            viewer.Show();
            // Closing the viewer must dispose only the viewer, not the main form, clear the
            // session and send an end.
            viewer.Close();
            Require(viewer.IsDisposed && !owner.IsDisposed && Get(owner, "session") == null && Message.Text(sent(), "type") == "end",
                "Closing the viewer did not end the session");
            ((CheckBox)Get(owner, "available")).Checked = true;
            // Availability was ticked again just before, so unticking it below is a real change of
            // the value.
            Set(owner, "session", "h1");
            Set(owner, "role", "host");
            ((CheckBox)Get(owner, "available")).Checked = false;
            Require(Get(owner, "session") == null && Message.Text(sent(), "session") == "h1", "Unticking availability did not end the session");
            Set(owner, "session", "v2");
            Set(owner, "role", "viewer");
            viewer = new ViewerForm(owner, "Помощник", true, true, true, null);
            Set(owner, "viewer", viewer);
            // Disconnected is called as a lost connection would call it, with a short reason. The
            // form must clear the session and client, and keep the viewer open and marked Ended,
            // with the reason at the end of the text over its screen.
            typeof(MainForm).GetMethod("Disconnected", Fields).Invoke(owner, new object[] { "Проверка" });
            Require(Get(owner, "session") == null && Get(owner, "client") == null && viewer.Ended && !viewer.IsDisposed &&
                ((PictureBox)Get(viewer, "screen")).Controls[0].Text.EndsWith("Проверка"), "Lost connection did not end the session with its reason");
        }

        /// <summary>
        /// Receives three transfers into one new folder: f1 is correct, f2 has a chunk at the wrong
        /// offset, and f3 has the wrong SHA-256. One file in the folder after each step shows that
        /// only f1 was kept and that no .part file was left.
        /// </summary>
        private static void CheckFiles(MainForm owner, Func<Dictionary<string, object>> sent)
        {
            object transfers = Get(owner, "transfers");
            // The GUID makes a fresh, empty folder, so counting its files sees only what these
            // transfers leave.
            string folder = Path.Combine(Path.GetTempPath(), "dordavio-files-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            byte[] payload = Encoding.UTF8.GetBytes("Файл для проверки");
            string checksum;
            // The expected checksum is the lowercase hex SHA-256 of the payload, the same format
            // that file_end carries.
            using (SHA256 sha = SHA256.Create()) checksum = Message.Hex(sha.ComputeHash(payload));
            // Sets up the receiving state that accepting an offer leaves after its save dialog.
            Func<string, string> receive = delegate(string id)
            {
                string path = Path.Combine(folder, id + ".txt");
                Set(transfers, "incomingPath", path);
                Set(transfers, "temporary", path + ".part");
                // CreateNew would fail on an existing file; each transfer uses its own id, so each
                // .part path is new.
                Set(transfers, "incoming", new FileStream(path + ".part", FileMode.CreateNew, FileAccess.Write, FileShare.None));
                Set(transfers, "incomingHash", SHA256.Create());
                // The size equals the payload, so a single chunk at offset 0 completes a transfer.
                Set(transfers, "incomingSize", (long)payload.Length);
                Set(transfers, "received", 0L);
                Set(transfers, "incomingId", id);
                return path;
            };
            Action<string, long> chunk = delegate(string id, long offset)
            {
                // Each chunk carries the whole payload, Base64-encoded, at the offset given.
                Feed(owner, Message.New("file_chunk", "session", "s1", "file", id, "offset", offset, "data", Convert.ToBase64String(payload)));
            };
            string kept = receive("f1");
            chunk("f1", 0);
            // With offset, size and hash all matching, the form must answer file_done and leave
            // the finished file under its final name only.
            Feed(owner, Message.New("file_end", "session", "s1", "file", "f1", "sha256", checksum));
            var done = sent();
            Require(Message.Text(done, "type") == "file_done" && File.ReadAllBytes(kept).SequenceEqual(payload) &&
                Directory.GetFiles(folder).Length == 1, "Checked file was not kept");
            receive("f2");
            // Offset 5 does not match the 0 bytes received so far, so f2 must be cancelled and its
            // .part file removed.
            chunk("f2", 5);
            var cancel = sent();
            Require(Message.Text(cancel, "type") == "file_cancel" && Message.Text(cancel, "file") == "f2" && Directory.GetFiles(folder).Length == 1,
                "Chunk at a wrong offset was kept");
            receive("f3");
            chunk("f3", 0);
            // Sixty-four zeros do not match the payload's hash, so f3 must be cancelled after all
            // its bytes have arrived.
            Feed(owner, Message.New("file_end", "session", "s1", "file", "f3", "sha256", new string('0', 64)));
            cancel = sent();
            Require(Message.Text(cancel, "type") == "file_cancel" && Message.Text(cancel, "file") == "f3" && Directory.GetFiles(folder).Length == 1,
                "File with a wrong SHA-256 was kept");
            Directory.Delete(folder, true);
        }
    }
}
