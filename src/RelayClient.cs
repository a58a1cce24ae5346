/*
 * Holds one connection to the relay. Connect opens TCP to the configured host and port, completes
 * TLS 1.2 against the pinned certificate and writes the hello directly. It then starts a reader
 * thread that parses each incoming line and raises Received, and a writer thread that sends queued
 * messages in order. The writer sends a ping after 15 seconds without one. Send only queues, so a
 * client that was never connected just collects messages. A failure on either thread, or the
 * server closing, goes through Close a single time.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

namespace Dordavio {
    /// <summary>
    /// One TLS 1.2 connection to the relay, accepted only when the certificate's SHA-256 matches the
    /// pin; messages go out in order from a queue on a writer thread and come in on a reader thread.
    /// </summary>
    internal sealed class RelayClient : IDisposable {
        /// <summary>
        /// The queue has no bound; after Shut calls CompleteAdding, any further Add throws and Send
        /// reports it as an IOException.
        /// </summary>
        private readonly BlockingCollection<Dictionary<string, object>> queue = new BlockingCollection<Dictionary<string, object>> ();
        private readonly string pin;
        private TcpClient tcp;
        private SslStream stream;
        /// <summary>
        /// Set to 1 with Interlocked by whichever of Close and Dispose comes first, so shutting
        /// down happens once.
        /// </summary>
        private int closed;
        public event Action<Dictionary<string, object>> Received;
        public event Action<string> Closed;
        public RelayClient (string pin) {
            // A null pin falls back to the RelayPin setting, which must be lowercase hex to
            // compare equal with Message.Hex.
            this.pin = pin ?? ConfigurationManager.AppSettings ["RelayPin"];
        }
        public int Pending { get { return queue.Count; } }
        public void Connect (string token, string password, string name) {
            string host = ConfigurationManager.AppSettings ["RelayHost"];
            tcp = new TcpClient ();
            // The port is parsed from configuration, so a missing or non-numeric RelayPort throws
            // here.
            tcp.Connect (host, int.Parse (ConfigurationManager.AppSettings ["RelayPort"]));
            // Pings every 15 seconds keep the line busy, so a minute of silence means it is lost.
            tcp.ReceiveTimeout = 60000;
            // The callback ignores the policy errors and accepts only a certificate whose raw data
            // hashes to the pin.
            stream = new SslStream (tcp.GetStream (), false, delegate (object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors) {
                using (SHA256 sha = SHA256.Create ())
                    return certificate != null && Message.Hex (sha.ComputeHash (certificate.GetRawCertData ())) == pin;
            });
            // Only TLS 1.2 is offered, and revocation is not checked.
            stream.AuthenticateAsClient (host, null, SslProtocols.Tls12, false);
            // The hello is written on the calling thread before the writer starts, so it is always
            // the first line and cannot interleave with queued messages.
            Write (Message.New ("hello", "token", token, "password", password, "name", name));
            new Thread (Read) { IsBackground = true, Name = "DordaVio relay reader" }.Start ();
            new Thread (Transmit) { IsBackground = true, Name = "DordaVio relay writer" }.Start ();
        }
        public void Send (Dictionary<string, object> message) {
            try {
                queue.Add (message);
            } catch (InvalidOperationException) {
                throw new IOException ("Соединение с сервером закрыто.");
            }
        }
        /// <summary>
        /// Used where a closed connection should not stop the caller; the message is dropped
        /// silently.
        /// </summary>
        public void TrySend (Dictionary<string, object> message) {
            try {
                Send (message);
            } catch (IOException) { }
        }
        private void Write (Dictionary<string, object> message) {
            // The JSON is a single line, because the serializer escapes line breaks inside
            // strings, and the newline ends the message.
            byte [] line = Encoding.UTF8.GetBytes (Message.Serialize (message) + "\n");
            stream.Write (line, 0, line.Length);
            stream.Flush ();
        }
        private void Read () {
            try {
                var reader = new StreamReader (stream, new UTF8Encoding (false));
                string line;
                // ReadLine returns null when the server ends the stream, which is reported as the
                // server closing.
                while ((line = reader.ReadLine ()) != null) {
                    // Copying the event to a local avoids a race with an unsubscribe between the
                    // null check and the call.
                    var handler = Received;
                    if (handler != null)
                        handler (Message.Parse (line));
                }
                Close ("Сервер закрыл соединение.", null);
            } catch (Exception ex) {
                Close (ex.Message, ex);
            }
        }
        private void Transmit () {
            try {
                Dictionary<string, object> message;
                while (!queue.IsCompleted) {
                    // After 15 seconds without a message, a ping is written unless adding has
                    // completed, in which case the loop ends.
                    if (!queue.TryTake (out message, 15000))
                        message = queue.IsCompleted ? null : Message.New ("ping");
                    if (message != null)
                        Write (message);
                }
            } catch (Exception ex) {
                Close (ex.Message, ex);
            }
        }
        /// <summary>
        /// Closes once; Closed is raised only for a loss, not for Dispose, and the errors that
        /// Dispose causes on the two threads are not logged.
        /// </summary>
        private void Close (string reason, Exception error) {
            // Only the first caller goes on; a later error on the other thread, or a Dispose,
            // returns here.
            if (Interlocked.Exchange (ref closed, 1) != 0)
                return;
            // Logged even when error is null, as when the server closed, so the log shows every
            // loss.
            DiagnosticLog.Write ("connection.lost", error);
            Shut ();
            var handler = Closed;
            if (handler != null)
                handler (reason);
        }
        private void Shut () {
            // Completing the queue ends the writer loop and makes later Send calls fail; disposing
            // the stream and socket makes blocked reads and writes throw, and those errors then
            // stop at the check in Close.
            queue.CompleteAdding ();
            if (stream != null)
                stream.Dispose ();
            if (tcp != null)
                tcp.Close ();
        }
        public void Dispose () {
            // Dispose takes the same flag without raising Closed, so an intended shutdown is not
            // reported as a loss.
            if (Interlocked.Exchange (ref closed, 1) == 0)
                Shut ();
        }
    }
}
