using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace NudgeLink {
    /// <summary>
    /// The chat transcript: day headers and bubbles placed by BubbleLayout, drawn here, scrolled
    /// with the wheel or the thumb. A click on a thumbnail opens the file, the attachment button
    /// offers open, save and show in folder, and a click on a failed or unknown outgoing bubble
    /// asks for a retry.
    /// </summary>
    internal class BubbleTranscript : Control, IMessageFilter {
        // The same flags measure and draw, so the wrapped height in the layout is the height drawn.
        private const TextFormatFlags BodyFlags = TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl | TextFormatFlags.NoPrefix;
        private ChatMessage[] messages = new ChatMessage[0];
        private List<BubblePlacement> placements = new List<BubblePlacement>();
        private readonly HashSet<ChatMessage> matches = new HashSet<ChatMessage>();
        private readonly Dictionary<string, Bitmap> thumbnails = new Dictionary<string, Bitmap>(StringComparer.OrdinalIgnoreCase);
        private readonly Font body = Theme.Font(10f), small = Theme.Font(8f);
        private readonly float scale;
        private DarkMenu attachmentMenu;
        private string search = string.Empty;
        private int offset, content, dragStart = -1, dragOffset;

        public event Action<ChatMessage> RetryRequested;

        public BubbleTranscript() {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
            BackColor = Theme.Background;
            TabStop = false;
            AccessibleName = "Μηνύματα συνομιλίας";
            // The screen's DPI, read without creating this control's handle: the window sizes
            // itself by the same factor (AutoScaleMode.Dpi), so 144 DPI gives 1.5.
            try { using (Graphics g = Graphics.FromHwnd(IntPtr.Zero)) scale = g.DpiX / 96f; } catch (Exception) { scale = 1f; }
            if (scale <= 0) scale = 1f;
        }

        public int MatchCount { get { return matches.Count; } }

        /// <summary>
        /// A transcript shown at its end stays at its end when messages arrive; one scrolled up
        /// keeps its place, unless the newest message is one this side has just added.
        /// </summary>
        public void SetMessages(ChatMessage[] list) {
            ChatMessage[] old = messages;
            bool atEnd = old.Length == 0 || offset >= content - ClientSize.Height - (int)(8 * scale);
            messages = list ?? new ChatMessage[0];
            ChatMessage last = messages.LastOrDefault();
            bool added = last != null && last.Outgoing && !old.Contains(last);
            foreach (string path in thumbnails.Keys.Where(p => !messages.Any(m => string.Equals(m.AttachmentPath, p, StringComparison.OrdinalIgnoreCase))).ToArray()) {
                if (thumbnails[path] != null) thumbnails[path].Dispose();
                thumbnails.Remove(path);
            }
            Relayout();
            if (atEnd || added) offset = ScrollGeometry.Clamp(int.MaxValue, content, ClientSize.Height);
            FindMatches(false);
            Invalidate();
        }

        /// <summary>
        /// Marks the bubbles whose text or file name holds the search, ignoring case and accents
        /// ("καλημερα" finds "Καλημέρα"), and brings the newest of them into view.
        /// </summary>
        public void SetSearch(string text) {
            search = (text ?? string.Empty).Trim();
            FindMatches(true);
            Invalidate();
        }

        private void FindMatches(bool reveal) {
            matches.Clear();
            if (search.Length == 0) return;
            CompareInfo compare = CultureInfo.CurrentCulture.CompareInfo;
            CompareOptions options = CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace;
            foreach (ChatMessage m in messages)
                if (compare.IndexOf(m.DisplayText ?? string.Empty, search, options) >= 0 || (m.FileName != null && compare.IndexOf(m.FileName, search, options) >= 0)) matches.Add(m);
            if (!reveal) return;
            BubblePlacement newest = placements.LastOrDefault(p => p.Message != null && matches.Contains(p.Message));
            // Centred in the view when it fits, e.g. a 60 px bubble at y 900 in a 350 px view
            // scrolls to 755.
            if (newest != null) offset = ScrollGeometry.Clamp(newest.Bounds.Y - Math.Max(0, (ClientSize.Height - newest.Bounds.Height) / 2), content, ClientSize.Height);
        }

        private void Relayout() {
            // The right strip is kept free for the scroll thumb.
            int width = Math.Max(80, ClientSize.Width - (int)(12 * scale));
            placements = BubbleLayout.Build(messages, width, scale, Measure, out content);
            offset = ScrollGeometry.Clamp(offset, content, ClientSize.Height);
        }

        private Size Measure(string text, int width) { return TextRenderer.MeasureText(text, body, new Size(width, int.MaxValue), BodyFlags); }

        protected override void OnSizeChanged(EventArgs e) {
            base.OnSizeChanged(e);
            bool atEnd = offset >= content - ClientSize.Height - (int)(8 * scale);
            Relayout();
            if (atEnd) offset = ScrollGeometry.Clamp(int.MaxValue, content, ClientSize.Height);
            Invalidate();
        }

        /// <summary>
        /// Layout coordinates to view coordinates.
        /// </summary>
        private Rectangle View(Rectangle r) { return r.IsEmpty ? r : new Rectangle(r.X, r.Y - offset, r.Width, r.Height); }

        private static bool Retryable(ChatMessage m) { return m.Outgoing && (m.State == "failed" || m.State == "unknown"); }

        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            if (messages.Length == 0) {
                TextRenderer.DrawText(g, "Δεν υπάρχουν μηνύματα ακόμα.", body, ClientRectangle, Theme.Muted, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
                return;
            }
            g.SmoothingMode = SmoothingMode.AntiAlias;
            foreach (BubblePlacement p in placements) {
                Rectangle bounds = View(p.Bounds);
                if (bounds.Bottom < e.ClipRectangle.Top || bounds.Top > e.ClipRectangle.Bottom) continue;
                if (p.Message == null) DrawDay(g, p.Date, bounds); else DrawBubble(g, p);
            }
            Rectangle thumb = ScrollGeometry.Thumb(Track(), content, ClientSize.Height, offset);
            if (!thumb.IsEmpty) using (GraphicsPath path = Theme.Round(thumb, thumb.Width / 2)) using (SolidBrush brush = new SolidBrush(dragStart >= 0 ? Theme.Muted : Theme.Border)) g.FillPath(brush, path);
        }

        private Rectangle Track() { int w = (int)(6 * scale); return new Rectangle(ClientSize.Width - w - (int)(3 * scale), (int)(4 * scale), w, ClientSize.Height - (int)(8 * scale)); }

        private void DrawDay(Graphics g, string label, Rectangle bounds) {
            Size text = TextRenderer.MeasureText(label, small);
            int w = text.Width + (int)(20 * scale);
            Rectangle pill = new Rectangle(bounds.X + (bounds.Width - w) / 2, bounds.Y + (int)(3 * scale), w, bounds.Height - (int)(6 * scale));
            using (GraphicsPath path = Theme.Round(pill, pill.Height / 2)) using (SolidBrush brush = new SolidBrush(Theme.Panel)) g.FillPath(brush, path);
            TextRenderer.DrawText(g, label, small, pill, Theme.Muted, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);
        }

        private void DrawBubble(Graphics g, BubblePlacement p) {
            ChatMessage m = p.Message;
            Rectangle bounds = View(p.Bounds);
            // Outgoing bubbles are the accent at 28% over the background, dark enough for light
            // text.
            Color fill = m.Outgoing ? Shade.Mix(Theme.Teal, Theme.Background, 0.28f) : Theme.Panel;
            using (GraphicsPath path = Theme.Round(new Rectangle(bounds.X, bounds.Y, bounds.Width - 1, bounds.Height - 1), (int)(12 * scale))) {
                using (SolidBrush brush = new SolidBrush(fill)) g.FillPath(brush, path);
                // A search hit gets a 2 px light outline; otherwise a retryable bubble is outlined
                // in the error colour.
                if (matches.Contains(m)) using (Pen pen = new Pen(Theme.Text, 2f * scale)) g.DrawPath(pen, path);
                else if (Retryable(m)) using (Pen pen = new Pen(Theme.Error)) g.DrawPath(pen, path);
            }
            TextRenderer.DrawText(g, m.DisplayText, body, View(p.Body), Theme.Text, BodyFlags);
            if (!p.Thumbnail.IsEmpty) DrawThumbnail(g, m, View(p.Thumbnail), fill);
            if (!p.AttachmentAction.IsEmpty) DrawAttachment(g, m, View(p.AttachmentAction), View(p.Body).Right, fill);
            TextRenderer.DrawText(g, p.Meta, small, View(p.Footer), Retryable(m) ? Theme.Error : Theme.Muted,
                (m.Outgoing ? TextFormatFlags.Right : TextFormatFlags.Left) | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        }

        private void DrawThumbnail(Graphics g, ChatMessage m, Rectangle r, Color fill) {
            Bitmap image;
            // Loaded once per path at the first paint that shows it, and again only when a
            // narrower window makes it too big; a file that does not decode is remembered as
            // null, so it is not read again on every paint.
            bool known = thumbnails.TryGetValue(m.AttachmentPath, out image);
            if (image != null && (image.Width > r.Width || image.Height > r.Height)) { image.Dispose(); known = false; }
            if (!known) thumbnails[m.AttachmentPath] = image = ImageAttachments.Thumbnail(m.AttachmentPath, r.Size);
            if (image == null) {
                using (GraphicsPath path = Theme.Round(r, (int)(8 * scale))) using (SolidBrush brush = new SolidBrush(Shade.Mix(Theme.Background, fill, 0.5f))) g.FillPath(brush, path);
                TextRenderer.DrawText(g, "Χωρίς προεπισκόπηση", small, r, Theme.Muted, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
                return;
            }
            // Outgoing thumbnails sit at the right edge, incoming at the left, vertically centred.
            int x = m.Outgoing ? r.Right - image.Width : r.X;
            g.DrawImage(image, new Rectangle(x, r.Y + (r.Height - image.Height) / 2, image.Width, image.Height));
        }

        private void DrawAttachment(Graphics g, ChatMessage m, Rectangle r, int right, Color fill) {
            bool present = !string.IsNullOrEmpty(m.AttachmentPath) && File.Exists(m.AttachmentPath);
            using (GraphicsPath path = Theme.Round(r, (int)(6 * scale))) {
                using (SolidBrush brush = new SolidBrush(Shade.Mix(Theme.Background, fill, 0.45f))) g.FillPath(brush, path);
                using (Pen pen = new Pen(Theme.Border)) g.DrawPath(pen, path);
            }
            int icon = (int)(16 * scale);
            IconArt.Draw(g, new Rectangle(r.X + (int)(5 * scale), r.Y + (r.Height - icon) / 2, icon, icon), "attach", present ? Theme.Teal : Theme.Muted);
            Rectangle label = new Rectangle(r.X + icon + (int)(8 * scale), r.Y, r.Width - icon - (int)(10 * scale), r.Height);
            TextRenderer.DrawText(g, present ? AttachmentFiles.SizeLabel(m.FileSize) + " ▾" : "Δεν υπάρχει", small, label, present ? Theme.Text : Theme.Muted, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
            // With text in the bubble the file name shows beside the button; without text it is
            // already the bubble's text.
            int room = right - r.Right - (int)(8 * scale);
            if (!string.IsNullOrWhiteSpace(m.Text) && room > (int)(30 * scale))
                TextRenderer.DrawText(g, m.FileName, small, new Rectangle(r.Right + (int)(8 * scale), r.Y, room, r.Height), Theme.Muted, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        }

        /// <summary>
        /// The bubble under a view point, or null over a day header or the gaps.
        /// </summary>
        private BubblePlacement Hit(Point point) {
            Point at = new Point(point.X, point.Y + offset);
            return placements.FirstOrDefault(p => p.Message != null && p.Bounds.Contains(at));
        }

        // The wheel message goes to the focused control (the message box) under Mono and with
        // Windows' "scroll inactive windows" off, so it is taken from the queue whenever the
        // pointer is over the transcript.
        protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); Application.AddMessageFilter(this); }
        protected override void OnHandleDestroyed(EventArgs e) { Application.RemoveMessageFilter(this); base.OnHandleDestroyed(e); }

        public bool PreFilterMessage(ref Message m) {
            // 0x020A is WM_MOUSEWHEEL; the high word of wParam is the signed delta. Only wheel
            // messages meant for a control of this window are taken, so another window above the
            // transcript keeps its own; Mono sends one with no window when nothing has the focus.
            if (m.Msg != 0x020A || !Visible || !ClientRectangle.Contains(PointToClient(MousePosition))) return false;
            Control target = Control.FromChildHandle(m.HWnd);
            if (m.HWnd != IntPtr.Zero && (target == null || target.FindForm() != FindForm())) return false;
            Scroll((short)((long)m.WParam >> 16));
            return true;
        }

        /// <summary>
        /// One notch (120) moves 60 px at 96 DPI, three 20 px lines; touchpads send smaller
        /// deltas and move proportionally.
        /// </summary>
        private void Scroll(int delta) {
            offset = ScrollGeometry.Clamp(offset - delta * (int)(60 * scale) / 120, content, ClientSize.Height);
            Invalidate();
        }

        protected override void OnMouseDown(MouseEventArgs e) {
            base.OnMouseDown(e);
            Rectangle thumb = ScrollGeometry.Thumb(Track(), content, ClientSize.Height, offset);
            // The grab area is widened to the whole right strip, as the thumb itself is only 6 px.
            if (e.Button == MouseButtons.Left && !thumb.IsEmpty && e.X >= thumb.X - (int)(4 * scale) && e.Y >= thumb.Y && e.Y < thumb.Bottom) { dragStart = e.Y; dragOffset = offset; Capture = true; Invalidate(); }
        }

        protected override void OnMouseMove(MouseEventArgs e) {
            base.OnMouseMove(e);
            if (dragStart >= 0) {
                // The thumb's travel maps onto the scroll range: with track 342, thumb 100 and
                // content 1600 in a 350 view, 1 px of drag moves 1250 / 242, about 5 px.
                Rectangle track = Track(), thumb = ScrollGeometry.Thumb(track, content, ClientSize.Height, dragOffset);
                int travel = Math.Max(1, track.Height - thumb.Height);
                offset = ScrollGeometry.Clamp(dragOffset + (int)((long)(e.Y - dragStart) * (content - ClientSize.Height) / travel), content, ClientSize.Height);
                Invalidate();
                return;
            }
            BubblePlacement p = Hit(e.Location);
            Point at = new Point(e.X, e.Y + offset);
            bool active = p != null && (p.Thumbnail.Contains(at) || p.AttachmentAction.Contains(at) || Retryable(p.Message));
            Cursor = active ? Cursors.Hand : Cursors.Default;
        }

        protected override void OnMouseUp(MouseEventArgs e) {
            base.OnMouseUp(e);
            if (dragStart >= 0) { dragStart = -1; Capture = false; Invalidate(); return; }
            if (e.Button != MouseButtons.Left) return;
            BubblePlacement p = Hit(e.Location);
            if (p == null) return;
            Point at = new Point(e.X, e.Y + offset);
            if (p.Thumbnail.Contains(at)) AttachmentActions.Open(p.Message);
            else if (p.AttachmentAction.Contains(at)) ShowAttachmentMenu(p.Message, View(p.AttachmentAction));
            else if (Retryable(p.Message)) { Action<ChatMessage> retry = RetryRequested; if (retry != null) retry(p.Message); }
        }

        private void ShowAttachmentMenu(ChatMessage m, Rectangle button) {
            if (attachmentMenu == null) attachmentMenu = new DarkMenu();
            attachmentMenu.Items.Clear();
            attachmentMenu.Items.Add("Άνοιγμα", null, delegate { AttachmentActions.Open(m); });
            attachmentMenu.Items.Add("Αποθήκευση ως…", null, delegate { AttachmentActions.Save(m); });
            attachmentMenu.Items.Add("Εμφάνιση στον φάκελο", null, delegate { AttachmentActions.OpenFolder(m); });
            attachmentMenu.Show(this, new Point(button.X, button.Bottom));
        }

        protected override void Dispose(bool disposing) {
            if (disposing) {
                foreach (Bitmap image in thumbnails.Values) if (image != null) image.Dispose();
                thumbnails.Clear();
                body.Dispose(); small.Dispose();
                if (attachmentMenu != null) attachmentMenu.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
