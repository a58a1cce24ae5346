// Stand-in for the DordaVio relay server, which can't be had here: a small console program that
// listens on loopback with TLS 1.2 (relay.pfx beside it) and does the relay's work for the copies
// that connect to it: IDs, access requests, consent, passing session messages and ending sessions.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Dordavio {
    internal static class Relay {
        private sealed class Peer {
            public SslStream Stream;
            public string Id, Name, Password;
        }
        private sealed class Session {
            public Peer Viewer, Host;
            public bool Started;
        }
        private static readonly object gate = new object ();
        private static readonly Dictionary<string, Peer> online = new Dictionary<string, Peer> ();
        private static readonly Dictionary<string, Session> sessions = new Dictionary<string, Session> ();

        private static void Main (string [] args) {
            int port = args.Length > 0 ? int.Parse (args [0]) : 7443;
            var certificate = new X509Certificate2 (Path.Combine (AppDomain.CurrentDomain.BaseDirectory, "relay.pfx"), "dordavio");
            var listener = new TcpListener (IPAddress.Loopback, port);
            listener.Start ();
            Console.WriteLine ("Relay stand-in listening on 127.0.0.1:" + port);
            while (true) {
                TcpClient tcp = listener.AcceptTcpClient ();
                new Thread (() => Serve (tcp, certificate)) { IsBackground = true }.Start ();
            }
        }
        private static void Serve (TcpClient tcp, X509Certificate2 certificate) {
            var peer = new Peer ();
            try {
                using (tcp)
                using (var stream = new SslStream (tcp.GetStream ())) {
                    stream.AuthenticateAsServer (certificate, false, SslProtocols.Tls12, false);
                    peer.Stream = stream;
                    var reader = new StreamReader (stream, new UTF8Encoding (false));
                    string line;
                    while ((line = reader.ReadLine ()) != null)
                        Handle (peer, line, Message.Parse (line));
                }
            } catch (Exception ex) {
                Console.WriteLine ("connection ended: " + ex.GetType ().Name);
            } finally {
                Leave (peer);
            }
        }
        private static void Handle (Peer peer, string line, Dictionary<string, object> message) {
            string type = Message.Text (message, "type");
            if (type == "hello") {
                // The same token always gives the same nine-digit ID.
                using (SHA256 sha = SHA256.Create ())
                    peer.Id = (100000000 + BitConverter.ToUInt64 (sha.ComputeHash (Encoding.UTF8.GetBytes (Message.Text (message, "token") ?? "")), 0) % 900000000).ToString ();
                peer.Name = Message.Text (message, "name");
                peer.Password = Message.Text (message, "password");
                lock (gate)
                    online [peer.Id] = peer;
                Send (peer, Message.New ("welcome", "id", peer.Id));
                return;
            }
            if (peer.Id == null)
                return;
            if (type == "ping") {
                Send (peer, Message.New ("pong"));
                return;
            }
            if (type == "connect") {
                Peer host;
                string target = Message.Text (message, "target");
                lock (gate)
                    online.TryGetValue (target ?? "", out host);
                if (host == null || host == peer)
                    Send (peer, Message.New ("error", "message", "Компьютер с таким ID сейчас не в сети."));
                else if (host.Password != Message.Text (message, "password"))
                    Send (peer, Message.New ("error", "message", "Неверный пароль удалённого компьютера."));
                else {
                    string id = Guid.NewGuid ().ToString ("N");
                    lock (gate)
                        sessions [id] = new Session { Viewer = peer, Host = host };
                    Send (peer, Message.New ("waiting", "session", id));
                    Send (host, Message.New ("incoming", "session", id, "id", peer.Id, "name", peer.Name));
                    Task.Delay (45000).ContinueWith (delegate { End (id, s => !s.Started, "Удалённый пользователь не ответил на запрос."); });
                }
                return;
            }
            string session = Message.Text (message, "session");
            Session current;
            lock (gate)
                sessions.TryGetValue (session ?? "", out current);
            if (current == null || (peer != current.Host && peer != current.Viewer))
                return;
            if (type == "accept") {
                if (peer != current.Host || current.Started)
                    return;
                if (!Message.Flag (message, "allow")) {
                    End (session, s => true, "Удалённый пользователь отклонил запрос.");
                    return;
                }
                lock (gate)
                    current.Started = true;
                object permissions;
                message.TryGetValue ("permissions", out permissions);
                Send (current.Host, Message.New ("started", "session", session, "role", "host", "name", current.Viewer.Name, "permissions", permissions));
                Send (current.Viewer, Message.New ("started", "session", session, "role", "viewer", "name", current.Host.Name, "permissions", permissions));
            } else if (type == "end")
                End (session, s => true, "Сеанс завершён.");
            else if (current.Started)
                // Session messages pass unchanged to the other side only.
                Send (peer == current.Host ? current.Viewer : current.Host, line);
        }
        /// <summary>
        /// Ends the session when the condition still holds, telling both sides why.
        /// </summary>
        private static void End (string id, Func<Session, bool> condition, string reason) {
            Session session;
            lock (gate) {
                if (!sessions.TryGetValue (id, out session) || !condition (session))
                    return;
                sessions.Remove (id);
            }
            var ended = Message.New ("ended", "session", id, "reason", reason);
            Send (session.Host, ended);
            Send (session.Viewer, ended);
        }
        private static void Leave (Peer peer) {
            List<string> left;
            lock (gate) {
                Peer listed;
                if (peer.Id != null && online.TryGetValue (peer.Id, out listed) && listed == peer)
                    online.Remove (peer.Id);
                left = sessions.Where (s => s.Value.Host == peer || s.Value.Viewer == peer).Select (s => s.Key).ToList ();
            }
            foreach (string id in left)
                End (id, s => true, "Соединение с удалённым компьютером потеряно.");
        }
        private static void Send (Peer peer, Dictionary<string, object> message) {
            Send (peer, Message.Serialize (message));
        }
        private static void Send (Peer peer, string line) {
            byte [] bytes = Encoding.UTF8.GetBytes (line + "\n");
            try {
                lock (peer)
                    peer.Stream.Write (bytes, 0, bytes.Length);
            } catch (Exception) { /* A lost peer is dropped by its own reading thread. */ }
        }
    }
}
