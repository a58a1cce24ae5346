/*
 * Runs the main window of a remote-help client that talks to a relay server, plus the consent
 * dialog a host sees when someone asks to connect. A RelayClient is opened on a background thread
 * and its messages are queued, then drained on the UI thread by a 15 ms timer and dispatched by
 * HandleMessage. Session state moves from a waiting role to "host" or "viewer" only after a
 * matching "started" message. CleanupSessionWithReason is the single reset point used on end,
 * failure, disconnect and close. Every UI update from other threads goes through Ui, which stops
 * doing anything once closing is set.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Dordavio
{
    /// <summary>
    /// Owns the relay connection and at most one session at a time; the session, role and
    /// permission fields are only meaningful while session is non-null and are reset together.
    /// </summary>
    internal sealed class MainForm : Form
    {
        /// <summary>
        /// Shared palette, also used by ConsentForm through LabelAt and ButtonStyle.
        /// </summary>
        internal static readonly Color Blue = Color.FromArgb(36, 89, 232), Ink = Color.FromArgb(23, 34, 55);
        private readonly Label state = new Label(), myId = new Label(), sessionLabel = new Label(), log = new Label();
        private readonly TextBox myPassword = new TextBox(), target = new TextBox(), password = new TextBox();
        private readonly Button connect = new Button(), stop = new Button(), file = new Button(), clipSend = new Button(), clipGet = new Button();
        private readonly CheckBox available = new CheckBox(), showPassword = new CheckBox();
        /// <summary>
        /// Retries the relay connection every 10 seconds, but only while no client exists.
        /// </summary>
        private readonly System.Windows.Forms.Timer reconnect = new System.Windows.Forms.Timer();
        /// <summary>
        /// Drains the cross-thread message queue on the UI thread, so handlers never touch controls
        /// from the network thread.
        /// </summary>
        private readonly System.Windows.Forms.Timer receiveTimer = new System.Windows.Forms.Timer();
        private readonly IncomingMessages incoming = new IncomingMessages();
        /// <summary>
        /// One password is generated per process run and is both shown to the user and sent to the
        /// relay in Connect.
        /// </summary>
        private readonly string sessionPassword = Settings.Password();
        /// <summary>
        /// Guards ProcessIncoming against re-entry, for example if a handler pumps messages through
        /// a dialog while a tick is still running.
        /// </summary>
        private bool processingMessages;
        private RelayClient client;
        /// <summary>
        /// role holds "waitingViewer" or "waitingHost" before start and "host" or "viewer" after;
        /// approvedSession records which session the local consent dialog allowed.
        /// </summary>
        private string identity, session, role, approvedSession;
        /// <summary>
        /// The approved* flags hold the host's consent choices, which later cap the permissions the
        /// relay reports.
        /// </summary>
        private bool approvedControl, approvedFiles, approvedClipboard, online, closing;
        private bool controlAllowed, filesAllowed, clipboardAllowed, clipboardRequested;
        /// <summary>
        /// endedViewer keeps a finished viewer window open to show why the session ended, until a
        /// new viewer starts or the app recovers or closes.
        /// </summary>
        private ViewerForm viewer, endedViewer;
        private ConsentForm consent;
        private Desktop desktop;
        private FileTransfers transfers;
        /// <summary>
        /// With startNetwork false no token is loaded and no connection is attempted, but the
        /// receive timer still runs.
        /// </summary>
        public MainForm(bool startNetwork = true)
        {
            Text = "DordaVio — удалённая помощь";
            Font = new Font("Segoe UI", 10F);
            ForeColor = Ink; BackColor = Color.FromArgb(245, 247, 251);
            StartPosition = FormStartPosition.CenterScreen; ClientSize = new Size(1020, 680);
            MinimumSize = new Size(920, 690);
            AutoScaleMode = AutoScaleMode.Dpi;
            BuildUi(); myPassword.Text = sessionPassword;
            // If loading the stored token throws, the form falls back to a fresh random identity
            // for this run and shows the error text.
            try { identity = startNetwork ? Settings.LoadToken() : Message.Random(32); }
            catch (Exception ex) { log.Text = "Не удалось сохранить ID: " + ex.Message; identity = Message.Random(32); }
            reconnect.Interval = 10000; reconnect.Tick += delegate { if (client == null) ConnectServer(); };
            receiveTimer.Interval = 15;
            receiveTimer.Tick += delegate { ProcessIncoming(); };
            receiveTimer.Start();
            if (startNetwork)
            {
                // The first connection waits for Shown so the window handle exists before Ui
                // marshals any callback.
                reconnect.Start(); Shown += delegate { ConnectServer(); };
            }
            // closing is set first so late callbacks and queued messages are ignored while the
            // session and client are torn down.
            FormClosing += delegate(object sender, FormClosingEventArgs e) { DiagnosticLog.Write("main.closing reason=" + e.CloseReason, null); closing = true; reconnect.Stop(); CleanupSession(); if (client != null) client.Dispose(); };
        }
        /// <summary>
        /// Creates a positioned label on the parent and returns it so callers can adjust it
        /// further.
        /// </summary>
        internal static Label LabelAt(Control parent, string text, int x, int y, int w, int h, float size = 10F, bool bold = false)
        {
            Label l = new Label { Text = text, Location = new Point(x, y), Size = new Size(w, h), Font = new Font("Segoe UI", size, bold ? FontStyle.Bold : FontStyle.Regular) };
            parent.Controls.Add(l); return l;
        }
        /// <summary>
        /// Primary buttons are filled blue with white text; the others are white with a light
        /// border.
        /// </summary>
        internal static void ButtonStyle(Button button, string text, bool primary = false)
        {
            button.Text = text; button.Height = 38; button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderColor = primary ? Blue : Color.FromArgb(216, 223, 234);
            button.BackColor = primary ? Blue : Color.White; button.ForeColor = primary ? Color.White : Ink;
            button.Cursor = Cursors.Hand;
        }
        /// <summary>
        /// Lays out the sidebar and the two cards by absolute coordinates inside a scrollable
        /// content panel.
        /// </summary>
        private void BuildUi()
        {
            Panel side = new Panel { Dock = DockStyle.Left, Width = 190, BackColor = Ink, ForeColor = Color.White };
            Controls.Add(side);
            LabelAt(side, "↗", 26, 24, 70, 55, 30F, true);
            LabelAt(side, "DordaVio", 24, 87, 164, 40, 20F, true);
            LabelAt(side, "УДАЛЁННАЯ ПОМОЩЬ", 25, 135, 160, 22, 8F);
            LabelAt(side, "Связь на расстоянии.\nПомощь рядом.", 25, 214, 150, 65, 12F);
            LinkLabel www = new LinkLabel { Text = "support-portal.example  ↗", Location = new Point(25, 565), Size = new Size(150, 30), LinkColor = Color.LightSteelBlue };
            www.LinkClicked += delegate { Process.Start("http://support-portal.example"); }; side.Controls.Add(www);
            LinkLabel logLink = new LinkLabel { Text = "Журнал ошибок", Location = new Point(25, 535), Size = new Size(150, 26), LinkColor = Color.LightSteelBlue };
            logLink.LinkClicked += delegate
            {
                try
                {
                    // The log folder is created first so Explorer has something to open; on
                    // failure the path is at least shown in the status line.
                    Directory.CreateDirectory(DiagnosticLog.Folder);
                    Process.Start("explorer.exe", "\"" + DiagnosticLog.Folder + "\"");
                }
                catch (Exception ex) { DiagnosticLog.Write("log.open.failed", ex); Status("Журнал: " + DiagnosticLog.Folder); }
            };
            side.Controls.Add(logLink);
            LabelAt(side, "v0.1.3 · тестовая версия", 25, 610, 160, 30, 8F);
            Panel content = new Panel { Dock = DockStyle.Fill, Padding = new Padding(24), AutoScroll = true };
            // BringToFront makes the Fill panel dock last, so it takes the space left beside the
            // left-docked sidebar.
            Controls.Add(content); content.BringToFront();
            LabelAt(content, "Подключайтесь. Помогайте.", 25, 24, 710, 45, 25F, true);
            state.SetBounds(27, 76, 710, 30); state.Text = "Подключение к серверу…"; state.ForeColor = Color.DimGray; content.Controls.Add(state);
            Panel me = new Panel { BackColor = Color.White, Location = new Point(25, 124), Size = new Size(355, 346), BorderStyle = BorderStyle.FixedSingle };
            Panel other = new Panel { BackColor = Color.White, Location = new Point(397, 124), Size = new Size(355, 346), BorderStyle = BorderStyle.FixedSingle };
            content.Controls.Add(me); content.Controls.Add(other);
            LabelAt(me, "Этот компьютер", 22, 20, 300, 35, 17F, true);
            LabelAt(me, "Сообщите ID и пароль вашему помощнику.", 22, 62, 312, 36, 9F);
            LabelAt(me, "ВАШ ID", 22, 111, 220, 20, 8F, true);
            myId.SetBounds(22, 138, 250, 44); myId.Text = "— — —"; myId.Font = new Font("Segoe UI", 25F, FontStyle.Bold);
            me.Controls.Add(myId);
            Button copy = new Button { Location = new Point(282, 143), Width = 48 }; ButtonStyle(copy, "ID"); me.Controls.Add(copy);
            // Copies the ID without the display spaces, and only after the relay has assigned one.
            copy.Click += delegate { if (online) SafeClipboardSet(myId.Text.Replace(" ", "")); };
            LabelAt(me, "ПАРОЛЬ ЭТОГО ЗАПУСКА", 22, 196, 300, 20, 8F, true);
            myPassword.SetBounds(22, 225, 250, 30); myPassword.ReadOnly = true; myPassword.UseSystemPasswordChar = true;
            myPassword.Font = new Font("Consolas", 12F); me.Controls.Add(myPassword);
            showPassword.SetBounds(22, 263, 310, 25); showPassword.Text = "Показать пароль";
            showPassword.CheckedChanged += delegate { myPassword.UseSystemPasswordChar = !showPassword.Checked; };
            me.Controls.Add(showPassword);
            available.SetBounds(22, 302, 316, 26); available.Text = "Принимать запросы на помощь";
            available.Checked = true; me.Controls.Add(available);
            // Turning off availability while hosting ends the current session immediately; new
            // requests are refused in HandleMessage.
            available.CheckedChanged += delegate { if (!available.Checked && role == "host") EndSession(); };
            LabelAt(other, "Удалённый компьютер", 22, 20, 315, 35, 17F, true);
            LabelAt(other, "Введите данные компьютера, которому\nнужна помощь.", 22, 62, 310, 44, 9F);
            LabelAt(other, "ID КОМПЬЮТЕРА", 22, 119, 300, 22, 8F, true);
            // Room for 15 characters lets users type separators, which RequestConnection strips.
            target.SetBounds(22, 146, 310, 30); target.MaxLength = 15; target.Font = new Font("Segoe UI", 14F); other.Controls.Add(target);
            LabelAt(other, "ПАРОЛЬ", 22, 196, 300, 22, 8F, true);
            password.SetBounds(22, 225, 310, 30); password.UseSystemPasswordChar = true; password.MaxLength = 6;
            password.Font = new Font("Consolas", 12F); other.Controls.Add(password);
            // Stays disabled until a welcome message arrives.
            connect.SetBounds(22, 282, 310, 40); ButtonStyle(connect, "Подключиться  →", true); connect.Enabled = false;
            other.Controls.Add(connect); connect.Click += delegate { RequestConnection(); };
            sessionLabel.SetBounds(27, 490, 720, 29); sessionLabel.Text = "Доступ открывается только после подтверждения на этом компьютере.";
            content.Controls.Add(sessionLabel);
            stop.SetBounds(25, 530, 166, 38); ButtonStyle(stop, "Завершить сеанс"); stop.ForeColor = Color.Firebrick; stop.Enabled = false;
            content.Controls.Add(stop); stop.Click += delegate { EndSession(); };
            file.SetBounds(201, 530, 128, 38); ButtonStyle(file, "Передать файл"); file.Enabled = false;
            content.Controls.Add(file); file.Click += delegate { OfferFile(); };
            clipSend.SetBounds(339, 530, 196, 38); ButtonStyle(clipSend, "Отправить буфер"); clipSend.Enabled = false;
            content.Controls.Add(clipSend); clipSend.Click += delegate { SendClipboard(); };
            clipGet.SetBounds(545, 530, 207, 38); ButtonStyle(clipGet, "Получить буфер"); clipGet.Enabled = false;
            content.Controls.Add(clipGet); clipGet.Click += delegate { GetClipboard(); };
            log.SetBounds(27, 590, 725, 55); log.ForeColor = Color.DimGray; log.Font = new Font("Segoe UI", 9F);
            log.Text = "TLS 1.2 · Запросы подтверждаются вручную · Закрытие приложения прекращает доступ";
            content.Controls.Add(log);
        }
        /// <summary>
        /// Runs the action on the UI thread, posting it with BeginInvoke when called from another
        /// thread. It does nothing once closing, disposed or before the handle exists, and swallows
        /// InvalidOperationException raised if the handle goes away between the check and the call.
        /// </summary>
        private void Ui(Action action)
        {
            if (closing || IsDisposed || !IsHandleCreated) return;
            try
            {
                if (InvokeRequired) BeginInvoke(action);
                else action();
            }
            catch (InvalidOperationException) { }
        }
        /// <summary>
        /// client is assigned before Connect runs, so the reconnect timer sees a non-null client
        /// and cannot start a second attempt. Each callback compares client with its own captured
        /// instance, so events from an abandoned client never tear down a newer one.
        /// </summary>
        private void ConnectServer()
        {
            if (closing || client != null) return;
            state.Text = "Подключение к серверу…"; state.ForeColor = Color.DimGray;
            RelayClient current = new RelayClient(null);
            client = current;
            current.Received += delegate(Dictionary<string, object> m)
            {
                if (closing || IsDisposed) return;
                // Messages are only queued here; the receive timer handles them on the UI thread.
                incoming.Add(current, m);
            };
            current.Closed += delegate(string reason) { Ui(delegate { if (client == current) Disconnected(reason); }); };
            // Connect blocks, so it runs on a background thread; a failure disposes that client
            // and reports through Disconnected, which clears client and lets the timer retry.
            new Thread(delegate()
            {
                try { current.Connect(identity, sessionPassword, Environment.MachineName); }
                catch (Exception ex)
                {
                    DiagnosticLog.Write("connection.connect.failed", ex);
                    current.Dispose();
                    Ui(delegate { if (client == current) Disconnected(ex.Message); });
                }
            }) { IsBackground = true }.Start();
        }
        /// <summary>
        /// Handles at most 16 messages or about 8 ms of work per tick, whichever ends first, so a
        /// burst of frames cannot freeze the window. Items from a client other than the current one
        /// are dropped. A handler exception ends the session instead of escaping the timer.
        /// </summary>
        private void ProcessIncoming()
        {
            if (closing || processingMessages) return;
            processingMessages = true;
            try
            {
                Stopwatch watch = Stopwatch.StartNew();
                IncomingMessages.Item item;
                for (int handled = 0; handled < 16 && watch.ElapsedMilliseconds < 8 &&
                     incoming.TryTake(out item); handled++)
                {
                    if (client != item.Source) continue;
                    try { HandleMessage(item.Message); }
                    catch (Exception ex)
                    {
                        DiagnosticLog.Write("session.message.failed", ex);
                        SessionFailed("Ошибка обработки данных сеанса. Откройте журнал ошибок в главном окне.");
                    }
                }
            }
            finally { processingMessages = false; }
        }
        /// <summary>
        /// Mirrors the closing handler: closing is set before timers and the queue are released,
        /// and the client is disposed after the session cleanup.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                closing = true;
                reconnect.Dispose();
                receiveTimer.Dispose();
                incoming.Clear();
                CleanupSession();
                if (endedViewer != null) { endedViewer.Close(); endedViewer = null; }
                if (client != null) client.Dispose();
            }
            base.Dispose(disposing);
        }
        private void Disconnected(string reason)
        {
            DiagnosticLog.Write("connection.disconnected", null);
            // Passing a reason keeps an open viewer window visible with that reason instead of
            // closing it.
            CleanupSessionWithReason("Соединение с сервером потеряно. " + reason);
            // Do not send an end message over a known-dead connection. A new
            // RelayClient is created only when the next reconnect timer fires.
            if (client != null) client.Dispose();
            client = null; online = false; connect.Enabled = false;
            myId.Text = "— — —"; state.Text = "Нет соединения · повтор через 10 секунд";
            state.ForeColor = Color.Firebrick; Status(reason);
        }
        /// <summary>
        /// Normalises the ID by removing spaces and dashes, e.g. "123-456 789" becomes "123456789",
        /// then requires exactly 9 digits and a 6-digit trimmed password.
        /// </summary>
        private void RequestConnection()
        {
            string remote = target.Text.Replace(" ", "").Replace("-", "");
            if (!Regex.IsMatch(remote, "^[0-9]{9}$") || !Regex.IsMatch(password.Text.Trim(), "^[0-9]{6}$"))
            {
                Status("Введите ID из 9 цифр и пароль из 6 цифр."); return;
            }
            // Compared against the displayed ID with its spaces removed; while offline the
            // placeholder never matches nine digits.
            if (remote == myId.Text.Replace(" ", ""))
            {
                Status("Для подключения нужен ID другого компьютера."); return;
            }
            // The button is disabled only if the request was actually handed to a client; with no
            // client it stays enabled.
            if (Send(Message.New("connect", "target", remote, "password", password.Text.Trim().ToUpperInvariant())))
            {
                connect.Enabled = false; Status("Запрос подключения…");
            }
        }
        /// <summary>
        /// Returns false when there is no client or the send throws IOException, which is shown in
        /// the status line; other exceptions propagate to the caller.
        /// </summary>
        private bool Send(Dictionary<string, object> message)
        {
            try { if (client == null) return false; client.Send(message); return true; }
            catch (IOException ex) { Status(ex.Message); return false; }
        }
        /// <summary>
        /// Tags the message with the current session ID and silently does nothing when no session
        /// exists.
        /// </summary>
        internal void SessionSend(string type, params object[] values)
        {
            if (session == null) return;
            var m = Message.New(type, values); m["session"] = session; Send(m);
        }
        /// <summary>
        /// Connection-level messages (welcome, error, pong, waiting, incoming) are handled before
        /// the session filter; every later type is ignored unless its session field equals the
        /// current session.
        /// </summary>
        private void HandleMessage(Dictionary<string, object> m)
        {
            string type = Message.Text(m, "type");
            if (type == "welcome")
            {
                online = true; string id = Message.Text(m, "id");
                // Formats the nine-digit ID in groups of three, e.g. "123456789" becomes "123 456
                // 789"; the ID must have at least seven characters or Substring throws.
                myId.Text = id.Substring(0, 3) + " " + id.Substring(3, 3) + " " + id.Substring(6);
                state.Text = "●  В сети · можно подключаться";
                state.ForeColor = Color.FromArgb(21, 128, 86);
                connect.Enabled = session == null; return;
            }
            if (type == "error")
            {
                Status(Message.Text(m, "message")); connect.Enabled = online && session == null; return;
            }
            if (type == "pong") return;
            if (type == "waiting")
            {
                session = Message.Text(m, "session"); role = "waitingViewer"; stop.Enabled = true;
                Status("Ожидание подтверждения на удалённом компьютере (до 45 секунд)…");
                return;
            }
            if (type == "incoming")
            {
                // A request is refused with allow=false when this computer is not accepting
                // requests or is already in a session.
                if (!available.Checked || session != null)
                {
                    Send(Message.New("accept", "session", Message.Text(m, "session"), "allow", false));
                    return;
                }
                session = Message.Text(m, "session"); role = "waitingHost";
                connect.Enabled = false;
                // pending captures this request's session so the dialog's close handler can tell
                // whether it still applies.
                string pending = session;
                consent = new ConsentForm(Message.Text(m, "name"), Message.Text(m, "id"));
                consent.FormClosed += delegate
                {
                    // CleanupSessionWithReason nulls consent before closing the dialog, so a
                    // dialog closed by cleanup sends no answer.
                    ConsentForm c = consent;
                    if (c == null) return;
                    // Ignore delayed dialogs from a cancelled or expired session.
                    if (session != pending) return;
                    // Allowed is true only when the user pressed the allow button; deny, Escape or
                    // the dialog's timeout all send allow=false.
                    bool allowed = c.Allowed;
                    if (allowed)
                    {
                        approvedSession = pending;
                        approvedControl = c.ControlAllowed;
                        approvedFiles = c.FilesAllowed;
                        approvedClipboard = c.ClipboardAllowed;
                    }
                    Send(Message.New("accept", "session", pending, "allow", allowed, "permissions",
                        new Dictionary<string, object> { { "control", c.ControlAllowed }, { "files", c.FilesAllowed }, { "clipboard", c.ClipboardAllowed } }));
                    consent = null;
                };
                consent.Show(this); consent.Activate();
                return;
            }
            if (Message.Text(m, "session") != session) return;
            if (type == "ended")
            {
                DiagnosticLog.Write("session.ended.by-relay", null);
                CleanupSessionWithReason(Message.Text(m, "reason"));
                Status(Message.Text(m, "reason"));
                return;
            }
            if (type == "started")
            {
                string startedRole = Message.Text(m, "role");
                // A host start is accepted only after local approval of this exact session; a
                // viewer start only after our own request is waiting and the relay names us
                // viewer. Any mismatch ends the session.
                if (startedRole == "host"
                    ? (role != "waitingHost" || approvedSession != session)
                    : (role != "waitingViewer" || startedRole != "viewer"))
                {
                    EndSession(); return;
                }
                role = startedRole;
                // The cast throws if permissions is missing or not an object; ProcessIncoming then
                // turns that into a session failure.
                var permissions = (Dictionary<string, object>)m["permissions"];
                controlAllowed = Message.Flag(permissions, "control");
                filesAllowed = Message.Flag(permissions, "files");
                clipboardAllowed = Message.Flag(permissions, "clipboard");
                // As host, the relay's permissions are intersected with the consent choices, so a
                // permission refused locally stays off even if the relay reports it.
                if (role == "host")
                {
                    controlAllowed &= approvedControl;
                    filesAllowed &= approvedFiles;
                    clipboardAllowed &= approvedClipboard;
                }
                stop.Enabled = true; file.Enabled = filesAllowed;
                clipSend.Enabled = clipGet.Enabled = clipboardAllowed;
                sessionLabel.Text = (role == "host" ? "Ваш экран виден: " : "Подключено к: ") + Message.Text(m, "name");
                Text = role == "host" ? "DordaVio — ВАШ ЭКРАН ПЕРЕДАЁТСЯ" : "DordaVio — активный сеанс";
                sessionLabel.ForeColor = role == "host" ? Color.Firebrick : Blue;
                // File transfers are created for both roles; incoming file messages are still
                // routed only while filesAllowed is true.
                transfers = new FileTransfers(client, session, this, Status);
                if (role == "host")
                {
                    WindowState = FormWindowState.Normal; Activate();
                    // The desktop failure callback may arrive from another thread, so it is
                    // marshalled and only ends the session if that same session is still current.
                    string currentSession = session;
                    desktop = new Desktop(client, session, delegate(string reason)
                    { Ui(delegate { if (session == currentSession) { Status(reason); EndSession(); } }); });
                    desktop.Start();
                }
                else
                {
                    // A viewer kept from an earlier ended session is closed before the new one
                    // opens.
                    if (endedViewer != null) { endedViewer.Close(); endedViewer = null; }
                    viewer = new ViewerForm(this, Message.Text(m, "name"), controlAllowed, filesAllowed, clipboardAllowed, null);
                    viewer.Show(this);
                }
                DiagnosticLog.Write(role == "host" ? "session.started.host" : "session.started.viewer", null);
                Status("Сеанс активен. Завершить его можно в любой момент.");
                return;
            }
            if (type == "frame" && viewer != null) { viewer.SetFrame(m); return; }
            if (type == "frame_ack" && desktop != null) { desktop.Acknowledge(Message.Int(m, "sequence")); return; }
            // Remote input is applied only when control was permitted, even though the desktop
            // exists whenever hosting.
            if (type == "input" && desktop != null && controlAllowed) { desktop.Input(m); return; }
            if (type == "quality" && desktop != null) { desktop.SetQuality(Message.Int(m, "quality"), Message.Int(m, "fps")); return; }
            if (type == "clipboard_get" && clipboardAllowed) { SendClipboard(); return; }
            if (type == "clipboard" && clipboardAllowed)
            {
                string text = Message.Text(m, "text");
                // 262144 is 256 × 1024 characters; longer text is dropped without a message, but
                // the pending-request flag is still cleared.
                if (text.Length <= 262144) { SafeClipboardSet(text); Status(clipboardRequested ? "Буфер обмена получен" : "Текст получен в буфер обмена"); }
                clipboardRequested = false; return;
            }
            // Every "file_" message type goes to the transfer handler, and only while file
            // transfer is permitted.
            if (type.StartsWith("file_", StringComparison.Ordinal) && transfers != null && filesAllowed) transfers.Handle(m);
        }
        internal void OfferFile()
        {
            try { if (transfers != null && filesAllowed) transfers.Offer(); }
            catch (IOException ex) { Status("Не удалось открыть файл: " + ex.Message); }
            catch (UnauthorizedAccessException ex) { Status("Нет доступа к файлу: " + ex.Message); }
        }
        /// <summary>
        /// Sends local clipboard text, or an empty string when it holds none; an ExternalException
        /// means another program holds the clipboard.
        /// </summary>
        internal void SendClipboard()
        {
            if (!clipboardAllowed || session == null) return;
            try
            {
                string text = Clipboard.ContainsText() ? Clipboard.GetText() : "";
                if (text.Length > 262144) { Status("Буфер слишком большой: максимум 256 тысяч символов."); return; }
                SessionSend("clipboard", "text", text);
                Status("Текст буфера обмена отправлен");
            }
            catch (System.Runtime.InteropServices.ExternalException)
            { Status("Буфер обмена занят. Повторите действие."); }
        }
        internal void GetClipboard()
        {
            // clipboardRequested only changes the status wording when the reply arrives.
            if (clipboardAllowed) { clipboardRequested = true; SessionSend("clipboard_get"); }
        }
        private void SafeClipboardSet(string text)
        {
            // Empty text clears the clipboard, since SetText rejects an empty string.
            try { if (text.Length == 0) Clipboard.Clear(); else Clipboard.SetText(text); }
            catch (System.Runtime.InteropServices.ExternalException)
            { Status("Буфер обмена занят. Повторите действие."); }
        }
        internal void EndSession()
        {
            // The end message must be sent before cleanup, because cleanup clears session and
            // SessionSend would then do nothing.
            if (session != null) SessionSend("end");
            CleanupSession(); Status("Сеанс завершён");
        }
        internal void SessionFailed(string reason)
        {
            DiagnosticLog.Write("session.failed", null);
            if (session != null) SessionSend("end");
            CleanupSessionWithReason(reason); Status(reason);
        }
        /// <summary>
        /// Also closes any kept viewer window, since the error may have come from that window.
        /// </summary>
        internal void RecoverUiError()
        {
            EndSession();
            if (endedViewer != null) { endedViewer.Close(); endedViewer = null; }
            Status("Ошибка окна. Сеанс остановлен. Откройте «Журнал ошибок» и передайте файл DordaVio.log.");
        }
        private void CleanupSession() { CleanupSessionWithReason(null); }
        /// <summary>
        /// Resets every session field and control, closing the consent dialog, desktop capture and
        /// transfers. With a reason and the app not closing, the viewer stays open as endedViewer
        /// showing that reason; otherwise it is marked ended and closed.
        /// </summary>
        private void CleanupSessionWithReason(string reason)
        {
            session = null; role = null; Text = "DordaVio — удалённая помощь"; approvedSession = null;
            approvedControl = approvedFiles = approvedClipboard = false;
            if (consent != null) { ConsentForm c = consent; consent = null; c.Close(); }
            if (desktop != null) { desktop.Dispose(); desktop = null; }
            if (transfers != null) { transfers.Dispose(); transfers = null; }
            if (viewer != null)
            {
                ViewerForm oldViewer = viewer; viewer = null;
                if (reason != null && !closing)
                {
                    if (endedViewer != null) endedViewer.Close();
                    endedViewer = oldViewer;
                    oldViewer.Finish(reason);
                }
                else
                {
                    oldViewer.Ended = true;
                    oldViewer.Close();
                }
            }
            controlAllowed = filesAllowed = clipboardAllowed = clipboardRequested = false;
            stop.Enabled = file.Enabled = clipSend.Enabled = clipGet.Enabled = false;
            // Connecting is re-enabled only if the relay connection is still up.
            connect.Enabled = online; sessionLabel.ForeColor = Ink;
            sessionLabel.Text = "Доступ открывается только после подтверждения на этом компьютере.";
        }
        /// <summary>
        /// Updates the main status line and mirrors the text into an open viewer; safe to call from
        /// any thread through Ui.
        /// </summary>
        private void Status(string text)
        {
            Ui(delegate { log.Text = text; if (viewer != null) viewer.Status(text); });
        }
    }

    /// <summary>
    /// Asks the host whether to allow a connection and which permissions to grant; MainForm reads
    /// the result in its FormClosed handler.
    /// </summary>
    internal sealed class ConsentForm : Form
    {
        public bool Allowed { get; private set; }
        /// <summary>
        /// These read the checkbox state live, so they reflect whatever was ticked when the dialog
        /// closed.
        /// </summary>
        public bool ControlAllowed { get { return control.Checked; } }
        public bool FilesAllowed { get { return files.Checked; } }
        public bool ClipboardAllowed { get { return clipboard.Checked; } }
        private readonly CheckBox control = new CheckBox(), files = new CheckBox(), clipboard = new CheckBox();
        private readonly System.Windows.Forms.Timer timeout = new System.Windows.Forms.Timer();
        public ConsentForm(string name, string id)
        {
            Text = "DordaVio — запрос доступа"; Font = new Font("Segoe UI", 10F); BackColor = Color.White;
            ClientSize = new Size(470, 380); FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
            TopMost = true; StartPosition = FormStartPosition.CenterParent;
            MainForm.LabelAt(this, "Разрешить подключение?", 24, 24, 425, 40, 20F, true);
            MainForm.LabelAt(this, name + " · ID " + id + "\nсможет видеть ваш рабочий стол.", 26, 80, 417, 57, 11F);
            // All three permissions start ticked; the user can untick any before allowing.
            control.SetBounds(27, 151, 410, 27); control.Text = "Управление клавиатурой и мышью"; control.Checked = true; Controls.Add(control);
            files.SetBounds(27, 190, 410, 27); files.Text = "Передача файлов (приём подтверждается отдельно)"; files.Checked = true; Controls.Add(files);
            clipboard.SetBounds(27, 229, 410, 27); clipboard.Text = "Обмен текстом через буфер обмена"; clipboard.Checked = true; Controls.Add(clipboard);
            Button deny = new Button { Location = new Point(26, 302), Width = 195 }; MainForm.ButtonStyle(deny, "Отклонить"); Controls.Add(deny);
            deny.Click += delegate { Close(); };
            Button ok = new Button { Location = new Point(239, 302), Width = 205 }; MainForm.ButtonStyle(ok, "Разрешить", true); Controls.Add(ok);
            ok.Click += delegate { Allowed = true; Close(); };
            // Deny is both the cancel button and the focused control, so Escape or Enter alone
            // refuse the request.
            CancelButton = deny; ActiveControl = deny;
            // After 44 seconds the dialog closes itself with Allowed still false, which MainForm
            // reports as a refusal.
            timeout.Interval = 44000;
            timeout.Tick += delegate { Close(); };
            timeout.Start();
            // The timer is released when the dialog closes, so a pending tick cannot close it
            // again.
            FormClosed += delegate { timeout.Dispose(); };
        }
    }
}
