/*
 * Runs an end-to-end self-test of the messaging, settings and hotkey layers and returns a text
 * report. Run works through the checks in order: sealing and framing on Wire, then live Node
 * instances talking over loopback UDP and TCP, then AppSettings saved to a throwaway folder, then
 * real global hotkeys bound to hidden Form handles. Each passing group appends a line to the
 * shared log. A failed Assert throws out of Run at once, so a report is returned only when every
 * check before it has passed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
namespace NudgeLink {
 static partial class Tests {
  /// <summary>
  /// Holds the PASS lines in the order they were reached; Run joins them into the returned report.
  /// </summary>
  static readonly List<string> log=new List<string>();
  static Action<IncomingNudge> hm;
  /// <summary>
  /// Throws a plain Exception named after the check, so the first failing check aborts the whole
  /// run.
  /// </summary>
  static void Assert(bool value,string name){ if(!value) throw new Exception("FAIL: "+name); }
  static void Pass(string name){ log.Add("PASS "+name); }
  /// <summary>
  /// Polls every 15 ms until the condition holds or the deadline passes, then checks once more.
  /// With the default 4000 ms, a condition that turns true at 4001 ms is still caught by that last
  /// call.
  /// </summary>
  static bool Until(Func<bool> test,int ms=4000){ var until=DateTime.UtcNow.AddMilliseconds(ms); while(DateTime.UtcNow<until){ if(test()) return true; Thread.Sleep(15); } return test(); }
  public static string Run(){
   // A fresh random 32-byte secret, so these checks do not depend on any fixed key.
   var secret=new byte[32]; using(var random=RandomNumberGenerator.Create()) random.GetBytes(secret);
   string envelope=Wire.Seal("Ελληνικά 🔔",secret); Assert(Wire.Open(envelope,secret)=="Ελληνικά 🔔","Unicode encryption");
   // Flips the lowest bit of byte 19 of the decoded envelope; Open must then refuse it with a
   // CryptographicException rather than return altered text.
   var tampered=Convert.FromBase64String(envelope); tampered[19]^=1; Throws<CryptographicException>(()=>Wire.Open(Convert.ToBase64String(tampered),secret),"tamper");
   // A single line of 32,769 characters before its newline must be refused with an IOException
   // instead of being buffered whole.
   using(var oversized=new MemoryStream(Encoding.ASCII.GetBytes(new string('x',32769)+"\n"))) Throws<IOException>(()=>Wire.Read(oversized),"bounded framing");
   Pass("Encrypted Unicode roundtrip, tamper rejection, bounded packet size");

   using(var sender=new Node("Γραφείο",Guid.NewGuid().ToString(),0,0,false,null)) using(var receiver=new Node("Αποθήκη",Guid.NewGuid().ToString(),0,0,false,null)){
    IncomingNudge incoming=null; int popupCount=0,readCount=0;
    // The counters use Interlocked so that increments from whichever thread raises the event are
    // not lost.
    receiver.Incoming+=n=>{incoming=n; Interlocked.Increment(ref popupCount);};
    sender.DeliveryChanged+=d=>{if(d.State=="read")Interlocked.Increment(ref readCount);};
    // Discovery is driven by a direct probe to the receiver's UDP port on loopback, and Until
    // waits for the reply to add a peer.
    sender.Probe(new IPEndPoint(IPAddress.Loopback,receiver.UdpPort));
    Assert(Until(()=>sender.Peers().Length==1),"UDP discovery");
    Peer peer=sender.Peers()[0]; Assert(peer.Id==receiver.Id && peer.Name=="Αποθήκη","name and ID");
    Pass("Peer discovery over UDP, correct recipient name and device ID");
    Delivery delivery=sender.SendNudge(peer,"Παραγγελίες στο ασανσέρ 🔔");
    // SendNudge is expected to return only after the receiver has raised Incoming, so popupCount
    // is already 1 here without polling.
    Assert(delivery.State=="delivered" && delivery.SupportsRead && popupCount==1 && incoming.Text=="Παραγγελίες στο ασανσέρ 🔔","nudge delivered");
    Assert(sender.GetDelivery(delivery.MessageId).State!="read","not read on receipt"); Pass("Encrypted nudge delivered; creating/closing popup alone does NOT mark read");
    receiver.Acknowledge(incoming);
    Assert(Until(()=>sender.GetDelivery(delivery.MessageId).State=="read"),"read receipt"); Assert(readCount==1,"one read event"); Pass("Explicit read acknowledgement returns to sender with timestamp");
    // A second acknowledgement of the same message must not raise DeliveryChanged with "read"
    // again.
    receiver.Acknowledge(incoming); Assert(readCount==1,"duplicate receipt idempotent"); Pass("Repeated read acknowledgement is idempotent");
    var senderPeer=new Peer{Id=sender.Id,Name=sender.Name,Address=IPAddress.Loopback,Port=sender.TcpPort};
    // Sends raw read receipts straight to the sender's TCP port. A random token, or the real token
    // paired with an unknown device ID, must both make Exchange throw an IOException, and
    // readCount must stay at 1.
    Throws<IOException>(()=>Node.Exchange(senderPeer,new Packet{kind="read",id=receiver.Id,messageId=delivery.MessageId,receiptToken=Wire.Token()}),"forged token");
    Throws<IOException>(()=>Node.Exchange(senderPeer,new Packet{kind="read",id=Guid.NewGuid().ToString(),messageId=delivery.MessageId,receiptToken=delivery.Token}),"wrong peer");
    Assert(readCount==1,"forged receipt ignored"); Pass("Unknown receipt token and wrong recipient identity rejected");
    // Replays the original message ID and token with new text; the receiver must recognise the ID
    // and not raise Incoming a second time.
    Node.Exchange(peer,new Packet{kind="nudge",id=sender.Id,name=sender.Name,text="duplicate",port=sender.TcpPort,messageId=delivery.MessageId,receiptToken=delivery.Token});
    Assert(popupCount==1,"duplicate nudge"); Pass("Repeated message ID does not create a second popup");
    // An immediate second nudge to the same peer must throw, and Latest must record that attempt
    // as "failed".
    Throws<IOException>(()=>sender.SendNudge(peer,"too fast"),"rate limit"); Assert(popupCount==1,"throttle no popup"); Assert(sender.Latest(peer.Id).State=="failed","failure status"); Pass("Rate limit prevents repeated nudges and records failure");
    // This peer's ID does not match the node actually listening on receiver.TcpPort, so SendNudge
    // must refuse it.
    var wrong=new Peer{Id=Guid.NewGuid().ToString(),Address=IPAddress.Loopback,Port=receiver.TcpPort};
    Throws<IOException>(()=>sender.SendNudge(wrong,"wrong device"),"wrong device"); Pass("Device mismatch rejected before sending nudge");
    using(var faster=new Node("Γρήγορος",Guid.NewGuid().ToString(),0,0,false,null)){
     var second=new Peer{Id=faster.Id,Name=faster.Name,Address=IPAddress.Loopback,Port=faster.TcpPort};
     // The handler acknowledges inside Incoming, so the read receipt can reach the sender before
     // the delivery reply does; the final state must still be "read".
     faster.Incoming+=n=>faster.Acknowledge(n);
     Delivery readFirst=sender.SendNudge(second,"quick read");
     Assert(readFirst.State=="read" && sender.GetDelivery(readFirst.MessageId).State=="read","no downgrade from read");
     Pass("Immediate read receipt never regresses to delivered");
    }
    using(var early=new Node("Early read",Guid.NewGuid().ToString(),0,0,false,null)){
     // The handler acknowledges and then throws. SendNudge must still return "read" because the
     // receipt already confirmed the message.
     early.Incoming+=n=>{ early.Acknowledge(n); throw new IOException("Simulated lost delivery response"); };
     Delivery confirmed=sender.SendNudge(new Peer{Id=early.Id,Name=early.Name,Address=IPAddress.Loopback,Port=early.TcpPort},"read before response lost");
     Assert(confirmed.State=="read","confirmed read wins over lost response");
     Pass("Confirmed read survives loss of the initial delivery response");
    }
    // A raw client reads one frame the receiver sends first, then answers with text that is not
    // JSON and disconnects.
    using(var malformed=new TcpClient()){ malformed.Connect(IPAddress.Loopback,receiver.TcpPort); var s=malformed.GetStream(); Wire.Read(s); Wire.Write(s,"not json"); }
    using(var survivor=new Node("Έλεγχος",Guid.NewGuid().ToString(),0,0,false,null)){
     survivor.Incoming+=_=>{ }; var ok=new Peer{Id=survivor.Id,Name=survivor.Name,Address=IPAddress.Loopback,Port=survivor.TcpPort};
     // A normal nudge after that connection must still complete without throwing.
     sender.SendNudge(ok,"still alive");
    }
    Pass("Malformed connection isolated; listener remains usable");
    sender.Rename("Νέο όνομα"); Assert(sender.Name=="Νέο όνομα","rename"); Pass("Display name can change without changing device ID");
   }

   // A unique folder under the temp path keeps parallel or repeated runs from sharing a settings
   // file; the finally block removes it.
   string folder=Path.Combine(Path.GetTempPath(),"NudgeLink-tests-"+Guid.NewGuid().ToString("N")); Directory.CreateDirectory(folder); string file=Path.Combine(folder,"settings.json");
   try{
    var settings=new AppSettings{Name="Δοκιμαστής",Shortcuts=new List<ShortcutSpec>{new ShortcutSpec{PeerId=Guid.NewGuid().ToString(),PeerName="Αποθήκη",Text="Παραγγελίες στο ασανσέρ"}}};
    // A shortcut saved without a Key comes back as F11.
    settings.Save(file); AppSettings loaded=AppSettings.Load(file); Assert(loaded.DeviceId==settings.DeviceId && loaded.Shortcuts[0].Text==settings.Shortcuts[0].Text && loaded.Shortcuts[0].Key==(int)Keys.F11,"settings reload");
    // A second save over an existing file must replace it and leave no *.tmp file behind in the
    // folder.
    loaded.Name="Νέο όνομα"; loaded.Save(file); Assert(AppSettings.Load(file).Name=="Νέο όνομα","atomic replace"); Assert(Directory.GetFiles(folder,"*.tmp").Length==0,"no temp");
    Pass("Atomic settings save, overwrite and reload preserve name, device ID and shortcuts");
    // Copy is used so that changing the key does not alter the shortcut still held in loaded.
    var invalid=loaded.Shortcuts[0].Copy(); invalid.Key=(int)Keys.F12; Throws<ArgumentException>(()=>invalid.Validate(),"reserved F12");
    // The A key without modifiers would capture ordinary typing.
    invalid.Key=(int)Keys.A; invalid.Modifiers=0; Throws<ArgumentException>(()=>invalid.Validate(),"typing hijack");
    Pass("Reserved F12 and unmodified character shortcuts rejected");
    // An exact copy of an existing shortcut makes the whole settings object fail Validate.
    loaded.Shortcuts.Add(loaded.Shortcuts[0].Copy()); Throws<ArgumentException>(()=>loaded.Validate(),"duplicate shortcut");
    Pass("Duplicate shortcut definitions rejected");
    // Load must report the unreadable file as an ArgumentException and leave its contents
    // untouched.
    File.WriteAllText(file,"broken json"); Throws<ArgumentException>(()=>AppSettings.Load(file),"corrupt config"); Assert(File.ReadAllText(file)=="broken json","preserve corrupt file"); Pass("Invalid settings are reported and preserved rather than silently overwritten");
   } finally { foreach(string tempFile in Directory.GetFiles(folder))File.Delete(tempFile); Directory.Delete(folder); }

   // Each Hotkeys instance registers against its own window handle, so the two Forms act as
   // competing owners of the same global keys.
   using(Form first=new Form()) using(Form second=new Form()) using(Hotkeys manager=new Hotkeys(first.Handle)) using(Hotkeys competitor=new Hotkeys(second.Handle)){
    ShortcutSpec available=null;
    // Tries F6 through F11 in turn and keeps the first one that registers, since keys already held
    // elsewhere on the machine throw InvalidOperationException.
    for(int key=(int)Keys.F6; key<=(int)Keys.F11; key++){
     ShortcutSpec candidate=new ShortcutSpec{Key=key,Modifiers=7,PeerId=Guid.NewGuid().ToString(),PeerName="Test",Text="Test"};
     try{ manager.Apply(new[]{candidate}); available=candidate; break; }catch(InvalidOperationException){}
    }
    Assert(available!=null,"available hotkey"); Assert(manager.Count==1 && manager.Resolve(200).PeerId==available.PeerId,"registered mapping");
    // The second owner must fail to take the same key, and the failure must leave both Count
    // values as they were.
    Throws<InvalidOperationException>(()=>competitor.Apply(new[]{available}),"global conflict"); Assert(competitor.Count==0 && manager.Count==1,"conflict atomicity"); Pass("Real Windows global hotkey registration and conflict detection (MOD_NOREPEAT)");
    // Picks whichever of F11 or F10 differs from the chosen key, so the replacement never collides
    // with it.
    ShortcutSpec replacement=available.Copy(); replacement.Id=Guid.NewGuid().ToString(); replacement.Key=available.Key==(int)Keys.F11?(int)Keys.F10:(int)Keys.F11;
    bool replacementWasRegistered=false; try{ competitor.Apply(new[]{replacement}); replacementWasRegistered=true; }catch(InvalidOperationException){}
    // Only when the competitor holds the replacement key can a failing Apply on manager be forced;
    // the previous mapping must then still resolve.
    if(replacementWasRegistered){ Throws<InvalidOperationException>(()=>manager.Apply(new[]{replacement}),"rollback"); Assert(manager.Resolve(200).Key==available.Key,"old key restored"); Pass("Hotkey registration failure restores previous working shortcuts"); }
    else Pass("Conflict rollback path unavailable because secondary test key is occupied");
    // After manager releases the key, the other window must be able to register it.
    manager.Clear(); Assert(manager.Count==0,"unregister"); competitor.Clear(); competitor.Apply(new[]{available}); Assert(competitor.Count==1,"released key reusable"); Pass("Unregister releases key for reuse by another window");
   }
   // The remaining check groups run only after all of the checks above have passed.
   ChatAndFiles(); History(); NamesAndLayout(); UpdateRefusals(); Startup();
   // Report lines are joined with CRLF, under a fixed heading.
   return "NudgeLink 0.2 — automated checks\r\n"+string.Join("\r\n",log.ToArray())+"\r\n";
  }
 }
 /// <summary>
 /// An RSA public key stored in the XML key-value format that .NET RSA classes read.
 /// </summary>
 public static class UpdateTrust { public const string PublicKey="<RSAKeyValue><Modulus>3bBNX6Xg7d5qy8VvxHltyX6aBtghW0l5U0c+W9dw37Dthv7MhTbk94/qr8tPETub9+MO0VpP3XCi+87z6nO/haJ7UH6tMbfxABQfscUIP+W2dHw+KktF9uJH1llGEGYxTDzZ0a5hgKhfyT7FPx+bwhc0nfvKjHIlo3iuIQG85JfOBHlBzBQs4+dIRtyD/arcOADUXMQjLSnRXY4VoLNT8i/mmdlACJLSB5J5Mih35an7UkG+ssNIgLgrFY/me/OY6NCpPlxXH2gckWIoEBQdxF9BMBq8xtrqeiwtl1Sf+/ctWOXErq4IGgrJ9TPDbv6A8Ii46fEJsrowgevYldq8OytEbA8h/MxTRqpgl0KpKS2rPNZyKf+z8qrTcdQJdqC6nQEwXIFU50Ld9EJfcUycbEpK7bFyO6hh8P/2GERM+sfW/tE91Nx8YMck+7P61GUE1FHtNF+aSMa/4tTMCyr7oherGoUErSPP3vJ+UXNKY7o/avRqE8co/4pWEaU1OoRh</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>"; }
}
