/*
 * Paints a round avatar: a filled circle with the first character of a name, uppercased, centred
 * inside it. Draw is static and works on any Graphics and rectangle. OnPaint clears the control
 * and calls Draw with the control's own bounds and stored Value.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Windows.Forms;

namespace NudgeLink {
    internal class AvatarView : Control {
        private string value = "?";
        public AvatarView() {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
            BackColor = Theme.Background;
            TabStop = false;
        }
        /// <summary>
        /// The equality check skips a repaint when the same value is assigned again. AccessibleName
        /// always mirrors the stored value.
        /// </summary>
        public string Value { get { return value; } set { if (this.value == value) return; this.value = value; AccessibleName = value; Invalidate(); } }
        /// <summary>
        /// A null or blank name gives "?". Otherwise the name is trimmed and its first text element
        /// is taken, so a surrogate pair or combining sequence stays whole. For example, "  anna"
        /// gives "A".
        /// </summary>
        public static string Initial(string name) { return string.IsNullOrWhiteSpace(name) ? "?" : StringInfo.GetNextTextElement(name.Trim()).ToUpperInvariant(); }
        public static void Draw(Graphics g, Rectangle rect, string name) {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (SolidBrush brush = new SolidBrush(Color.FromArgb(64, 68, 69))) g.FillEllipse(brush, rect);
            // The font size is 40% of the rectangle height in pixels, converted to points through
            // DpiY, with a minimum of 8. A 40px circle at 96 DPI gives 16px, which is 12pt.
            using (Font font = Theme.Font(Math.Max(8, rect.Height * 0.40f * 72f / g.DpiY), false))
                TextRenderer.DrawText(g, Initial(name), font, rect, Theme.Text, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }
        /// <summary>
        /// Subtracting one from each size keeps the antialiased edge of the ellipse inside the
        /// client area.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e) { e.Graphics.Clear(BackColor); Draw(e.Graphics, new Rectangle(0, 0, Width - 1, Height - 1), value); }
    }
}
