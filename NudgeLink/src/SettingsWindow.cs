using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
namespace NudgeLink{
class SettingsWindow:Frame{
 readonly bool preview;CheckBox startup;bool restoring;
 /// <summary>
 /// The sound switches change settings in memory only; MainWindow reads them back after the dialog
 /// and saves them. The sign-in switch writes the Run key at once, except in preview, where it
 /// neither reads nor writes the registry and starts off.
 /// </summary>
 public SettingsWindow(AppSettings settings,bool preview,Action localTest,Action demoChat,Action updates){this.preview=preview;ClientSize=new Size(530,settings.Muted?392:360);Caption(false);Controls.Add(Theme.Label("Ρυθμίσεις",22,55,420,32,17F,true));
  Controls.Add(Section("Ήχοι",22,101));var chat=Check("Ήχος για μηνύματα συνομιλίας",22,127,settings.ChatSound);chat.CheckedChanged+=(a,b)=>settings.ChatSound=chat.Checked;var nudge=Check("Ήχος για nudges",22,159,settings.NudgeSound);nudge.CheckedChanged+=(a,b)=>settings.NudgeSound=nudge.Checked;
  Controls.Add(Section("Εκκίνηση",22,203));startup=Check("Άνοιγμα με τη σύνδεση στα Windows",22,229,!preview&&Registered(false));startup.CheckedChanged+=(a,b)=>SetStartup();
  Controls.Add(Section("Δοκιμές",22,273));var test=Button("Δοκιμή nudge","bell",22,299);test.Click+=(a,b)=>Run(localTest);var demo=Button("Demo συνομιλίας","chat",187,299);demo.Click+=(a,b)=>Run(demoChat);var update=Button("Ενημερώσεις",null,352,299);update.Click+=(a,b)=>Run(updates);
  // The speaker button in the main window silences everything whatever the switches say, so the
  // switches alone would look broken while it is on.
  var note=Theme.Label(settings.Muted?"Όλοι οι ήχοι είναι σε σίγαση από το κουμπί του ηχείου.":string.Empty,22,350,486,24,9F);note.ForeColor=Theme.Muted;Controls.AddRange(new Control[]{chat,nudge,startup,test,demo,update,note});
 }
 Label Section(string text,int x,int y){var label=Theme.Label(text,x,y,486,22,9F,true);label.ForeColor=Theme.Muted;return label;}
 CheckBox Check(string label,int x,int y,bool value){return new NLCheckBox{Text=label,Checked=value,Location=new Point(x,y),Size=new Size(486,27),ForeColor=Theme.Text,BackColor=Theme.Background};}
 NLButton Button(string label,string glyph,int x,int y){return new NLButton{Text=label,Glyph=glyph,Location=new Point(x,y),Size=new Size(156,36)};}
 static bool Registered(bool fallback){try{return StartupRegistration.Enabled;}catch(Exception){return fallback;}}
 /// <summary>
 /// On a failure the switch goes back to what the Run key really holds (the previous position when
 /// even that cannot be read), so it never shows a state that did not take. restoring keeps that
 /// correction from calling SetEnabled again.
 /// </summary>
 void SetStartup(){if(restoring||preview)return;var wanted=startup.Checked;try{Cursor=Cursors.WaitCursor;StartupRegistration.SetEnabled(wanted);}catch(Exception ex){restoring=true;startup.Checked=Registered(!wanted);restoring=false;Cursor=Cursors.Default;MessageBox.Show(this,ex.Message,"NudgeLink",MessageBoxButtons.OK,MessageBoxIcon.Warning);}finally{Cursor=Cursors.Default;}}
 /// <summary>
 /// The dialog closes first and the action is posted to the UI thread, so it runs after ShowDialog
 /// has returned: OpenSettings re-reads the sound switches before a test popup plays, and a chat or
 /// update window does not open behind a modal dialog.
 /// </summary>
 void Run(Action action){var context=SynchronizationContext.Current;Close();if(action==null)return;if(context!=null)context.Post(_=>action(),null);else action();}
}}
