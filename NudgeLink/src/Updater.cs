/*
 * Fetches a signed manifest over HTTPS, downloads the candidate into a new GUID-named folder under
 * UpdatePaths.Root, and hands that folder to an embedded helper process. Check and Download both
 * stream through Open and CopyBounded with size limits, and Download leaves candidate.exe and
 * manifest.json only after verification. Launch re-verifies them, writes job.json with a random
 * nonce and the parent process identity, then starts the helper; Ready later confirms that nonce
 * with a ready file. UpdateWindow runs Check and then Apply, sharing one CancellationTokenSource
 * that closing or disposing the window cancels.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Cache;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace NudgeLink {
 internal static class UpdateClient{
 /// <summary>
 /// Runs only while no address is set: update-source.txt beside the executable, at most 4096 bytes,
 /// is trimmed, validated and saved; any failure is logged and swallowed so startup continues.
 /// </summary>
 public static void ImportSource(AppSettings settings){
  if(!String.IsNullOrEmpty(settings.UpdateManifestUrl)) return;
  try{
   string path=Path.Combine(Path.GetDirectoryName(Application.ExecutablePath),"update-source.txt");
   if(!File.Exists(path)||new FileInfo(path).Length>4096) return;
   string url=File.ReadAllText(path).Trim();
   UpdateContract.Https(url);
   settings.UpdateManifestUrl=url;
   settings.Save(AppSettings.DefaultPath);
  }catch(Exception ex){UpdatePaths.Log("Update source not imported: "+ex.Message);}
 }

 static HttpWebResponse Open(string url,CancellationToken cancel){
  UpdateContract.Https(url);
  ServicePointManager.SecurityProtocol|=SecurityProtocolType.Tls12;
  // Redirects are not followed, so a 3xx reply reaches the status check and fails like any other
  // non-200 answer.
  var request=(HttpWebRequest)WebRequest.Create(url);request.AllowAutoRedirect=false;request.Timeout=15000;request.ReadWriteTimeout=15000;
  request.UserAgent="NudgeLink-Updater/0.8";request.CachePolicy=new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
  using(var registration=cancel.Register(request.Abort)){cancel.ThrowIfCancellationRequested();var response=(HttpWebResponse)request.GetResponse();if(response.StatusCode!=HttpStatusCode.OK){response.Dispose();throw new IOException("Ο διακομιστής ενημερώσεων δεν απάντησε σωστά.");}return response;}
 }
 /// <summary>
 /// Copies in 16 KiB chunks, checking cancellation and a 120-second overall limit after each read,
 /// and throws before writing a chunk that would pass maximum: with maximum 65536, four full chunks
 /// reach exactly 65536 and succeed, while any further byte throws.
 /// </summary>
 internal static void CopyBounded(Stream source,Stream target,long maximum,CancellationToken cancel,Action<long> progress){
  long total=0;var clock=Stopwatch.StartNew();byte[] buffer=new byte[16384];int read;
  while((read=source.Read(buffer,0,buffer.Length))>0){cancel.ThrowIfCancellationRequested();if(clock.ElapsedMilliseconds>120000)throw new IOException("Η λήψη καθυστέρησε υπερβολικά.");total+=read;if(total>maximum)throw new InvalidDataException("Το αρχείο ενημέρωσης ξεπέρασε το επιτρεπόμενο μέγεθος.");target.Write(buffer,0,read);if(progress!=null)progress(total);}
  cancel.ThrowIfCancellationRequested();
 }
 public static void Launch(string directory){
  UpdatePaths.ValidateJobDirectory(directory);
  var m=UpdateContract.Parse(UpdatePaths.ReadSmall(Path.Combine(directory,"manifest.json")));
  UpdateContract.VerifyFile(m,Path.Combine(directory,"candidate.exe"));
  // Only a strictly newer version than the running assembly is accepted.
  if(new Version(m.version)<=UpdateContract.Current)throw new InvalidDataException("Η έκδοση δεν είναι νεότερη.");
  using(var current=Process.GetCurrentProcess()){
   // The job records the executable to replace, a fresh nonce, and this process's id together with
   // its start time in UTC ticks, since an id alone can later belong to another process.
   var job=new UpdateJob{Target=Application.ExecutablePath,Nonce=Guid.NewGuid().ToString("N"),ParentId=current.Id,ParentStartTicks=current.StartTime.ToUniversalTime().Ticks};
   File.WriteAllText(Path.Combine(directory,"job.json"),new JavaScriptSerializer().Serialize(job),new UTF8Encoding(false));
  }
  string updater=Path.Combine(directory,"NudgeLink.Updater.exe");
  // The helper is written into the job folder from an embedded resource, overwriting any file of
  // that name.
  using(var resource=Assembly.GetExecutingAssembly().GetManifestResourceStream("NudgeLink.Updater.exe")){if(resource==null)throw new IOException("Λείπει ο updater.");using(var output=File.Create(updater))resource.CopyTo(output);}
  var start=new ProcessStartInfo(updater,"\""+directory+"\""){UseShellExecute=false,WorkingDirectory=directory};using(var helper=Process.Start(start))if(helper==null)throw new IOException("Δεν ξεκίνησε ο updater.");
 }
 /// <summary>
 /// Accepts the confirmation only when the nonce matches job.json and the job's target resolves to
 /// this executable's path, compared case-insensitively; then writes the nonce into a file named
 /// ready.
 /// </summary>
 public static void Ready(string directory,string nonce){directory=UpdatePaths.ValidateJobDirectory(directory);var job=new JavaScriptSerializer().Deserialize<UpdateJob>(UpdatePaths.ReadSmall(Path.Combine(directory,"job.json")));if(job.Nonce!=nonce||!String.Equals(Path.GetFullPath(job.Target),Path.GetFullPath(Application.ExecutablePath),StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Μη έγκυρη επιβεβαίωση ενημέρωσης.");File.WriteAllText(Path.Combine(directory,"ready"),nonce,Encoding.UTF8);}
 public static Task<UpdateManifest> Check(string url,CancellationToken cancel){
  return Task.Run<UpdateManifest>(()=>{
   UpdateContract.Https(url);
   using(var response=Open(url,cancel))
   using(var stream=response.GetResponseStream())
   using(var target=new MemoryStream()){
    // The response is capped at 65536 bytes, the same limit Parse applies.
    CopyBounded(stream,target,65536,cancel,null);
    return UpdateContract.Parse(Encoding.UTF8.GetString(target.ToArray()));
   }
  },cancel);
 }
 /// <summary>
 /// The signature is checked before any folder is created, so an unsigned manifest never starts a
 /// download.
 /// </summary>
 public static async Task<string> Download(UpdateManifest manifest,IProgress<int> progress,CancellationToken cancel){
  UpdateContract.Verify(manifest);
  string directory=Path.Combine(UpdatePaths.Root,Guid.NewGuid().ToString("N"));Directory.CreateDirectory(directory);
  try{
   return await Task.Run<string>(()=>{
    string path=Path.Combine(directory,"candidate.exe");
    using(var response=Open(manifest.url,cancel)){
     // ContentLength is -1 when the server states no length, so this check applies only when one
     // is given; CopyBounded still enforces the signed size.
     if(response.ContentLength>=0&&response.ContentLength!=manifest.size)throw new InvalidDataException("Λανθασμένο μέγεθος λήψης.");
     using(var stream=response.GetResponseStream())
     using(var file=new FileStream(path,FileMode.CreateNew,FileAccess.Write,FileShare.None)){
      // Percent uses long arithmetic: 8,388,608 received of 33,554,432 reports 25.
      CopyBounded(stream,file,manifest.size,cancel,received=>{if(progress!=null)progress.Report((int)(received*100/manifest.size));});
      file.Flush(true);
     }
    }
    UpdateContract.VerifyFile(manifest,path);
    // manifest.json, signature included, is written only after the candidate passes, so Launch can
    // verify both again from the folder alone.
    File.WriteAllText(Path.Combine(directory,"manifest.json"),new JavaScriptSerializer().Serialize(manifest),new UTF8Encoding(false));
    return directory;
   },cancel);
  }catch{try{Directory.Delete(directory,true);}catch{}throw;}
 }
}

/// <summary>
/// save stores the address and returns false to stop a check; canInstall gates the Update button;
/// install receives the downloaded job folder.
/// </summary>
internal class UpdateWindow:Frame{
 readonly Func<string,bool> save;readonly Func<bool> canInstall;readonly Action<string> install;readonly TextBox address;readonly NLButton check;readonly NLButton apply;readonly Label state;
 /// <summary>
 /// available holds the last verified newer manifest and is cleared by any edit to the address.
 /// </summary>
 UpdateManifest available;bool working;readonly CancellationTokenSource cancel=new CancellationTokenSource();
 public UpdateWindow(AppSettings settings,Func<string,bool> save,Func<bool> canInstall,Action<string> install,UpdateManifest known=null){
  this.save=save;this.canInstall=canInstall;this.install=install;available=known;ClientSize=new Size(500,350);Caption(false);
  Controls.Add(Theme.Label("Ενημερώσεις",20,53,460,30,15,true));
  Controls.Add(Theme.Label("Εγκατεστημένη έκδοση: "+UpdateContract.Current.ToString(3),20,94,460,24,10,false));
  Controls.Add(Theme.Label("Διεύθυνση ενημερώσεων (HTTPS)",20,134,460,22,9,false));
  address=Theme.Input(settings.UpdateManifestUrl??String.Empty,20,163,460,2048);address.AccessibleName="Διεύθυνση ενημερώσεων";Controls.Add(address);
  var explain=Theme.Label("Αυτόματος έλεγχος στην εκκίνηση. Η εγκατάσταση γίνεται με κλικ.",20,202,460,34,9,false);explain.ForeColor=Theme.Muted;Controls.Add(explain);
  state=Theme.Label(available==null?(String.IsNullOrEmpty(address.Text)?"Δεν έχει οριστεί ακόμη διακομιστής ενημερώσεων.":"Έτοιμο για έλεγχο."):"Διαθέσιμη έκδοση "+available.version,20,240,460,45,10,false);state.ForeColor=Theme.Muted;Controls.Add(state);
  check=new NLButton{Text="Έλεγχος",Location=new Point(20,302),Size=new Size(140,34)};apply=new NLButton{Text="Ενημέρωση",Primary=true,Location=new Point(326,302),Size=new Size(154,34),Enabled=available!=null};
  check.Click+=async(a,b)=>await Check();apply.Click+=async(a,b)=>await Apply();address.TextChanged+=delegate{available=null;apply.Enabled=false;};
  Controls.AddRange(new Control[]{check,apply});FormClosing+=delegate{cancel.Cancel();};
 }
 protected override void Dispose(bool disposing){if(disposing)cancel.Cancel();base.Dispose(disposing);}
 /// <summary>
 /// Progress&lt;int&gt; created on the UI thread reports back there; the IsDisposed check drops
 /// reports arriving after the window closed.
 /// </summary>
 void ShowProgress(int percent){if(!IsDisposed)state.Text="Λήψη ενημέρωσης · "+percent+"%";}
 async Task Check(){
  string value=address.Text.Trim();
  // An empty address, or save returning false, ends the check without a message.
  if(String.IsNullOrEmpty(value)||!save(value)) return;
  UpdateManifest result;
  try{result=await UpdateClient.Check(value,cancel.Token);}catch(Exception ex){state.Text=ex.Message;return;}
  // The window may have closed, or the address changed, during the await.
  if(IsDisposed||address.Text.Trim()!=value||result.version==UpdateContract.Current.ToString(3))return;
  // Versions that are not newer are ignored without changing the status text.
  if(new Version(result.version)<=UpdateContract.Current)return;
  available=result;state.Text="Διαθέσιμη έκδοση "+available.version;apply.Enabled=canInstall();
 }
 async Task Apply(){
  // The working flag and disabled controls keep a second click from starting another download or
  // the address from changing mid-download.
  if(working)return;working=true;apply.Enabled=false;check.Enabled=false;address.Enabled=false;
  // install gets the job directory: it checks that nothing is pending, and only then Launch
  // verifies the candidate again and starts the helper, once.
  try{string directory=await UpdateClient.Download(available,new Progress<int>(ShowProgress),cancel.Token);install(directory);}
  catch(Exception ex){state.Text=ex.Message;}
  finally{working=false;check.Enabled=true;address.Enabled=true;apply.Enabled=available!=null&&canInstall();}
 }
}
}
