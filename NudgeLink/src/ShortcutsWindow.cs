/*
 * Manages the list of shortcuts on deep copies, so the caller's list is untouched until Save. Add,
 * edit and double-click open ShortcutEditor and write its Result back into the copy. Remove acts
 * on the copy at once. Save hands the whole copy to the save callback: null means success and
 * closes with OK, and any other string is shown as the error.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
namespace NudgeLink{
class ShortcutsWindow:Frame{
 readonly List<ShortcutSpec> items;readonly Peer[] peers;readonly Func<List<ShortcutSpec>,string> save;ListBox list;Label error;
 public ShortcutsWindow(List<ShortcutSpec> shortcuts,Peer[] peers,Func<List<ShortcutSpec>,string> save){items=shortcuts.Select(s=>s.Copy()).ToList();this.peers=peers;this.save=save;ClientSize=new Size(560,420);Caption(false);Controls.Add(Theme.Label("Συντομεύσεις",22,55,420,32,17F,true));
  var listSurface=new DarkSurface{Location=new Point(22,104),Size=new Size(516,190)};list=new ListBox{Location=new Point(12,12),Size=new Size(492,166),BackColor=Theme.Panel,ForeColor=Theme.Text,BorderStyle=BorderStyle.None,Font=Theme.Font(10F),IntegralHeight=false};
  // The 32-entry limit is checked only when adding; editing and removing are not limited.
  var add=Button("+ Νέα",22,311,100);add.Click+=(a,b)=>{if(items.Count>=32){error.Text="Έως 32 συντομεύσεις.";return;}Edit(-1);};
  var edit=Button("Επεξεργασία",131,311,139);edit.Click+=(a,b)=>{if(list.SelectedIndex>=0)Edit(list.SelectedIndex);};
  // Removal only changes the local copy; nothing is stored until Save.
  var remove=Button("Αφαίρεση",279,311,118);remove.Click+=(a,b)=>{if(list.SelectedIndex>=0){items.RemoveAt(list.SelectedIndex);RefreshList();}};
  // The save callback returns null on success or an error message to display.
  var apply=Button("Αποθήκευση",407,311,131);apply.Primary=true;apply.Click+=(a,b)=>{var value=save(items);if(value==null){DialogResult=DialogResult.OK;Close();}else error.Text=value;};
  // The same label shows the starting hint, the limit message, save errors and the reminder to
  // press Save.
  error=Theme.Label("Λειτουργούν όσο το NudgeLink είναι ενεργό.",22,362,516,44,9F);error.ForeColor=Theme.Muted;listSurface.Controls.Add(list);Controls.AddRange(new Control[]{listSurface,add,edit,remove,apply,error});list.DoubleClick+=(a,b)=>{if(list.SelectedIndex>=0)Edit(list.SelectedIndex);};RefreshList();
 }
 NLButton Button(string label,int x,int y,int w){return new NLButton{Text=label,Location=new Point(x,y),Size=new Size(w,36)};}
 /// <summary>
 /// Rebuilds the ListBox from items, which shows each spec through its ToString text.
 /// </summary>
 void RefreshList(){list.Items.Clear();foreach(var item in items)list.Items.Add(item);}
 /// <summary>
 /// Index -1 means a new shortcut. The editor is disposed after closing, and a cancelled dialog
 /// changes nothing.
 /// </summary>
 void Edit(int index){using var editor=new ShortcutEditor(index<0?null:items[index],peers);if(editor.ShowDialog(this)==DialogResult.OK){if(index<0)items.Add(editor.Result);else items[index]=editor.Result;RefreshList();error.Text="Πάτα Αποθήκευση για εφαρμογή.";}}
}}
