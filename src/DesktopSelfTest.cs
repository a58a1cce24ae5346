/*
 * Runs a real Desktop for the session desktop-test, attached to a MainForm whose client is an
 * unconnected RelayClient. It checks that the first frame is valid and at most 1024 pixels on its
 * larger side, and that no second frame comes before the acknowledgement. An acknowledgement fed
 * through the form must bring the next sequence number. Input is then fed first without control
 * and then with it, and the events written to the record file must match four expected lines in
 * order.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using static Dordavio.StreamingSelfTest;

namespace Dordavio
{
    /// <summary>
    /// Self-test of the host's Desktop as MainForm creates and feeds it; SendInput's stand-in
    /// records each event in the file that DORDAVIO_INPUT_LOG names.
    /// </summary>
    internal static class DesktopSelfTest
    {
        public static void Run(StringBuilder report)
        {
            string record = Environment.GetEnvironmentVariable("DORDAVIO_INPUT_LOG");
            Require(record != null, "DORDAVIO_INPUT_LOG names no record for SendInput");
            // Emptying the record first means it holds only the events of this run.
            File.WriteAllText(record, "");
            using (var owner = new MainForm(false))
            using (var relay = new RelayClient(null))
            {
                IntPtr ownerHandle = owner.Handle;
                Set(owner, "client", relay);
                Set(owner, "session", "desktop-test");
                Set(owner, "role", "host");
                var outgoing = (BlockingCollection<Dictionary<string, object>>)Get(relay, "queue");
                string failure = null;
                // A failure is only recorded here and checked at the end, because the callback
                // runs on the capture thread.
                var desktop = new Desktop(relay, "desktop-test", delegate(string reason) { failure = reason; });
                // Placing the desktop in the form's field lets the form pass frame_ack and input
                // messages on to it.
                Set(owner, "desktop", desktop);
                desktop.Start();
                Dictionary<string, object> frame, next;
                Require(outgoing.TryTake(out frame, 10000) && Message.Text(frame, "type") == "frame" &&
                    Message.Text(frame, "session") == "desktop-test", "No screen frame was sent");
                int width = Message.Int(frame, "width"), height = Message.Int(frame, "height");
                FrameValidator.Validate(Convert.FromBase64String(Message.Text(frame, "data")), width, height);
                Require(Math.Max(width, height) <= 1024, "Frame is larger than the current dimension");
                // One and a half seconds with no second frame shows that the capture loop is
                // waiting for its acknowledgement.
                Require(!outgoing.TryTake(out next, 1500), "A second frame was sent before the acknowledgement");
                ConsentSelfTest.Feed(owner, Message.New("frame_ack", "session", "desktop-test", "sequence", Message.Int(frame, "sequence")));
                // The frame after the acknowledgement must carry the next sequence number.
                Require(outgoing.TryTake(out next, 10000) && Message.Int(next, "sequence") == Message.Int(frame, "sequence") + 1,
                    "No frame followed the acknowledgement");
                report.AppendLine("PASS screen frame valid and within the dimension; the next one only after its acknowledgement");

                // Control is still off, so this key must not reach SendInput and the record stays
                // empty.
                ConsentSelfTest.Feed(owner, Message.New("input", "session", "desktop-test", "action", "key", "key", 0x41, "down", true));
                Require(File.ReadAllText(record) == "", "Input was applied without control");
                Set(owner, "controlAllowed", true);
                ConsentSelfTest.Feed(owner, Message.New("input", "session", "desktop-test", "action", "key", "key", 0x41, "down", true));
                ConsentSelfTest.Feed(owner, Message.New("input", "session", "desktop-test", "action", "button", "button", "left", "down", true,
                    "x", width / 2, "y", height / 2));
                ConsentSelfTest.Feed(owner, Message.New("input", "session", "desktop-test", "action", "release"));
                // For a 1024-wide frame, the centre gives x = 512 × 65536 / 1024 = 32768. Flags
                // 0x8003 are absolute, move and left down together. Release then sends key up 0x2
                // and left up 0x4 with no position.
                string[] expected = {
                    "key code=65 flags=0x0",
                    "mouse x=" + width / 2 * 65536 / width + " y=" + height / 2 * 65536 / height + " data=0 flags=0x8003",
                    "key code=65 flags=0x2",
                    "mouse x=0 y=0 data=0 flags=0x4"
                };
                // Only one key down is expected, because the first one was sent before control was
                // allowed.
                Require(File.ReadAllLines(record).SequenceEqual(expected), "SendInput did not get the key and button, or release left them held");
                Require(failure == null, "Screen sharing failed: " + failure);
                report.AppendLine("PASS input applied only with control; release lets go of held keys and buttons");
            }
        }
    }
}
