/*
 * Shows one incoming nudge in a topmost window without a taskbar entry, sizing the body to fit the
 * wrapped message text. URLs in the text become clickable links. The confirm button awaits the
 * acknowledge callback and closes the popup only when that callback succeeds. On failure it
 * re-enables the button as a retry and shows an error. While the callback runs, user attempts to
 * close the window are refused. Preview mode only mutes the arrival sound.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
namespace NudgeLink{
class NudgePopup:Frame{
 /// <summary>
 /// working is true only while acknowledge is in flight; it blocks repeat confirms and user
 /// closing.
 /// </summary>
 readonly IncomingNudge incoming; readonly Func<IncomingNudge,Task> acknowledge; readonly bool preview; NLButton confirm; Label error; bool working;
 /// <summary>
 /// Body height is the text height wrapped at 342 px plus 8, clamped to 70..350. A 40 px text gives
 /// 48, raised to 70, so the client height is 105+70+68=243. The measuring font is disposed when
 /// the constructor ends.
 /// </summary>
 public NudgePopup(IncomingNudge incoming,Func<IncomingNudge,Task> acknowledge,bool preview=false){this.incoming=incoming;this.acknowledge=acknowledge;this.preview=preview;int bodyHeight;using var font=Theme.Font(13F);bodyHeight=Math.Min(350,Math.Max(70,TextRenderer.MeasureText(incoming.Text,font,new Size(342,0),TextFormatFlags.WordBreak).Height+8));ClientSize=new Size(390,105+bodyHeight+68);Caption(false);TopMost=true;ShowInTaskbar=false;
  var sender=Theme.Label(incoming.Sender.Name,65,60,300,32,15F,true);
  // Links.Clear drops the LinkLabel default link that spans the whole text, so only the ranges
  // MessageLinks finds are clickable. Only left clicks open a link.
  var body=new MessageBody{Text=incoming.Text,Location=new Point(24,105),Size=new Size(342,bodyHeight),Font=Theme.Font(13F),ForeColor=Theme.Text,BackColor=Theme.Background,UseMnemonic=false,UseCompatibleTextRendering=false,LinkColor=Theme.Teal,ActiveLinkColor=Theme.Teal,VisitedLinkColor=Theme.Teal,LinkBehavior=LinkBehavior.HoverUnderline};body.Links.Clear();foreach(var link in MessageLinks.Find(incoming.Text)){body.Links.Add(link.Start,link.Length,link.Url);}body.LinkClicked+=(s,e)=>{if(e.Button==MouseButtons.Left)MessageLinks.Open((string)e.Link.LinkData);};
  // Height already reflects the ClientSize set above, so the error label and button sit relative
  // to the final bottom edge.
  error=Theme.Label(String.Empty,24,Height-60,205,46,8F);error.ForeColor=Theme.Error;confirm=new NLButton{Text="Το είδα",Primary=true,Location=new Point(248,Height-54),Size=new Size(118,35)};
  // Only closes with UserClosing are cancelled while working; closes for other reasons still go
  // through.
  confirm.Click+=async(s,e)=>await Confirm();Controls.AddRange(new Control[]{sender,body,error,confirm});AcceptButton=confirm;Shown+=(s,e)=>{if(!preview)NotificationAudio.Play(false);};FormClosing+=(s,e)=>{if(working&&e.CloseReason==CloseReason.UserClosing)e.Cancel=true;};
 }
 protected override void OnPaint(PaintEventArgs e){base.OnPaint(e);Theme.Bell(e.Graphics,new Rectangle(25,60,25,31),Theme.Teal);}
 /// <summary>
 /// With a null acknowledge the popup simply closes. The exception is caught and not rethrown, so a
 /// failed send leaves the popup open with the retry text.
 /// </summary>
 async Task Confirm(){if(working)return;if(acknowledge==null){Close();return;}working=true;confirm.Enabled=false;confirm.Text="Αποστολή…";error.Text=String.Empty;try{await acknowledge(incoming);working=false;Close();}catch(Exception){working=false;confirm.Enabled=true;confirm.Text="Ξανά";error.Text="Δεν στάλθηκε η επιβεβαίωση. Δοκίμασε ξανά.";}}
}}
