/*
 * Buffers messages from relay clients until a consumer takes them. Commands queue in order up to
 * 128 items or 8 MiB of estimated size. Frame messages skip the queue, and only the newest one is
 * kept. TryTake hands out queued commands before the pending frame.
 */
using System.Collections.Generic;

namespace Dordavio {
    internal sealed class IncomingMessages {
        private readonly object gate = new object();
        private readonly Queue<Item> commands = new Queue<Item>();
        private Item frame;
        private int bytes;
        public void Add (RelayClient source, Dictionary<string, object> message) {
            // The size estimate is 256 plus two bytes per string character, so the string values
            // "abc" and "de" give 266.
            var item = new Item { Source = source, Message = message, Bytes = 256 };
            foreach (var value in message.Values)
                if (value is string)
                    item.Bytes += ((string)value).Length * 2;
            lock (gate) {
                if (Message.Text (message, "type") == "frame") {
                    // A newer frame replaces one that has not been taken yet, and frames do not
                    // count toward the byte total.
                    frame = item;
                    return;
                }
                // Overflow throws instead of dropping messages, so the caller sees that processing
                // has fallen behind.
                if (commands.Count >= 128 || bytes + item.Bytes > 8 * 1024 * 1024)
                    throw new System.IO.IOException ("Обработка сообщений не успевает за соединением. Подключитесь повторно.");
                commands.Enqueue (item);
                bytes += item.Bytes;
            }
        }
        public bool TryTake (out Item item) {
            lock (gate) {
                if (commands.Count != 0) {
                    item = commands.Dequeue ();
                    bytes -= item.Bytes;
                    return true;
                }
                item = frame;
                frame = null;
                return item != null;
            }
        }
        public void Clear () {
            lock (gate) {
                commands.Clear ();
                frame = null;
                bytes = 0;
            }
        }
        internal sealed class Item {
            public RelayClient Source;
            public Dictionary<string, object> Message;
            public int Bytes;
        }
    }
}
