/*
 * Builds the borderless, rounded, dark window that the app's other windows derive from. The
 * constructor sets the shared look. Subclasses set ClientSize first and then call Caption, because
 * Caption places its buttons from the current Width. Pressing the left button on the title label
 * or anywhere above CaptionHeight hands the press to Windows as a caption drag. OnSizeChanged and
 * OnPaint keep the rounded region and border in step with the size. DrawToBitmap adds child
 * painting under Mono.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;
namespace NudgeLink{
class Frame:Form{
 /// <summary>
 /// Native calls for dragging: releasing capture and sending 0xA1 with wParam 2 (WM_NCLBUTTONDOWN
 /// on HTCAPTION) lets the window manager move the borderless form as if its caption were pressed.
 /// </summary>
 [DllImport("user32.dll")]static extern bool ReleaseCapture();[DllImport("user32.dll")]static extern System.IntPtr SendMessage(System.IntPtr h,int msg,System.IntPtr w,System.IntPtr l);
 /// <summary>
 /// Height of the title band, in pixels: mouse-downs above it start a drag, and OnPaint draws the
 /// separator line at this y.
 /// </summary>
 protected int CaptionHeight=37;
 public Frame(){FormBorderStyle=FormBorderStyle.None;BackColor=Theme.Background;ForeColor=Theme.Text;Font=Theme.Font(10F);DoubleBuffered=true;StartPosition=FormStartPosition.CenterScreen;AutoScaleMode=AutoScaleMode.Dpi;Icon=Theme.Icon();Text="NudgeLink";}
 /// <summary>
 /// The title label gets the Drag handler too, because clicks on a label reach the label and not
 /// the form. The close button sits at Width-43 and the minimize button at Width-84; neither is
 /// anchored, so later width changes leave them where they were placed.
 /// </summary>
 protected void Caption(bool minimize){var title=Theme.Label("NudgeLink",43,9,Width-140,24,11F);title.MouseDown+=Drag;Controls.Add(title);if(minimize){var min=new NLButton{Text="—",Quiet=true,Location=new Point(Width-84,2),Size=new Size(40,32),AccessibleName="Ελαχιστοποίηση"};min.Click+=(a,b)=>WindowState=FormWindowState.Minimized;Controls.Add(min);}var close=new NLButton{Text="×",Quiet=true,Location=new Point(Width-43,2),Size=new Size(40,32),Font=Theme.Font(17F),AccessibleName="Κλείσιμο"};close.Click+=(a,b)=>Close();Controls.Add(close);}
 /// <summary>
 /// Adds a 22 px strip docked at the bottom with two muted credit labels. The right label is at
 /// least 160 px wide and is anchored right, so it follows the right edge.
 /// </summary>
 protected void CreditFooter(){var footer=new Panel{Dock=DockStyle.Bottom,Size=new Size(ClientSize.Width,22),BackColor=Theme.Footer};var left=Theme.Label("studio north.",20,4,160,15,8F);left.ForeColor=Theme.Muted;var right=Theme.Label("Placeholder Works ~/ team",190,4,System.Math.Max(160,ClientSize.Width-210),15,8F);right.ForeColor=Theme.Muted;right.TextAlign=ContentAlignment.TopRight;right.Anchor=AnchorStyles.Right|AnchorStyles.Top;footer.Controls.AddRange(new Control[]{left,right});Controls.Add(footer);footer.BringToFront();}
 /// <summary>
 /// Only the left button starts a drag; other buttons pass through with no effect.
 /// </summary>
 void Drag(object s,MouseEventArgs e){if(e.Button==MouseButtons.Left){ReleaseCapture();SendMessage(Handle,0xA1,(System.IntPtr)2,System.IntPtr.Zero);}}protected override void OnMouseDown(MouseEventArgs e){base.OnMouseDown(e);if(e.Y<CaptionHeight)Drag(this,e);}
 /// <summary>
 /// Clips the window to a rounded rectangle of radius 10 and skips sizes under 22 px. The previous
 /// region is disposed only after the new one is assigned, so the form never holds a disposed
 /// region.
 /// </summary>
 protected override void OnSizeChanged(System.EventArgs e){base.OnSizeChanged(e);if(Width<22||Height<22)return;using var path=Theme.Round(new Rectangle(0,0,Width,Height),10);var region=Region;Region=new Region(path);if(region!=null)region.Dispose();}
 /// <summary>
 /// The border path is one pixel smaller than ClientSize so the right and bottom strokes fall
 /// inside the client area. The separator is drawn at CaptionHeight and the logo glyph at (12,7).
 /// </summary>
 protected override void OnPaint(PaintEventArgs e){base.OnPaint(e);using var pen=new Pen(Theme.Border);e.Graphics.SmoothingMode=SmoothingMode.AntiAlias;using(var path=Theme.Round(new Rectangle(0,0,ClientSize.Width-1,ClientSize.Height-1),10))e.Graphics.DrawPath(pen,path);e.Graphics.DrawLine(pen,0,CaptionHeight,Width,CaptionHeight);Theme.Link(e.Graphics,new Rectangle(12,7,24,24),Theme.Teal);}
 /// <summary>
 /// Mono's DrawToBitmap paints the control alone, so there each child is drawn in turn at its
 /// offset, last first as the z-order puts it; on Windows base already includes the children.
 /// </summary>
 public new void DrawToBitmap(Bitmap bitmap,Rectangle target){base.DrawToBitmap(bitmap,target);if(System.Type.GetType("Mono.Runtime")!=null)DrawChildren(this,bitmap,target.Location);}
 /// <summary>
 /// Walks the children from the last index to the first, skipping hidden or zero-size ones. Each
 /// child goes to its own bitmap first and is then copied unscaled at its accumulated offset. The
 /// walk recurses with that offset: a child at (10,20) inside a panel at (5,5), with target (0,0),
 /// lands at (15,25).
 /// </summary>
 static void DrawChildren(Control parent,Bitmap target,Point at){for(int i=parent.Controls.Count-1;i>=0;i--){var c=parent.Controls[i];if(!c.Visible||c.Width<1||c.Height<1)continue;var p=new Point(at.X+c.Left,at.Y+c.Top);using(var b=new Bitmap(c.Width,c.Height)){c.DrawToBitmap(b,new Rectangle(Point.Empty,b.Size));using(var g=Graphics.FromImage(target))g.DrawImageUnscaled(b,p);}DrawChildren(c,target,p);}}
 /// <summary>
 /// Icon is cleared before the old one is disposed, so the form never keeps a reference to a
 /// disposed icon.
 /// </summary>
 protected override void Dispose(bool disposing){if(disposing&&Icon!=null){var old=Icon;Icon=null;old.Dispose();}base.Dispose(disposing);}
}}
