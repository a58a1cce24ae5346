/*
 * Viewer side of a remote session. A WinForms timer pulls decoded frames from a FrameDecoder,
 * shows them zoomed and acknowledges each one through the owning MainForm. When control was
 * granted, mouse and key events become "input" messages. The toolbar only forwards file,
 * clipboard, quality and end requests to the owner. The Ended flag, set by Finish or by closing
 * the window, stops input and changes what the end button does.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Dordavio
{
    internal sealed class ViewerForm : Form
    {
        /// <summary>
        /// Once true, Input sends nothing, the end button closes the window and FormClosing no
        /// longer calls EndSession.
        /// </summary>
        public bool Ended { get; set; }
        private readonly MainForm owner;
        /// <summary>
        /// False makes the session view-only: Input returns false, so key and mouse events are
        /// never forwarded.
        /// </summary>
        private readonly bool control;
        private readonly FrameDecoder decoder;
        private readonly PictureBox screen = new PictureBox();
        private readonly Button end = new Button(), file = new Button(), clipSend = new Button(), clipGet = new Button();
        private readonly ComboBox quality = new ComboBox();
        private readonly Label status;
        private readonly System.Windows.Forms.Timer frames = new System.Windows.Forms.Timer();
        // Quality and frames per second for "Чёткость", "Баланс" and "Скорость".
        private static readonly int[] Qualities = { 80, 55, 35 }, Rates = { 5, 10, 15 };
        public ViewerForm(MainForm owner, string name, bool control, bool files, bool clipboard, FrameDecoder decoder)
        {
            // Without a decoder an empty FrameDecoder is built; either way Dispose disposes it.
            this.owner = owner; this.control = control; this.decoder = decoder ?? new FrameDecoder(null);
            Text = "DordaVio — " + name; Font = new Font("Segoe UI", 10F); ForeColor = MainForm.Ink; BackColor = Color.White;
            StartPosition = FormStartPosition.CenterScreen; ClientSize = new Size(1100, 760); KeyPreview = true;
            Panel bar = new Panel { Dock = DockStyle.Top, Height = 54 };
            Controls.Add(bar);
            end.SetBounds(12, 8, 170, 38); MainForm.ButtonStyle(end, "Завершить сеанс"); end.ForeColor = Color.Firebrick; bar.Controls.Add(end);
            // Before the session has ended the button only asks the owner to end it; after Finish
            // it closes the window.
            end.Click += delegate { if (Ended) Close(); else owner.EndSession(); };
            file.SetBounds(192, 8, 140, 38); MainForm.ButtonStyle(file, "Передать файл"); file.Enabled = files; bar.Controls.Add(file);
            file.Click += delegate { owner.OfferFile(); };
            clipSend.SetBounds(342, 8, 170, 38); MainForm.ButtonStyle(clipSend, "Отправить буфер"); clipSend.Enabled = clipboard; bar.Controls.Add(clipSend);
            clipSend.Click += delegate { owner.SendClipboard(); };
            clipGet.SetBounds(522, 8, 160, 38); MainForm.ButtonStyle(clipGet, "Получить буфер"); clipGet.Enabled = clipboard; bar.Controls.Add(clipGet);
            clipGet.Click += delegate { owner.GetClipboard(); };
            quality.SetBounds(692, 14, 120, 28); quality.DropDownStyle = ComboBoxStyle.DropDownList; bar.Controls.Add(quality);
            quality.Items.AddRange(new object[] { "Чёткость", "Баланс", "Скорость" }); quality.SelectedIndex = 1;
            // SelectedIndex is set on the line above before this handler is attached, so nothing
            // is sent at construction. Choosing "Скорость" (index 2) sends quality 35 and fps 15.
            quality.SelectedIndexChanged += delegate { owner.SessionSend("quality", "quality", Qualities[quality.SelectedIndex], "fps", Rates[quality.SelectedIndex]); };
            status = MainForm.LabelAt(bar, "", 822, 17, 270, 24, 9F); status.ForeColor = Color.DimGray;
            screen.Dock = DockStyle.Fill; screen.SizeMode = PictureBoxSizeMode.Zoom; screen.BackColor = MainForm.Ink;
            Controls.Add(screen); screen.BringToFront();
            // Decoded frames are shown from the UI thread and each shown frame is acknowledged, so
            // the host sends the next one only after this side has caught up.
            frames.Interval = 15;
            // Ticks every 15 ms on the UI thread, so ShowFrame can touch the picture box directly.
            frames.Tick += delegate { ShowFrame(); };
            frames.Start();
            screen.MouseMove += delegate(object sender, MouseEventArgs e) { Pointer(e.Location, "action", "move"); };
            screen.MouseDown += delegate(object sender, MouseEventArgs e) { Pointer(e.Location, "action", "button", "button", ButtonName(e.Button), "down", true); };
            screen.MouseUp += delegate(object sender, MouseEventArgs e) { Pointer(e.Location, "action", "button", "button", ButtonName(e.Button), "down", false); };
            // The wheel is hooked on the form, whose event location is form-relative, so the
            // cursor position is mapped into the picture box instead.
            MouseWheel += delegate(object sender, MouseEventArgs e) { Pointer(screen.PointToClient(Cursor.Position), "action", "wheel", "delta", e.Delta); };
            // Marked handled only when the key was actually sent; otherwise the form treats the
            // key normally.
            KeyUp += delegate(object sender, KeyEventArgs e) { if (Input("action", "key", "key", (int)e.KeyCode, "down", false)) e.Handled = true; };
            // Held keys and buttons are let go on the host when this window loses focus.
            Deactivate += delegate { Input("action", "release"); };
            // Closing before Finish marks the session ended first, so EndSession is called once
            // here and not again by a later close.
            FormClosing += delegate { if (!Ended) { Ended = true; owner.EndSession(); } };
        }
        public void SetFrame(Dictionary<string, object> message)
        {
            // Only queues the message; the bitmap is picked up later by ShowFrame on the timer.
            decoder.Submit(message);
        }
        public void Status(string text)
        {
            status.Text = text;
        }
        public void Finish(string reason)
        {
            Ended = true; frames.Stop();
            // The old bitmap is detached before it is disposed, so the picture box never draws a
            // disposed image.
            Image old = screen.Image; screen.Image = null; if (old != null) old.Dispose();
            // The reason label fills the picture box over its dark background.
            screen.Controls.Clear();
            screen.Controls.Add(new Label { Text = reason, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, ForeColor = Color.White, Font = new Font("Segoe UI", 14F) });
            file.Enabled = clipSend.Enabled = clipGet.Enabled = quality.Enabled = false;
            end.Text = "Закрыть"; status.Text = reason;
        }
        private void ShowFrame()
        {
            string failure; int sequence;
            Bitmap image = decoder.Take(out failure, out sequence);
            // A decoding failure is handed to the owner and no acknowledgement is sent.
            if (failure != null) { owner.SessionFailed(failure); return; }
            if (image == null) return;
            Image old = screen.Image; screen.Image = image; if (old != null) old.Dispose();
            // The acknowledgement carries the sequence number that Take returned with this bitmap.
            owner.SessionSend("frame_ack", "sequence", sequence);
        }
        // Keys go down here rather than in KeyDown, which never sees the arrows, Tab and Enter that
        // the form would otherwise use itself; they come up through KeyUp.
        protected override bool ProcessCmdKey(ref System.Windows.Forms.Message msg, Keys keyData)
        {
            // Masking with Keys.KeyCode drops the modifier bits from keyData. When Input sends the
            // key, the form never processes it; otherwise base handling runs.
            return Input("action", "key", "key", (int)(keyData & Keys.KeyCode), "down", true) || base.ProcessCmdKey(ref msg, keyData);
        }
        private bool Input(params object[] values)
        {
            if (!control || Ended) return false;
            owner.SessionSend("input", values); return true;
        }
        /// <summary>
        /// Maps a point on the zoomed picture to the frame's own pixels; outside the picture, or
        /// before the first frame, nothing is sent.
        /// </summary>
        private void Pointer(Point point, params object[] values)
        {
            Image image = screen.Image;
            if (image == null) return;
            // The picture keeps its aspect ratio: the smaller ratio wins and the other axis is
            // centred. Example: a 1920×1080 frame in a 1100×706 box gives scale 0.5729, drawn
            // height 618.75, top margin 43.6.
            float scale = Math.Min((float)screen.Width / image.Width, (float)screen.Height / image.Height);
            // Continuing the example, point (550, 353) maps to x = 550 / 0.5729 = 960 and y = (353
            // − 43.6) / 0.5729 ≈ 540. Point (550, 20) gives a negative y and is dropped by the
            // next check.
            int x = (int)((point.X - (screen.Width - image.Width * scale) / 2) / scale), y = (int)((point.Y - (screen.Height - image.Height * scale) / 2) / scale);
            if (x < 0 || y < 0 || x >= image.Width || y >= image.Height) return;
            object[] all = new object[values.Length + 4];
            // The coordinates are appended as "x" and "y" name/value pairs after the caller's
            // pairs.
            values.CopyTo(all, 0); all[values.Length] = "x"; all[values.Length + 1] = x; all[values.Length + 2] = "y"; all[values.Length + 3] = y;
            Input(all);
        }
        private static string ButtonName(MouseButtons button)
        {
            // Any other button, including the extra X buttons, is reported as "left".
            return button == MouseButtons.Right ? "right" : button == MouseButtons.Middle ? "middle" : "left";
        }
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                frames.Dispose(); decoder.Dispose();
                // The current frame belongs to this form and is released with it.
                if (screen.Image != null) { screen.Image.Dispose(); screen.Image = null; }
            }
            base.Dispose(disposing);
        }
    }
}
