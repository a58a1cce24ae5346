/*
 * Paces screen frames so only one is in flight at a time and adjusts a target image size to how
 * long acknowledgements take. Begin starts a frame, and it must not be called again until
 * Acknowledge with the returned number clears it. A round trip over 1800 ms shrinks the size, and
 * one under 450 ms grows it.
 */
using System;
using System.Diagnostics;

namespace Dordavio {
    internal sealed class FrameFlow {
        private readonly object gate = new object();
        private readonly Func<long> milliseconds;
        private int sequence;
        private int waiting;
        private long sentAt;
        private int dimension = 1024;
        public FrameFlow (Func<long> clock = null) {
            milliseconds = clock ?? (() => Stopwatch.GetTimestamp () / (Stopwatch.Frequency / 1000));
        }
        public int Dimension { get { lock (gate) return dimension; } }
        public bool Waiting { get { lock (gate) return waiting != 0; } }
        public long WaitMilliseconds { get { lock (gate) return waiting == 0 ? 0 : milliseconds () - sentAt; } }
        public int Begin () {
            lock (gate) {
                if (waiting != 0)
                    throw new InvalidOperationException ("A screen frame is still in flight");
                // Wrapping to 1 keeps sequence numbers nonzero, because zero in waiting means no
                // frame is in flight.
                if (++sequence == int.MaxValue)
                    sequence = 1;
                waiting = sequence;
                sentAt = milliseconds ();
                return sequence;
            }
        }
        public void Acknowledge (int value) {
            lock (gate) {
                // A stale or duplicate acknowledgement is ignored, and the current frame stays in
                // flight.
                if (value != waiting || waiting == 0)
                    return;
                long delay = milliseconds () - sentAt;
                if (delay > 1800)
                    dimension = Math.Max (640, dimension * 3 / 4);
                else if (delay < 450)
                    dimension = Math.Min (1600, dimension + 160);
                waiting = 0;
            }
        }
    }
}
