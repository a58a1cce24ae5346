using System;
using System.IO;
using System.Text;

namespace Dordavio {
    /// <summary>
    /// Appends one entry per event to DordaVio.log: the time, the event and, for an exception, the
    /// type and stack trace of it and of each inner exception. Messages are never written, since
    /// they may hold private content; writing never throws into the caller.
    /// </summary>
    internal static class DiagnosticLog {
        private static readonly object gate = new object ();
        private static string file;
        public static string Folder { get { return Path.GetDirectoryName (file); } }
        public static void Initialize (string path) {
            file = path ?? Path.Combine (Environment.GetFolderPath (Environment.SpecialFolder.LocalApplicationData), "DordaVio", "DordaVio.log");
        }
        public static void Write (string name, Exception error) {
            try {
                var entry = new StringBuilder ();
                entry.Append (DateTime.Now.ToString ("yyyy-MM-dd HH:mm:ss.fff")).Append (' ').AppendLine (name);
                for (Exception item = error; item != null; item = item.InnerException)
                    entry.AppendLine ("  " + item.GetType ().FullName).AppendLine (item.StackTrace);
                lock (gate) {
                    Directory.CreateDirectory (Folder);
                    File.AppendAllText (file, entry.ToString (), Encoding.UTF8);
                }
            } catch (Exception) { /* The log must never break the caller. */ }
        }
    }
}
