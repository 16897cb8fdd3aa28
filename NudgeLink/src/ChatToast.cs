using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
namespace NudgeLink{
class ChatToast:Frame{
 readonly Action open;readonly Timer timer=new Timer{Interval=7000};bool opened;
 /// <summary>
 /// A 340×116 always-on-top notice of a chat message: sender in bold, then the text on at most two
 /// lines. A click anywhere below the caption opens the chat; the × only closes. It closes itself
 /// after 7 s. StartPosition is Manual, because MainWindow places it before Show.
 /// </summary>
 public ChatToast(string sender,string text,Action open){this.open=open;ClientSize=new Size(340,116);Caption(false);TopMost=true;ShowInTaskbar=false;StartPosition=FormStartPosition.Manual;Cursor=Cursors.Hand;
  var name=Theme.Label(sender,24,46,292,26,11F,true);name.AutoEllipsis=true;
  var body=Theme.Label(Preview(text),24,74,292,36,9.5F);body.AutoEllipsis=true;
  foreach(var c in new Control[]{name,body}){c.Cursor=Cursors.Hand;c.Click+=(s,e)=>Open();}Controls.AddRange(new Control[]{name,body});
  timer.Tick+=(s,e)=>Close();Shown+=(s,e)=>timer.Start();FormClosed+=(s,e)=>timer.Dispose();
 }
 /// <summary>
 /// Line breaks become spaces and the text stops at 160 characters, enough for two lines at
 /// 292 px; the label's ellipsis covers the rest.
 /// </summary>
 static string Preview(string text){var flat=(text??String.Empty).Replace("\r\n"," ").Replace('\n',' ').Replace('\r',' ').Trim();return flat.Length>160?flat.Substring(0,char.IsHighSurrogate(flat[159])?159:160)+"…":flat;}
 // A toast must not take the keyboard from whatever the user is typing in.
 protected override bool ShowWithoutActivation{get{return true;}}
 protected override void OnClick(EventArgs e){base.OnClick(e);Open();}
 void Open(){if(opened)return;opened=true;timer.Stop();open();Close();}
}
class UnreadBadge:Form{
 public event Action OpenRequested,HomeRequested;readonly Label count;
 /// <summary>
 /// A 210×44 always-on-top pill that stays while unread messages exist: the home button raises
 /// HomeRequested, a click anywhere else OpenRequested. MainWindow places and hides it.
 /// </summary>
 public UnreadBadge(){FormBorderStyle=FormBorderStyle.None;ShowInTaskbar=false;ShowIcon=false;TopMost=true;StartPosition=FormStartPosition.Manual;BackColor=Theme.Background;ForeColor=Theme.Text;Font=Theme.Font(10F);DoubleBuffered=true;AutoScaleMode=AutoScaleMode.Dpi;Text="NudgeLink";ClientSize=new Size(210,44);Cursor=Cursors.Hand;
  var home=new NLButton{HomeIcon=true,Quiet=true,Location=new Point(6,6),Size=new Size(32,32),AccessibleName="Άνοιγμα κύριας εφαρμογής",Cursor=Cursors.Default};home.Click+=(s,e)=>{var a=HomeRequested;if(a!=null)a();};
  // The label stays 2 px inside the edges and clear of the right corner, so the outline shows.
  count=Theme.Label(String.Empty,76,2,124,40,10F,true);count.TextAlign=ContentAlignment.MiddleLeft;count.BackColor=Theme.Background;count.Cursor=Cursors.Hand;count.Click+=(s,e)=>Open();
  Controls.AddRange(new Control[]{home,count});
 }
 /// <summary>
 /// 1 gives "1 νέο μήνυμα", 5 "5 νέα μηνύματα", anything over 99 "99+ νέα μηνύματα".
 /// </summary>
 public void SetCount(int value){count.Text=(value>99?"99+":value.ToString())+(value==1?" νέο μήνυμα":" νέα μηνύματα");AccessibleName="NudgeLink · "+count.Text;}
 protected override bool ShowWithoutActivation{get{return true;}}
 protected override void OnClick(EventArgs e){base.OnClick(e);Open();}
 void Open(){var a=OpenRequested;if(a!=null)a();}
 /// <summary>
 /// The same rounded region as Frame, rebuilt on resize with the old one disposed.
 /// </summary>
 protected override void OnSizeChanged(EventArgs e){base.OnSizeChanged(e);if(Width<22||Height<22)return;using var path=Theme.Round(new Rectangle(0,0,Width,Height),10);var region=Region;Region=new Region(path);if(region!=null)region.Dispose();}
 /// <summary>
 /// An accent outline, a divider 44 px in after the home button, and the chat mark at 48–72.
 /// </summary>
 protected override void OnPaint(PaintEventArgs e){base.OnPaint(e);e.Graphics.SmoothingMode=SmoothingMode.AntiAlias;using(var pen=new Pen(Theme.Teal))using(var path=Theme.Round(new Rectangle(0,0,ClientSize.Width-1,ClientSize.Height-1),10))e.Graphics.DrawPath(pen,path);using(var line=new Pen(Theme.Border))e.Graphics.DrawLine(line,44,10,44,ClientSize.Height-10);IconArt.Draw(e.Graphics,new Rectangle(48,10,24,24),"chat",Theme.Teal);}
}}
