using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace Dordavio {
    /// <summary>
    /// A relay message is a dictionary with a "type", sent as one line of JSON; a missing key reads
    /// as null, 0 or false.
    /// </summary>
    internal static class Message {
        public static Dictionary<string, object> New (string type, params object [] values) {
            var message = new Dictionary<string, object> { { "type", type } };
            for (int i = 0; i + 1 < values.Length; i += 2)
                message [(string)values [i]] = values [i + 1];
            return message;
        }
        public static string Text (Dictionary<string, object> message, string key) {
            object value;
            return message.TryGetValue (key, out value) && value != null ? Convert.ToString (value, CultureInfo.InvariantCulture) : null;
        }
        public static int Int (Dictionary<string, object> message, string key) {
            return (int)Long (message, key);
        }
        public static long Long (Dictionary<string, object> message, string key) {
            object value;
            return message.TryGetValue (key, out value) && value != null ? Convert.ToInt64 (value, CultureInfo.InvariantCulture) : 0;
        }
        public static bool Flag (Dictionary<string, object> message, string key) {
            object value;
            return message.TryGetValue (key, out value) && value is bool && (bool)value;
        }
        public static string Hex (byte [] bytes) {
            var text = new StringBuilder (bytes.Length * 2);
            foreach (byte item in bytes)
                text.Append (item.ToString ("x2"));
            return text.ToString ();
        }
        public static string Random (int count) {
            byte [] bytes = new byte [count];
            using (var random = new RNGCryptoServiceProvider ())
                random.GetBytes (bytes);
            return Hex (bytes);
        }
        // The serializer is created per call because JavaScriptSerializer is not documented as
        // thread-safe, and the reading and writing threads use it at once.
        public static string Serialize (Dictionary<string, object> message) {
            return new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize (message);
        }
        public static Dictionary<string, object> Parse (string line) {
            return new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Deserialize<Dictionary<string, object>> (line);
        }
    }
}
