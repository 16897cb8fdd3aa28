/*
 * Draws small line icons chosen by a kind string, each authored as coordinates on a 24x24 grid.
 * Draw picks the shapes, and Stroke maps the grid onto the target bounds with an antialiased
 * round-capped pen. Stroke then runs the drawing callback and restores the Graphics state
 * afterwards. A kind with no matching branch draws nothing, and muted only changes the speaker.
 */
using System.Drawing;
using System.Drawing.Drawing2D;

namespace NudgeLink {
    internal static class IconArt {
        public static void Draw(Graphics g, Rectangle bounds, string kind, Color color, bool muted = false) {
            Stroke(g, bounds, color, delegate(Pen pen) {
                // Kinds are compared as exact, case-sensitive strings.
                if (kind == "chat") {
                    // The last point repeats the first so the outline with its tail closes.
                    g.DrawLines(pen, new PointF[] { new PointF(4, 4), new PointF(20, 4), new PointF(20, 16), new PointF(11, 16), new PointF(5, 21), new PointF(5, 16), new PointF(4, 16), new PointF(4, 4) });
                } else if (kind == "keyboard") {
                    g.DrawRectangle(pen, 2, 5, 20, 14);
                    // Draws two rows of five half-unit lines; their round caps make each one
                    // render as a dot.
                    for (int row = 0; row < 2; row++) {
                        for (int key = 0; key < 5; key++) {
                            g.DrawLine(pen, 5 + key * 3.5f, 8 + row * 3, 5.5f + key * 3.5f, 8 + row * 3);
                        }
                    }
                    // This longer line is the space bar.
                    g.DrawLine(pen, 7, 16, 17, 16);
                } else if (kind == "speaker") {
                    g.DrawLines(pen, new PointF[] { new PointF(3, 9), new PointF(7, 9), new PointF(12, 4), new PointF(12, 20), new PointF(7, 15), new PointF(3, 15), new PointF(3, 9) });
                    if (muted) {
                        // When muted, an X replaces the sound waves.
                        g.DrawLine(pen, 17, 9, 22, 15); g.DrawLine(pen, 22, 9, 17, 15);
                    } else {
                        // Arcs from -65 to +65 degrees face right, drawn as two nested sound
                        // waves.
                        g.DrawArc(pen, 13, 7, 6, 10, -65, 130);
                        g.DrawArc(pen, 13, 3, 10, 18, -65, 130);
                    }
                } else if (kind == "send") {
                    g.DrawPolygon(pen, new PointF[] { new PointF(3, 10), new PointF(22, 2), new PointF(15, 22), new PointF(11, 14) });
                    // This line is the fold from the inner corner to the tip.
                    g.DrawLine(pen, 11, 14, 22, 2);
                } else if (kind == "emoji") {
                    g.DrawEllipse(pen, 3, 3, 18, 18);
                    // The 1x1 ellipses render as dots for the eyes.
                    g.DrawEllipse(pen, 8, 8, 1, 1); g.DrawEllipse(pen, 15, 8, 1, 1);
                    // Sweeping from 15 to 165 degrees draws the lower half of an ellipse, which
                    // forms the smile.
                    g.DrawArc(pen, 7, 9, 10, 8, 15, 150);
                } else if (kind == "attach") {
                    g.DrawLines(pen, new PointF[] { new PointF(8, 17), new PointF(17, 8), new PointF(14, 5), new PointF(4, 15) });
                    // Together with the two polylines, this arc forms the paperclip loop.
                    g.DrawArc(pen, 3, 13, 8, 8, 45, 210);
                    g.DrawLines(pen, new PointF[] { new PointF(10, 20), new PointF(21, 9), new PointF(21, 5), new PointF(18, 2), new PointF(14, 2), new PointF(4, 12) });
                } else if (kind == "bell") {
                    g.DrawArc(pen, 7, 4, 10, 12, 180, 180);
                    g.DrawLine(pen, 7, 10, 6, 17); g.DrawLine(pen, 17, 10, 18, 17);
                    // The small lower arc is the clapper, and the line drawn next is the hanger at
                    // the top.
                    g.DrawLine(pen, 4, 18, 20, 18); g.DrawArc(pen, 10, 18, 4, 4, 0, 180);
                    g.DrawLine(pen, 12, 2, 12, 4);
                }
            });
        }

        /// <summary>
        /// Runs draw with a round-capped pen on the 24x24 grid scaled to bounds; NLButton draws
        /// its home, gear and refresh icons through it too.
        /// </summary>
        public static void Stroke(Graphics g, Rectangle bounds, Color color, System.Action<Pen> draw) {
            // Saving and restoring keeps the transform and smoothing mode from leaking to the
            // caller.
            GraphicsState state = g.Save();
            g.TranslateTransform(bounds.X, bounds.Y);
            // Non-square bounds stretch the icon unevenly.
            g.ScaleTransform(bounds.Width / 24.0f, bounds.Height / 24.0f);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // The pen width is in grid units, so it scales with the icon: 48px bounds give a
            // stroke of about 3.1px.
            using (Pen pen = new Pen(color, 1.55f)) {
                pen.StartCap = pen.EndCap = LineCap.Round;
                pen.LineJoin = LineJoin.Round;
                draw(pen);
            }
            g.Restore(state);
        }
    }
}
