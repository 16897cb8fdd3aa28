/*
 * Runs one peer of a LAN messaging network: UDP broadcasts find other nodes, and a TCP listener
 * accepts nudges, chat messages, read receipts and file attachments from them. Each TCP exchange
 * starts with the receiver sending a hello with a fresh nonce and its RSA public key. The sender
 * then returns a random 32-byte secret encrypted with that key, together with a packet sealed
 * under the secret that must echo the nonce. Peers, deliveries, duplicate and rate records and
 * in-flight attachments all sit in dictionaries guarded by one lock. A timer re-announces the node
 * and expires old entries, and Dispose says goodbye and tears the sockets down.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Timer=System.Threading.Timer;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace NudgeLink {
 public sealed class Node:IDisposable {
  /// <summary>
  /// Id is always a GUID string, because the constructor rejects anything else.
  /// </summary>
  public const int DiscoveryPort=45832,NudgePort=45833;public readonly string Id,Machine=Environment.MachineName;
  private readonly object sync=new object(),rsaSync=new object();private readonly Dictionary<string,Peer>peers=new Dictionary<string,Peer>();
  /// <summary>
  /// seen maps "peerId:messageId" to the time a receipt-capable message was handled, for duplicate
  /// suppression; rate maps "remoteAddress:kind" to the last accepted message time.
  /// </summary>
  private readonly Dictionary<string,Delivery>deliveries=new Dictionary<string,Delivery>();private readonly Dictionary<string,DateTime>seen=new Dictionary<string,DateTime>(),rate=new Dictionary<string,DateTime>();
  /// <summary>
  /// At most 8 TCP connections are handled at once; Accept closes any extra connection immediately
  /// instead of queueing it.
  /// </summary>
  private readonly SemaphoreSlim slots=new SemaphoreSlim(8);
  /// <summary>
  /// activeHandlers lets the RSA key outlive Dispose until the last running handler finishes with
  /// it.
  /// </summary>
  private readonly UdpClient udp;private readonly TcpListener tcp;private readonly RSACryptoServiceProvider rsa;private Timer timer;private volatile bool updating,stopped;private int activeHandlers;private bool rsaDisposed;
  private readonly string attachmentRoot;
  /// <summary>
  /// Static, so the reservation is shared by every Node in the process; it holds sizes of
  /// attachments accepted but not yet fully on disk, and fileQuota guards it.
  /// </summary>
  private static long reservedBytes;
  /// <summary>
  /// Holds "peerId:messageId" keys of attachments being received; while it is non-empty,
  /// PrepareUpdate refuses.
  /// </summary>
  private readonly HashSet<string>incomingFiles=new HashSet<string>();
  public string Name{get;private set;}
  /// <summary>
  /// ChatIncoming receives chat messages and finished attachments, while Incoming receives nudges;
  /// both run on the connection's handler thread, and with no subscriber the message is rejected
  /// without a delivered reply.
  /// </summary>
  public event Action<IncomingNudge> ChatIncoming;
  public event Action PeersChanged;public event Action<Delivery>DeliveryChanged;public event Action<IncomingNudge>Incoming;
  /// <summary>
  /// Arguments are validated before any socket or key exists, so a bad id or empty name leaves
  /// nothing to release.
  /// </summary>
  public Node(string name,string id,int udpPort=DiscoveryPort,int tcpPort=NudgePort,bool announce=true,string attachmentDirectory=null){attachmentRoot=attachmentDirectory??AttachmentFiles.Root;Guid unused;if(!Guid.TryParse(id,out unused))throw new ArgumentException("Μη έγκυρο ID.");Name=Wire.Clean(name,40);Id=id;if(Name.Length==0)throw new ArgumentException("Συμπλήρωσε όνομα.");
   rsa=new RSACryptoServiceProvider(2048);rsa.PersistKeyInCsp=false;
   try{tcp=new TcpListener(IPAddress.Any,tcpPort);tcp.Start(16);udp=new UdpClient();udp.ExclusiveAddressUse=true;udp.Client.Bind(new IPEndPoint(IPAddress.Any,udpPort));udp.EnableBroadcast=true;}
   catch{if(tcp!=null)tcp.Stop();if(udp!=null)udp.Close();rsa.Dispose();throw;}
   // Mono makes the 2048-bit key only at its first use, seconds later, inside a handshake whose
   // sender waits 5 s; like Windows' provider it is made here, before any connection is handled.
   rsa.ToXmlString(false);Task.Run(ReceiveDiscovery);Task.Run(Accept);
   // First tick after 100 ms, then every 4 s; with announce false the node stays quiet but still
   // expires entries, and exceptions are swallowed so the timer keeps running.
   timer=new Timer(_=>{try{if(!stopped){if(announce)Announce();Expire();}}catch(Exception){}},null,100,4000);
 }
  /// <summary>
  /// Read from the bound sockets, so a port of 0 passed to the constructor reports the port the OS
  /// chose.
  /// </summary>
  public int UdpPort{get{return ((IPEndPoint)udp.Client.LocalEndPoint).Port;}}public int TcpPort{get{return ((IPEndPoint)tcp.LocalEndpoint).Port;}}
  /// <summary>
  /// Returns false while an attachment is arriving or an update is already pending; once set,
  /// Handle rejects messages after the handshake until CancelUpdate.
  /// </summary>
  public bool PrepareUpdate(){lock(sync){if(incomingFiles.Count>0||updating)return false;updating=true;return true;}}
  public void CancelUpdate(){lock(sync)updating=false;}
  /// <summary>
  /// Announces at once so peers see the new name without waiting for the next timer tick.
  /// </summary>
  public void Rename(string name){string v=Wire.Clean(name,40);if(v.Length==0)throw new ArgumentException("Συμπλήρωσε όνομα.");Name=v;Announce();}
  public Peer[] Peers(){lock(sync)return peers.Values.OrderBy(p=>p.Name).ToArray();}
  /// <summary>
  /// Chat deliveries are skipped; a copy is returned so callers never touch the locked shared
  /// object.
  /// </summary>
  public Delivery Latest(string peerId){lock(sync){Delivery last=deliveries.Values.Where(x=>x.PeerId==peerId&&x.Kind!="chat").OrderByDescending(x=>x.Created).FirstOrDefault();return last==null?null:last.Copy();}}
  public Delivery GetDelivery(string id){lock(sync){Delivery d;return deliveries.TryGetValue(id,out d)?d.Copy():null;}}
  public Peer Find(string id){lock(sync){Peer p;return peers.TryGetValue(id,out p)?p:null;}}
  /// <summary>
  /// Callers raise these after leaving the lock; copying the delegate first avoids a race with
  /// unsubscribing.
  /// </summary>
  private void Changed(){var a=PeersChanged;if(a!=null)a();}private void DeliveryUpdate(Delivery d){var a=DeliveryChanged;if(a!=null)a(d.Copy());}
  /// <summary>
  /// A peer is dropped after 15 s without a packet, roughly three missed 4 s announcements; chat
  /// deliveries live 720 hours, others 8, and seen entries 8.
  /// </summary>
  private void Expire(){bool removed=false;lock(sync){foreach(string id in peers.Where(x=>(DateTime.UtcNow-x.Value.Seen).TotalSeconds>15).Select(x=>x.Key).ToArray()){peers.Remove(id);removed=true;}foreach(string id in deliveries.Where(x=>(DateTime.UtcNow-x.Value.Created).TotalHours>(x.Value.Kind=="chat"?720:8)).Select(x=>x.Key).ToArray())deliveries.Remove(id);foreach(string id in seen.Where(x=>(DateTime.UtcNow-x.Value).TotalHours>8).Select(x=>x.Key).ToArray())seen.Remove(id);}if(removed)Changed();}
  private Packet Presence(string kind){return new Packet{kind=kind,id=Id,name=Name,machine=Machine,port=TcpPort,supportsRead=true,supportsChat=true,supportsFiles=true};}
  private void SendUdp(Packet p,IPEndPoint endpoint){try{byte[] b=Encoding.UTF8.GetBytes(Wire.Json(p));udp.Send(b,b.Length,endpoint);
 }catch(SocketException){}catch(ObjectDisposedException){}}
  public void Probe(IPEndPoint endpoint){SendUdp(Presence("query"),endpoint);}public static IPAddress[]Broadcasts(){var result=new HashSet<IPAddress>{IPAddress.Broadcast};foreach(NetworkInterface n in NetworkInterface.GetAllNetworkInterfaces()){if(n.OperationalStatus!=OperationalStatus.Up||n.NetworkInterfaceType==NetworkInterfaceType.Loopback)continue;foreach(UnicastIPAddressInformation address in n.GetIPProperties().UnicastAddresses){if(address.Address.AddressFamily!=AddressFamily.InterNetwork||address.IPv4Mask==null)continue;byte[]a=address.Address.GetAddressBytes(),m=address.IPv4Mask.GetAddressBytes();for(int i=0;i<a.Length;i++)a[i]=(byte)(a[i]|~m[i]);result.Add(new IPAddress(a));}}return result.ToArray();}
  /// <summary>
  /// Sends "query" rather than "here" so that receiving nodes both record this node and answer with
  /// their own presence.
  /// </summary>
  public void Announce(){try{foreach(IPAddress a in Broadcasts())Probe(new IPEndPoint(a,DiscoveryPort));}catch(NetworkInformationException){}}
  /// <summary>
  /// Datagrams over 2048 bytes and this node's own packets are ignored. A "scan" from Discover gets
  /// a reply but is not recorded. A known peer always refreshes its Seen time, but a new one is
  /// added only while fewer than 256 peers are known; Changed fires only when a visible field
  /// differs.
  /// </summary>
  private void ReceiveDiscovery(){while(!stopped){try{IPEndPoint remote=new IPEndPoint(IPAddress.Any,0);byte[]bytes=udp.Receive(ref remote);if(bytes.Length>2048)continue;Packet p=Wire.Parse(Encoding.UTF8.GetString(bytes));if(p.id==Id)continue;if(p.kind=="scan")SendUdp(Presence("here"),remote);else if(p.kind=="query"||p.kind=="here"||p.kind=="bye"){Guid peer;if(!Guid.TryParse(p.id,out peer))continue;if(p.kind=="bye"){bool removed;lock(sync)removed=peers.Remove(p.id);if(removed)Changed();continue;}if(p.port<1||p.port>65535||string.IsNullOrWhiteSpace(p.name))continue;bool changed=false;lock(sync){Peer old;string name=Wire.Clean(p.name,40),machine=Wire.Clean(p.machine,64);bool exists=peers.TryGetValue(p.id,out old);if(exists||peers.Count<256){changed=!exists||old.Name!=name||old.Machine!=machine||!old.Address.Equals(remote.Address)||old.Port!=p.port||old.SupportsChat!=p.supportsChat||old.SupportsFiles!=p.supportsFiles;peers[p.id]=new Peer{Id=p.id,Name=name,Machine=machine,Address=remote.Address,Port=p.port,SupportsChat=p.supportsChat,SupportsFiles=p.supportsFiles,Seen=DateTime.UtcNow};}}if(changed)Changed();
   // Only "query" is answered, so two nodes trading "here" packets never loop;
   // ObjectDisposedException means Dispose closed the socket.
   if(p.kind=="query")SendUdp(Presence("here"),remote);}}catch(SocketException){if(stopped)break;}catch(ObjectDisposedException){break;}catch(Exception){}}}
  /// <summary>
  /// When the last handler ends after Dispose, that handler disposes the key, because Dispose
  /// skipped it while handlers were still running.
  /// </summary>
  private void Accept(){while(!stopped){try{TcpClient c=tcp.AcceptTcpClient();if(!slots.Wait(0)){c.Close();continue;}Interlocked.Increment(ref activeHandlers);Task.Run(()=>{try{Handle(c);}catch(Exception){}finally{c.Close();slots.Release();if(Interlocked.Decrement(ref activeHandlers)==0&&stopped)DisposeRsa();}});}catch(SocketException){if(stopped)break;}catch(ObjectDisposedException){break;}}}
  /// <summary>
  /// The flag, checked under rsaSync, makes disposal happen once even if Dispose and the last
  /// handler race.
  /// </summary>
  private void DisposeRsa(){lock(rsaSync){if(!rsaDisposed){rsaDisposed=true;rsa.Dispose();}}}
  /// <summary>
  /// The guard timer closes the connection after 15 s overall, and each read or write has 5 s. The
  /// sealed packet must echo this connection's nonce, so an envelope recorded from an earlier
  /// connection is refused. The updating check comes after decryption, and the sender's address is
  /// taken from the socket, not the packet.
  /// </summary>
  private void Handle(TcpClient c){c.ReceiveTimeout=5000;c.SendTimeout=5000;using(Timer guard=new Timer(_=>{try{c.Close();}catch{}},null,15000,Timeout.Infinite)){var s=new BufferedStream(c.GetStream(),16384);string nonce=Wire.Token();string publicKey;lock(rsaSync)publicKey=rsa.ToXmlString(false);Wire.Write(s,Wire.Json(new Packet{kind="hello",nonce=nonce,key=publicKey,id=Id,supportsRead=true,supportsChat=true,supportsFiles=true}));Packet env=Wire.Parse(Wire.Read(s));if(env.kind!="envelope")return;byte[] secret;lock(rsaSync)secret=rsa.Decrypt(Convert.FromBase64String(env.key),true);if(secret.Length!=32)return;Packet nudge=Wire.Parse(Wire.Open(env.data,secret));if(nudge.nonce!=nonce)return;if(updating)throw new IOException("Η εφαρμογή ενημερώνεται.");Guid peerId;if(!Guid.TryParse(nudge.id,out peerId))return;string remote=((IPEndPoint)c.Client.RemoteEndPoint).Address.ToString();
   // File transfers get 120 s overall and 15 s per operation, matching the limits Exchange uses
   // when sending a file.
   if(nudge.kind=="file"){guard.Change(120000,Timeout.Infinite);c.ReceiveTimeout=15000;c.SendTimeout=15000;ReceiveAttachment(s,nudge,secret,nonce,remote);return;}
   // A receipt must name a delivery sent to that same peer with a matching token, otherwise the
   // throw ends the connection with no reply and the sender sees a failure; a repeated receipt
   // still replies "delivered" but raises no update.
   if(nudge.kind=="read"){Delivery mine;bool changed=false;lock(sync){if(!deliveries.TryGetValue(nudge.messageId??string.Empty,out mine)||mine.PeerId!=nudge.id||!Wire.EqualToken(mine.Token,nudge.receiptToken))throw new IOException("Άγνωστη επιβεβαίωση.");mine.SupportsRead=true;if(mine.State!="read"){mine.State="read";mine.Updated=DateTime.Now;changed=true;}mine=mine.Copy();}if(changed)DeliveryUpdate(mine);Wire.Write(s,Wire.Seal(Wire.Json(new Packet{kind="delivered",nonce=nonce}),secret));return;}
   // Receipts need a GUID messageId, a 32-character token and a valid port. Rate limits apply per
   // sender address and kind: 100 ms for chat, 3 s for nudges, and the table is wiped past 512
   // buckets. A duplicate skips the handler but still answers "delivered", so a retried send
   // succeeds. seen keeps at most 1024 keys, evicting the oldest.
   if((nudge.kind!="nudge"&&nudge.kind!="chat")||string.IsNullOrWhiteSpace(nudge.name))return;bool useReceipt=Guid.TryParse(nudge.messageId,out peerId)&&nudge.receiptToken!=null&&nudge.receiptToken.Length==32&&nudge.port>0&&nudge.port<=65535;string key=nudge.id+":"+nudge.messageId;bool duplicate=false;bool limited=false;lock(sync){if(useReceipt)duplicate=seen.ContainsKey(key);if(!duplicate){DateTime last;string bucket=remote+":"+nudge.kind;limited=rate.TryGetValue(bucket,out last)&&(DateTime.UtcNow-last).TotalMilliseconds<(nudge.kind=="chat"?100:3000);if(!limited){if(rate.Count>512)rate.Clear();rate[bucket]=DateTime.UtcNow;}}}if(limited){Wire.Write(s,Wire.Seal(Wire.Json(new Packet{kind="busy",nonce=nonce}),secret));return;}if(!duplicate){var handler=nudge.kind=="chat"?ChatIncoming:Incoming;if(handler==null)throw new IOException("Ο παραλήπτης δεν είναι έτοιμος.");handler(new IncomingNudge{IsChat=nudge.kind=="chat",Sender=new Peer{Id=nudge.id,Name=Wire.Clean(nudge.name,40),Address=IPAddress.Parse(remote),Port=nudge.port},Text=string.IsNullOrWhiteSpace(nudge.text)?"Νέο nudge":Wire.Clean(nudge.text,nudge.kind=="chat"?2000:300),MessageId=nudge.messageId,Token=nudge.receiptToken,CanReply=useReceipt});if(useReceipt)lock(sync){if(seen.Count>=1024)seen.Remove(seen.OrderBy(x=>x.Value).First().Key);seen[key]=DateTime.UtcNow;}}Wire.Write(s,Wire.Seal(Wire.Json(new Packet{kind="delivered",nonce=nonce,supportsRead=useReceipt}),secret));}}
  /// <summary>
  /// Re-registers a saved delivery so later read receipts for its MessageId can be matched.
  /// </summary>
  public void RestoreChatDelivery(Delivery d){if(d==null)return;lock(sync)deliveries[d.MessageId]=d.Copy();}
  public Delivery SendNudge(Peer peer,string text){return SendMessage(peer,text,"nudge",null);}public Delivery SendNudge(Peer peer,string text,Delivery prepared){return SendMessage(peer,text,"nudge",prepared);}
  public Delivery SendChat(Peer peer,string text,Delivery prepared){return SendMessage(peer,text,"chat",prepared);}
  /// <summary>
  /// A prepared delivery keeps its MessageId and Token. Only the newest 4096 deliveries are held,
  /// the oldest by Created evicted. A read receipt can arrive on another connection before this
  /// reply, so "read" is never downgraded, and a failure after "read" returns instead of throwing.
  /// </summary>
  private Delivery SendMessage(Peer peer,string text,string kind,Delivery prepared){if(stopped)throw new IOException("Το NudgeLink έχει κλείσει.");Delivery sent=prepared??new Delivery{MessageId=Guid.NewGuid().ToString(),PeerId=peer.Id,PeerName=peer.Name,Token=Wire.Token(),State="sending",Created=DateTime.UtcNow,Updated=DateTime.Now};sent.Kind=kind;sent.Text=Wire.Clean(text,kind=="chat"?2000:300);lock(sync){if(deliveries.Count>=4096)deliveries.Remove(deliveries.Values.OrderBy(x=>x.Created).First().MessageId);deliveries[sent.MessageId]=sent;}DeliveryUpdate(sent);try{var reply=Exchange(peer,new Packet{kind=kind,id=Id,name=Name,text=Wire.Clean(text,kind=="chat"?2000:300),port=TcpPort,messageId=sent.MessageId,receiptToken=sent.Token});bool changed=false;Delivery copy;lock(sync){sent.SupportsRead=reply.supportsRead;if(sent.State!="read"){sent.State="delivered";sent.Updated=DateTime.Now;changed=true;}copy=sent.Copy();}if(changed)DeliveryUpdate(copy);return copy;}catch{bool changed=false;Delivery failed;lock(sync){if(sent.State!="read"){sent.State="failed";sent.Updated=DateTime.Now;changed=true;}failed=sent.Copy();}if(changed)DeliveryUpdate(failed);if(failed.State=="read")return failed;throw;}}
  /// <summary>
  /// Reuses the sender's own token, which the sender's Handle checks against its delivery.
  /// </summary>
  public void Acknowledge(IncomingNudge incoming){if(!incoming.CanReply)throw new IOException("Ο αποστολέας χρειάζεται την ίδια έκδοση NudgeLink.");Exchange(incoming.Sender,new Packet{kind="read",id=Id,name=Name,messageId=incoming.MessageId,receiptToken=incoming.Token});}
  /// <summary>
  /// The connect waits 3.5 s, and a guard timer closes the socket after 12 s, or 120 s for files.
  /// The hello must come from the expected peer id, so another node now at the same address is
  /// refused. The envelope carries the 32-byte secret under the peer's 2048-bit key with OAEP, plus
  /// the sealed packet stamped with the hello's nonce. A "busy" answer maps to the rate-limit
  /// message.
  /// </summary>
  internal static Packet Exchange(Peer peer,Packet p,string filePath=null,Action<int> progress=null){using(var c=new TcpClient()){var connecting=c.BeginConnect(peer.Address,peer.Port,null,null);using(connecting.AsyncWaitHandle){if(!connecting.AsyncWaitHandle.WaitOne(3500))throw new IOException("Το PC δεν απαντά.");c.EndConnect(connecting);}c.ReceiveTimeout=filePath==null?5000:15000;c.SendTimeout=filePath==null?5000:15000;using(new Timer(_=>{try{c.Close();}catch{}},null,filePath==null?12000:120000,Timeout.Infinite)){var s=new BufferedStream(c.GetStream(),16384);Packet hello=Wire.Parse(Wire.Read(s));if(hello.kind!="hello"||hello.id!=peer.Id||string.IsNullOrEmpty(hello.nonce))throw new IOException("Η συσκευή άλλαξε. Κάνε ανανέωση.");if(p.kind=="chat"&&!hello.supportsChat)throw new IOException("Το άλλο PC χρειάζεται NudgeLink 0.3 ή νεότερο για chat.");if(filePath!=null&&!hello.supportsFiles)throw new IOException("Ο παραλήπτης χρειάζεται NudgeLink 0.6+ για συνημμένα.");byte[] secret=new byte[32];using(var random=RandomNumberGenerator.Create())random.GetBytes(secret);p.nonce=hello.nonce;using(var key=new RSACryptoServiceProvider()){key.PersistKeyInCsp=false;key.FromXmlString(hello.key);if(key.KeySize!=2048)throw new IOException("Μη έγκυρο κλειδί.");Wire.Write(s,Wire.Json(new Packet{kind="envelope",key=Convert.ToBase64String(key.Encrypt(secret,true)),data=Wire.Seal(Wire.Json(p),secret)}));}if(filePath!=null)return AttachmentWire.Send(s,secret,hello.nonce,filePath,p,progress);Packet answer=Wire.Parse(Wire.Open(Wire.Read(s),secret));if(answer.nonce!=hello.nonce||answer.kind!="delivered")throw new IOException(answer.kind=="busy"?"Περίμενε 3 δευτερόλεπτα πριν το επόμενο nudge.":"Δεν επιβεβαιώθηκε η παράδοση.");return answer;}}}
  /// <summary>
  /// Uses its own ephemeral socket and a throwaway id, so even this process's own Node answers the
  /// scan. The 200 ms receive timeout makes the loop re-check the deadline, and a later reply from
  /// the same id overwrites an earlier one.
  /// </summary>
  public static Peer[]Discover(int milliseconds){var found=new Dictionary<string,Peer>();using(UdpClient c=new UdpClient(0)){c.EnableBroadcast=true;c.Client.ReceiveTimeout=200;byte[]scan=Encoding.UTF8.GetBytes(Wire.Json(new Packet{kind="scan",id=Guid.NewGuid().ToString()}));foreach(IPAddress a in Broadcasts()){try{c.Send(scan,scan.Length,new IPEndPoint(a,DiscoveryPort));}catch(SocketException){}}DateTime end=DateTime.UtcNow.AddMilliseconds(milliseconds);while(DateTime.UtcNow<end){try{IPEndPoint remote=new IPEndPoint(IPAddress.Any,0);byte[]bytes=c.Receive(ref remote);if(bytes.Length>2048)continue;Packet p=Wire.Parse(Encoding.UTF8.GetString(bytes));Guid peer;if(p.kind=="here"&&Guid.TryParse(p.id,out peer)&&p.port>0&&p.port<=65535)found[p.id]=new Peer{Id=p.id,Name=Wire.Clean(p.name,40),Machine=Wire.Clean(p.machine,64),SupportsChat=p.supportsChat,SupportsFiles=p.supportsFiles,Address=remote.Address,Port=p.port};}catch(SocketException){}catch(Exception){}}}return found.Values.ToArray();}
  /// <summary>
  /// Repeat calls return at once. The timer stops first so no announcement follows the unicast
  /// "bye" packets, and closing the sockets ends the receive and accept loops.
  /// </summary>
  public void Dispose(){if(stopped)return;stopped=true;if(timer!=null)timer.Dispose();try{foreach(Peer p in Peers())SendUdp(Presence("bye"),new IPEndPoint(p.Address,DiscoveryPort));}catch(Exception){}udp.Close();tcp.Stop();if(Interlocked.CompareExchange(ref activeHandlers,0,0)==0)DisposeRsa();}
  private static readonly object fileQuota=new object();
  public bool HasActiveTransfers{get{lock(sync)return incomingFiles.Count>0;}}
  public event Action<string,int> TransferProgress;
  /// <summary>
  /// A message already in seen is a retry of a finished transfer and gets "delivered" without data;
  /// a second concurrent transfer of the same message is refused.
  /// </summary>
  private void ReceiveAttachment(Stream s,Packet p,byte[] secret,string nonce,string remote){AttachmentWire.Validate(p);string key=p.id+":"+p.messageId;lock(sync){if(updating)throw new IOException("Η εφαρμογή ενημερώνεται.");if(seen.ContainsKey(key)){AttachmentWire.Write(s,secret,new Packet{kind="delivered",nonce=nonce,supportsRead=true});return;}if(!incomingFiles.Add(key))throw new IOException("Το αρχείο μεταφέρεται ήδη.");}
   // Files under the root plus reservations plus this file must stay within 524288000 bytes; with
   // 400 MiB used, 90 MiB reserved and a 20 MiB file, 510 MiB exceeds 500 and the transfer is
   // refused. Data goes to transfer.part in its own random directory and is renamed after receipt,
   // with a prefix if the safe name collides. keep becomes true only after the handler accepts the
   // file.
   string dir=null,partial=null;bool keep=false,reserved=false;try{lock(fileQuota){Directory.CreateDirectory(attachmentRoot);long used=Directory.EnumerateFiles(attachmentRoot,"*",SearchOption.AllDirectories).Sum(path=>new FileInfo(path).Length);if(used+reservedBytes+p.fileSize>524288000L)throw new IOException("Δεν υπάρχει διαθέσιμος χώρος για συνημμένα.");reservedBytes+=p.fileSize;reserved=true;}dir=Path.Combine(attachmentRoot,"received",Guid.NewGuid().ToString("N"));Directory.CreateDirectory(dir);partial=Path.Combine(dir,"transfer.part");AttachmentWire.Write(s,secret,new Packet{kind="file_ready",nonce=nonce});AttachmentWire.Receive(s,secret,nonce,p,partial,percent=>{var handler=TransferProgress;if(handler!=null)handler(p.id,percent);});string name=AttachmentFiles.SafeName(p.fileName),final=Path.Combine(dir,name);if(string.Equals(final,partial,StringComparison.OrdinalIgnoreCase))final=Path.Combine(dir,"received-"+name);File.Move(partial,final);var incoming=ChatIncoming;if(incoming==null)throw new IOException("Η συνομιλία δεν είναι έτοιμη.");incoming(new IncomingNudge{IsChat=true,CanReply=true,Sender=new Peer{Id=p.id,Name=Wire.Clean(p.name,40),Address=IPAddress.Parse(remote),Port=p.port,SupportsChat=true,SupportsFiles=true},MessageId=p.messageId,Token=p.receiptToken,Text=Wire.Clean(p.text,2000),AttachmentPath=final,FileName=name,FileSize=p.fileSize});keep=true;lock(sync){if(seen.Count>=1024)seen.Remove(seen.OrderBy(x=>x.Value).First().Key);seen[key]=DateTime.UtcNow;}AttachmentWire.Write(s,secret,new Packet{kind="delivered",nonce=nonce,supportsRead=true});}
   finally{if(!keep){var fail=TransferProgress;if(fail!=null)fail(p.id,-1);}lock(sync)incomingFiles.Remove(key);if(reserved)lock(fileQuota)reservedBytes-=p.fileSize;if(!keep&&dir!=null){try{Directory.Delete(dir,true);}catch(IOException){}catch(UnauthorizedAccessException){}}}}
  /// <summary>
  /// Files over 20971520 bytes (20 MiB) are refused before connecting, and attachments are always
  /// tracked as chat deliveries.
  /// </summary>
  public Delivery SendAttachment(Peer peer,string path,string text,Delivery prepared,Action<int> progress=null){if(stopped)throw new IOException("Το NudgeLink έχει κλείσει.");FileInfo f=new FileInfo(path);if(!f.Exists||f.Length>20971520L)throw new IOException("Το αρχείο δεν βρέθηκε ή ξεπερνά τα 20 MB.");Delivery sent=prepared??new Delivery{MessageId=Guid.NewGuid().ToString(),PeerId=peer.Id,PeerName=peer.Name,Token=Wire.Token(),State="sending",Created=DateTime.UtcNow,Updated=DateTime.Now};sent.Kind="chat";lock(sync)deliveries[sent.MessageId]=sent;DeliveryUpdate(sent);
   // The hash is computed from the file before any connection is made.
   try{var reply=Exchange(peer,new Packet{kind="file",id=Id,name=Name,port=TcpPort,text=Wire.Clean(text,2000),messageId=sent.MessageId,receiptToken=sent.Token,fileName=AttachmentFiles.SafeName(f.Name),fileSize=f.Length,fileHash=AttachmentFiles.Hash(path)},path,progress);Delivery copy;lock(sync){sent.SupportsRead=reply.supportsRead;if(sent.State!="read"){sent.State="delivered";sent.Updated=DateTime.Now;}copy=sent.Copy();}DeliveryUpdate(copy);return copy;}
   catch{Delivery failed;lock(sync){if(sent.State!="read"){sent.State="failed";sent.Updated=DateTime.Now;}failed=sent.Copy();}DeliveryUpdate(failed);if(failed.State=="read")return failed;throw;}}
 }
}
