using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;
namespace NudgeLink {
 static partial class Tests {
  /// <summary>
  /// A fresh folder under the temp path; each group deletes its own.
  /// </summary>
  static string Temp(){ string d=Path.Combine(Path.GetTempPath(),"NudgeLink-tests-"+Guid.NewGuid().ToString("N")); Directory.CreateDirectory(d); return d; }
  static void ChatAndFiles(){
   string t=Temp(),root=Path.Combine(t,"attachments"),received=Path.Combine(root,"received"),file=Path.Combine(t,"Σχέδιο.bin");
   // 20000 bytes span three 8192-byte chunks, so chunk order and the last short chunk count.
   byte[] bytes=new byte[20000]; new Random(7).NextBytes(bytes); File.WriteAllBytes(file,bytes);
   try{ using(var a=new Node("Γραφείο",Guid.NewGuid().ToString(),0,0,false,Path.Combine(t,"a"))) using(var b=new Node("Αποθήκη",Guid.NewGuid().ToString(),0,0,false,root)){
    var got=new List<IncomingNudge>(); b.ChatIncoming+=n=>{ lock(got) got.Add(n); };
    var to=new Peer{Id=b.Id,Name=b.Name,Address=IPAddress.Loopback,Port=b.TcpPort,SupportsChat=true,SupportsFiles=true};
    // The bytes all arrive but do not match the announced hash: the receiver must refuse them, hand
    // nothing on, and remove the transfer folder it made under received/ (which proves it got that far).
    Throws<IOException>(()=>Node.Exchange(to,new Packet{kind="file",id=a.Id,name=a.Name,port=a.TcpPort,messageId=Guid.NewGuid().ToString(),receiptToken=Wire.Token(),fileName="x.bin",fileSize=bytes.Length,fileHash=new string('0',64)},file),"wrong hash");
    Assert(Until(()=>Directory.Exists(received) && !Directory.EnumerateFileSystemEntries(received).Any()) && got.Count==0,"refused file removed");
    // Sent the way MainWindow.DeliverChat sends: SendChat for text, SendAttachment for a file.
    Delivery text=a.SendChat(to,"Καλημέρα 👋",null),sent=a.SendAttachment(to,file,"Το σχέδιο",null);
    Assert(text.State=="delivered" && sent.State=="delivered" && got.Count==2 && got[0].IsChat && got[0].Text=="Καλημέρα 👋" && got[0].MessageId==text.MessageId,"chat text delivered");
    IncomingNudge f=got[1]; Assert(f.MessageId==sent.MessageId && f.Text=="Το σχέδιο" && f.FileName=="Σχέδιο.bin" && Path.GetDirectoryName(Path.GetDirectoryName(f.AttachmentPath))==received && File.ReadAllBytes(f.AttachmentPath).SequenceEqual(bytes),"file in place");
    // A retry under the same id and token (RetryChatAsync) must be answered "delivered" without a
    // second hand-on or a second copy on disk.
    Assert(a.SendAttachment(to,file,"Το σχέδιο",sent).State=="delivered" && got.Count==2 && Directory.GetDirectories(received).Length==1,"file id handed on once");
   } } finally { Directory.Delete(t,true); }
   Pass("Chat text and a file cross between two nodes; a wrong hash is refused and its folder removed; a resent file is not handed on twice");
  }
  static void History(){
   string t=Temp(),path=Path.Combine(t,"chat.jsonl"),peer=Guid.NewGuid().ToString(),id=Guid.NewGuid().ToString(),mine=Guid.NewGuid().ToString();
   try{
    var store=new ChatStore(path);
    store.Save(new ChatMessage{Id=id,PeerId=peer,Text="πρώτο",State="delivered",Time=DateTime.UtcNow});
    store.Save(new ChatMessage{Id=id,PeerId=peer,Text="δεύτερο",State="delivered",Read=true,Time=DateTime.UtcNow});
    store.Save(new ChatMessage{Id=mine,PeerId=peer,Text="φεύγει",State="sending",Outgoing=true,Time=DateTime.UtcNow});
    // The log holds both writes of id; the reload must keep the last. A send cut off by the restart
    // can no longer be "sending": it must load as "unknown", and that change must reach the file.
    var again=new ChatStore(path); Assert(again.All().Length==2 && again.Find(peer,id).Text=="δεύτερο" && again.Find(peer,id).Read,"last write wins");
    Assert(again.Find(peer,mine).State=="unknown" && File.ReadAllText(path).Contains("\"State\":\"unknown\""),"sending becomes unknown");
    // A crash half-way through an append leaves a cut-off last line: it goes to a recovery copy and
    // the rest loads.
    File.AppendAllText(path,"{\"Id\":\"cut"); var recovered=new ChatStore(path); string[] copies=Directory.GetFiles(t,"chat.jsonl.recovery-*");
    Assert(recovered.All().Length==2 && copies.Length==1 && File.ReadAllText(copies[0]).Contains("cut") && !File.ReadAllText(path).Contains("cut"),"cut-off line recovered");
    // A bad line with a good one after it is no crash artefact: loading must throw and leave the
    // history byte for byte.
    File.AppendAllText(path,"not json\n"+new JavaScriptSerializer().Serialize(new ChatMessage{Id=Guid.NewGuid().ToString(),PeerId=peer,Text="μετά"})+"\n");
    byte[] before=File.ReadAllBytes(path); Throws<InvalidDataException>(()=>new ChatStore(path),"bad line"); Assert(File.ReadAllBytes(path).SequenceEqual(before),"history untouched");
   } finally { Directory.Delete(t,true); }
   Pass("Chat history reload keeps the last write, turns sending into unknown, recovers a cut-off line and refuses a bad one untouched");
  }
  static void NamesAndLayout(){
   // Names come from the other PC: folders, characters Windows refuses and device names must not
   // reach the disk as sent. 140 characters + ".pdf" are cut to 96 + ".pdf".
   var names=new Dictionary<string,string>{{"..\\..\\evil.exe","evil.exe"},{"/etc/passwd","passwd"},{"a:b?.txt","a_b_.txt"},{"tab\there","tab_here"},{"CON","_CON"},{"nul.txt","_nul.txt"},{"Com1.log","_Com1.log"},{"CONFIG.txt","CONFIG.txt"},{"report.pdf. . ","report.pdf"},{". .","συνημμένο"},{"","συνημμένο"},{new string('α',140)+".pdf",new string('α',96)+".pdf"}};
   foreach(var n in names) Assert(AttachmentFiles.SafeName(n.Key)==n.Value,"safe name "+n.Key);
   Assert(AttachmentFiles.SafeName(null)=="συνημμένο","safe name null");
   // Width 500, scale 1: content 472, bubbleMax 377. Under the day header (y 14, +34) a long outgoing
   // text fills 377 at x 500-14-377=109; height 20+2*11+17+4=63. A short incoming one keeps the 100
   // floor at x 14, 63+10 lower. Total 14+34+73+73+14=208.
   int height; var now=DateTime.UtcNow;
   var placed=BubbleLayout.Build(new[]{new ChatMessage{Id="1",Text=new string('x',200),Outgoing=true,State="read",Time=now},new ChatMessage{Id="2",Text="ok",Time=now}},500,1f,(s,w)=>new Size(Math.Min(w,s.Length*8),20),out height);
   Assert(placed.Count==3 && placed[0].Date!=null && placed[1].Bounds==new Rectangle(109,48,377,63) && placed[2].Bounds==new Rectangle(14,121,100,63) && height==208,"bubble layout");
   // Track 200, viewport 400, content 1600: height 50, travel 150; offset 600 of 1200 is 75 down
   // (track at y 10 gives 85). Past the end it stops at 150; a tiny ratio keeps 28; no overflow, no thumb.
   var track=new Rectangle(3,10,8,200);
   Assert(ScrollGeometry.Thumb(track,1600,400,600)==new Rectangle(3,85,8,50) && ScrollGeometry.Thumb(track,1600,400,9999).Y==160 && ScrollGeometry.Thumb(track,10000000,400,0).Height==28 && ScrollGeometry.Thumb(track,300,400,0).IsEmpty,"scroll thumb");
   Pass("Received file names made safe; bubble and scroll thumb geometry match their worked numbers");
  }
  static void UpdateRefusals(){
   // Only a public https address may be asked for an update.
   foreach(string url in new[]{"http://updates.example.com/m.json","https://127.0.0.1/m.json","https://localhost/m.json","https://[::1]/m.json","https://user:pw@updates.example.com/m.json","https://updates.example.com/m.json#x","updates/m.json"})
    Throws<InvalidDataException>(()=>UpdateContract.Https(url),"refused "+url);
   Assert(UpdateContract.Https("https://updates.example.com/m.json").Host=="updates.example.com","public https");
   // No key that signs for UpdateTrust exists, so an unsigned manifest and one with a made-up
   // signature must both stop at the signature check. The made-up one starts with a zero byte so it
   // stays below the modulus: VerifyData then answers false rather than failing on its own.
   var m=new UpdateManifest{version="9.0.0",url="https://updates.example.com/NudgeLink.exe",size=1024,sha256=new string('a',64)}; var js=new JavaScriptSerializer();
   Throws<CryptographicException>(()=>UpdateContract.Parse(js.Serialize(m)),"unsigned manifest");
   var bogus=new byte[256]; new Random(1).NextBytes(bogus); bogus[0]=0; m.signature=Convert.ToBase64String(bogus);
   Throws<CryptographicException>(()=>UpdateContract.Parse(js.Serialize(m)),"bogus signature");
   // 40000 bytes against a 20000 maximum: the second 16384-byte read passes it and must throw before
   // it is written. Exactly the maximum still copies whole.
   var cut=new MemoryStream(); Throws<InvalidDataException>(()=>UpdateClient.CopyBounded(new MemoryStream(new byte[40000]),cut,20000,CancellationToken.None,null),"oversized download");
   long last=0; var whole=new MemoryStream(); UpdateClient.CopyBounded(new MemoryStream(new byte[20000]),whole,20000,CancellationToken.None,n=>last=n);
   Assert(cut.Length<=20000 && whole.Length==20000 && last==20000,"bounded copy");
   Pass("Update addresses other than public https refused; unsigned or forged manifests refused; downloads stop at their maximum");
  }
  static void Startup(){
   // Under Mono the Run key lives in $HOME/.mono/registry (self-test.sh gives a fresh HOME); the
   // state found is put back all the same.
   string installed=StartupRegistration.InstalledPath; bool was=StartupRegistration.Enabled,fresh=!File.Exists(installed);
   try{
    StartupRegistration.SetEnabled(true); string command;
    using(var key=Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")) command=key.GetValue("CaldaNex.NudgeLink") as string;
    // Sign-in must start the installed copy, quoted, in startup mode, and that copy must exist.
    Assert(StartupRegistration.Enabled && command=="\""+installed+"\" --startup" && File.ReadAllBytes(installed).SequenceEqual(File.ReadAllBytes(Application.ExecutablePath)),"start at sign-in on");
    StartupRegistration.SetEnabled(false); Assert(!StartupRegistration.Enabled,"start at sign-in off");
   } finally { StartupRegistration.SetEnabled(was); if(fresh && !was) File.Delete(installed); }
   Pass("Start at sign-in turns on with the installed copy and off again");
  }
 }
}
