using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
namespace NudgeLink{
class NudgeHistoryWindow:Frame{
 readonly Func<ChatMessage[]> source;ListBox list;Label detail;ChatMessage[] shown=new ChatMessage[0];
 /// <summary>
 /// The window only reads: source is asked again on every RefreshHistory, which MainWindow calls
 /// when a nudge arrives or a delivery changes, so an open window follows the store.
 /// </summary>
 public NudgeHistoryWindow(Func<ChatMessage[]> source){this.source=source;ClientSize=new Size(560,500);Caption(true);Controls.Add(Theme.Label("Ιστορικό nudges",22,55,420,32,17F,true));
  var listSurface=new DarkSurface{Location=new Point(22,100),Size=new Size(516,260)};list=new ListBox{Location=new Point(12,12),Size=new Size(492,236),BackColor=Theme.Panel,ForeColor=Theme.Text,BorderStyle=BorderStyle.None,Font=Theme.Font(10F),IntegralHeight=false,DrawMode=DrawMode.OwnerDrawFixed,ItemHeight=26};list.DrawItem+=DrawLine;list.SelectedIndexChanged+=(a,b)=>ShowDetail();listSurface.Controls.Add(list);
  // A list line is cut at the window's edge, so the selected nudge is shown whole here (300
  // characters at most, about five lines at this width).
  detail=Theme.Label(string.Empty,22,374,516,110,9.5F);detail.AutoEllipsis=true;Controls.AddRange(new Control[]{listSurface,detail});
 }
 /// <summary>
 /// Newest first by Time. The selected nudge stays selected across a refresh, matched by Id and
 /// PeerId, since new nudges move it down the list.
 /// </summary>
 public void RefreshHistory(){var keep=list.SelectedIndex>=0&&list.SelectedIndex<shown.Length?shown[list.SelectedIndex]:null;shown=(source()??new ChatMessage[0]).Where(m=>m!=null).OrderByDescending(m=>m.Time).ToArray();list.BeginUpdate();list.Items.Clear();foreach(var m in shown)list.Items.Add(Line(m));if(keep!=null)list.SelectedIndex=Array.FindIndex(shown,m=>m.Id==keep.Id&&m.PeerId==keep.PeerId);list.EndUpdate();ShowDetail();}
 /// <summary>
 /// "→ Αποθήκη · 14/03 09:05 · Το είδε ✓✓ · Παραγγελίες στο ασανσέρ" for a sent nudge, "← …" without a state for a
 /// received one. The text comes last because it is the part that may not fit.
 /// </summary>
 static string Line(ChatMessage m){return(m.Outgoing?"→ ":"← ")+Peer(m)+" · "+When(m.Time)+(m.Outgoing?" · "+DeliveryLabels.Text(m.State):"")+" · "+Flat(m.Text);}
 /// <summary>
 /// Drawn by hand for 26 px rows, a selection in Border instead of the system blue, and an ellipsis
 /// where a long line is cut.
 /// </summary>
 void DrawLine(object sender,DrawItemEventArgs e){if(e.Index<0||e.Index>=list.Items.Count)return;using(var back=new SolidBrush((e.State&DrawItemState.Selected)!=0?Theme.Border:Theme.Panel))e.Graphics.FillRectangle(back,e.Bounds);TextRenderer.DrawText(e.Graphics,(string)list.Items[e.Index],list.Font,new Rectangle(e.Bounds.X+6,e.Bounds.Y,e.Bounds.Width-12,e.Bounds.Height),Theme.Text,TextFormatFlags.VerticalCenter|TextFormatFlags.SingleLine|TextFormatFlags.EndEllipsis|TextFormatFlags.NoPrefix);}
 void ShowDetail(){if(shown.Length==0){detail.ForeColor=Theme.Muted;detail.Text="Δεν υπάρχουν nudges ακόμη.";return;}int i=list.SelectedIndex;if(i<0||i>=shown.Length){detail.ForeColor=Theme.Muted;detail.Text="Διάλεξε ένα nudge για όλο το κείμενο.";return;}var m=shown[i];detail.ForeColor=Theme.Text;
  // Updated is the time of the last state change; a record that never got one keeps DateTime.MinValue.
  detail.Text=(m.Outgoing?"Προς ":"Από ")+Peer(m)+" · "+When(m.Time)+(m.Outgoing?Environment.NewLine+"Κατάσταση: "+DeliveryLabels.Text(m.State)+(m.Updated>DateTime.MinValue?" · "+When(m.Updated):""):"")+Environment.NewLine+Environment.NewLine+(m.Text??"");}
 static string Peer(ChatMessage m){return string.IsNullOrWhiteSpace(m.PeerName)?"Άγνωστο PC":m.PeerName;}
 static string Flat(string text){return string.Join(" ",(text??"").Split(new[]{'\r','\n'},StringSplitOptions.RemoveEmptyEntries).Select(x=>x.Trim()));}
 /// <summary>
 /// Stored times are UTC, and ToLocalTime treats an Unspecified kind as UTC too, so 07:05 UTC reads
 /// 09:05 in Athens in winter. The year is added only for another year: "14/03 09:05" or "14/03/2024 09:05".
 /// </summary>
 static string When(DateTime t){var local=t.ToLocalTime();return local.ToString(local.Year==DateTime.Now.Year?"dd/MM HH:mm":"dd/MM/yyyy HH:mm");}
}}
