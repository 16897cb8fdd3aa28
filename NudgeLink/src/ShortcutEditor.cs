/*
 * Modal dialog for creating or editing one shortcut: recipient peer, key, modifier keys, message
 * text and an enabled flag. It works on a copy of the given spec, so the caller's object is never
 * changed. Result is set, and DialogResult becomes OK, only after Save succeeds and Validate
 * accepts the values; callers read Result after ShowDialog.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
namespace NudgeLink{
class ShortcutEditor:Frame{
 /// <summary>
 /// original is a private copy, or a fresh spec when creating. Result stays null until a successful
 /// save.
 /// </summary>
 readonly ShortcutSpec original;ComboBox target,key;CheckBox ctrl,alt,shift,enabled;TextBox message;public ShortcutSpec Result;
 public ShortcutEditor(ShortcutSpec value,Peer[] peers){original=value==null?new ShortcutSpec():value.Copy();ClientSize=new Size(470,405);Caption(false);Controls.Add(Theme.Label(value==null?"Νέα συντόμευση":"Επεξεργασία συντόμευσης",22,55,420,30,15F,true));Controls.Add(Theme.Label("Παραλήπτης",22,101,400,24,10F));
  target=new DarkCombo{Location=new Point(22,127),Size=new Size(426,28)};foreach(var peer in peers)target.Items.Add(peer);
  // A saved recipient that is absent from the current peers is added as an "offline" entry, so its
  // id remains selectable and is not silently replaced.
  if(value!=null&&!peers.Any(x=>x.Id==value.PeerId))target.Items.Add(new Peer{Id=value.PeerId,Name=value.PeerName,Machine="offline"});
  // The last item with a matching id becomes selected. With no match the first peer is selected;
  // with no peers nothing is, and Save then reports the missing recipient.
  for(int i=0;i<target.Items.Count;i++)if(((Peer)target.Items[i]).Id==original.PeerId)target.SelectedIndex=i;if(target.SelectedIndex<0&&target.Items.Count>0)target.SelectedIndex=0;
  // The key choices are F1–F11, A–Z and 0–9. A stored key outside these leaves no key selected.
  // Modifier bits are Alt=1, Ctrl=2, Shift=4, so Ctrl+Shift reads and writes as 6.
  Controls.Add(Theme.Label("Πλήκτρο",22,170,400,24,10F));key=new DarkCombo{Location=new Point(22,198),Size=new Size(112,28)};for(int i=(int)Keys.F1;i<=(int)Keys.F11;i++)key.Items.Add((Keys)i);for(int i=(int)Keys.A;i<=(int)Keys.Z;i++)key.Items.Add((Keys)i);for(int i=(int)Keys.D0;i<=(int)Keys.D9;i++)key.Items.Add((Keys)i);key.SelectedItem=(Keys)original.Key;ctrl=Check("Ctrl",153,201,(original.Modifiers&2)!=0);alt=Check("Alt",230,201,(original.Modifiers&1)!=0);shift=Check("Shift",301,201,(original.Modifiers&4)!=0);
  // When the stored text is null, a default sample message is prefilled.
  Controls.Add(Theme.Label("Κείμενο",22,244,400,23,10F));DarkSurface messageBox=new DarkSurface{Location=new Point(22,272),Size=new Size(426,41)};message=Theme.Input(original.Text??"Παραγγελίες στο ασανσέρ",12,9,400,300);messageBox.Controls.Add(message);enabled=Check("Ενεργή",22,347,original.Enabled);enabled.Width=110;
  // Result starts from original.Copy(), so fields not shown on the form are kept. Text is trimmed
  // before Validate. Any thrown message, whether from the checks here or from Validate, is shown
  // and the dialog stays open.
  var save=new NLButton{Text="Αποθήκευση",Primary=true,Location=new Point(308,340),Size=new Size(140,38)};save.Click+=(a,b)=>{try{var peer=target.SelectedItem as Peer;if(peer==null)throw new ArgumentException("Δεν βρέθηκαν PC. Σύνδεσε πρώτα τον παραλήπτη.");if(key.SelectedItem==null)throw new ArgumentException("Διάλεξε πλήκτρο.");Result=original.Copy();Result.PeerId=peer.Id;Result.PeerName=peer.Name;Result.Key=(int)(Keys)key.SelectedItem;Result.Modifiers=(ctrl.Checked?2:0)|(alt.Checked?1:0)|(shift.Checked?4:0);Result.Text=message.Text.Trim();Result.Enabled=enabled.Checked;Result.Validate();DialogResult=DialogResult.OK;Close();}catch(Exception ex){MessageBox.Show(this,ex.Message,"NudgeLink",MessageBoxButtons.OK,MessageBoxIcon.Information);}};
  Controls.AddRange(new Control[]{target,key,ctrl,alt,shift,messageBox,enabled,save});AcceptButton=save;
 }
 CheckBox Check(string label,int x,int y,bool value){return new NLCheckBox{Text=label,Checked=value,Location=new Point(x,y),Size=new Size(75,25),ForeColor=Theme.Text,BackColor=Theme.Background};}
}}
