using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace NudgeLink
{
    internal partial class MainWindow
    {
        /// <summary>
        /// ChatWindow refuses longer text with "4.000 χαρακτήρες"; Node still cuts what it sends to
        /// 2000.
        /// </summary>
        public const int MaxMessageLength = 4000;

        /// <summary>
        /// Sends off the UI thread while busy blocks a second send. The receipt line follows the
        /// delivery through DeliveryChanged; a failure from a shortcut becomes a balloon, since no
        /// window may be open.
        /// </summary>
        async Task SendTo(Peer p, string text, bool fromShortcut)
        {
            if (busy || node == null) return;
            busy = true;
            send.Enabled = false;
            receipt.ForeColor = Theme.Muted;
            receipt.Text = "Αποστολή…";
            try
            {
                Delivery d = await Task.Run(delegate { return node.SendNudge(p, text); });
                displayedMessage = d.MessageId;
            }
            catch (Exception e)
            {
                if (fromShortcut) Toast(p.Name + " · " + e.Message, true);
                else if (!exiting) MessageBox.Show(this, e.Message, "NudgeLink", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                busy = false;
                send.Enabled = node != null && devices.SelectedItem != null;
                UpdateReceipt();
            }
        }

        /// <summary>
        /// A newer signed manifest is kept for the update window and marks the update button;
        /// every failure is only logged.
        /// </summary>
        async void CheckUpdatesQuietly()
        {
            checkingUpdate = true;
            try
            {
                UpdateManifest m = await UpdateClient.Check(settings.UpdateManifestUrl, updateCancel.Token);
                if (new Version(m.version) > UpdateContract.Current)
                {
                    availableUpdate = m;
                    updateButton.Primary = true;
                    updateButton.Quiet = false;
                    updateButton.Invalidate();
                }
            }
            catch (Exception e) { UpdatePaths.Log("Update check failed: " + e.Message); }
            finally { checkingUpdate = false; }
        }

        /// <summary>
        /// Marks the peer's unread incoming messages read and sends each read receipt to the
        /// address and port stored on the message, off the UI thread. reading holds the ids whose
        /// receipt is in flight, so the once-a-second call from the clock does not send one twice
        /// and an update waits for them. Demo messages are only marked read.
        /// </summary>
        public void ReadChat(string peerId)
        {
            ChatMessage[] unread = (IsDemoChat(peerId) ? demoMessages.ToArray() : chatStore == null ? new ChatMessage[0] : chatStore.For(peerId))
                .Where(delegate(ChatMessage m) { return !m.Outgoing && !m.Read; }).ToArray();
            if (unread.Length == 0) return;
            foreach (ChatMessage m in unread)
            {
                m.Read = true;
                m.Updated = DateTime.UtcNow;
                if (IsDemoChat(peerId)) continue;
                try { chatStore.Save(m); }
                catch (Exception e) { Toast("Δεν αποθηκεύτηκε η συνομιλία: " + e.Message, true); }
                IPAddress address;
                if (node != null && m.Token != null && m.Token.Length == 32 && IPAddress.TryParse(m.Address, out address)
                    && m.Port > 0 && m.Port <= 65535 && reading.Add(m.Id))
                    SendReadReceipt(node, new IncomingNudge
                    {
                        CanReply = true, IsChat = true, MessageId = m.Id, Token = m.Token,
                        Sender = new Peer { Id = m.PeerId, Name = m.PeerName, Address = address, Port = m.Port }
                    });
            }
            RefreshChat(peerId);
        }

        /// <summary>
        /// A receipt that cannot be delivered is dropped: the message is already read here, and the
        /// sender only keeps showing "delivered".
        /// </summary>
        async void SendReadReceipt(Node target, IncomingNudge incoming)
        {
            try { await Task.Run(delegate { target.Acknowledge(incoming); }); }
            catch (Exception) { }
            finally { reading.Remove(incoming.MessageId); }
        }

        /// <summary>
        /// The state of the newest outgoing message to the peer, or null when there is none.
        /// </summary>
        public string OutgoingChatState(string peerId)
        {
            ChatMessage last = ChatHistory(peerId).LastOrDefault(delegate(ChatMessage m) { return m.Outgoing; });
            return last == null ? null : last.State;
        }

        /// <summary>
        /// Stores the message as "sending" before anything goes out, so it survives a crash as
        /// "unknown" and can be retried under the same id and token. The text is kept as Node sends
        /// it, at most 2000 characters. An outgoing file stays where the user picked it.
        /// </summary>
        public async Task SendChatAsync(string peerId, string text, string file, Action<int> progress)
        {
            Peer p = node == null ? null : node.Find(peerId);
            if (p == null || !p.SupportsChat || chatStore == null) throw new IOException("Ο παραλήπτης δεν είναι διαθέσιμος.");
            text = Wire.Clean(text, 2000);
            FileInfo info = string.IsNullOrEmpty(file) ? null : new FileInfo(file);
            if (info != null && !p.SupportsFiles) throw new IOException("Ο παραλήπτης χρειάζεται NudgeLink 0.6+ για συνημμένα.");
            // 20971520 bytes is the 20 MB that Node.SendAttachment accepts.
            if (info != null && (!info.Exists || info.Length > 20971520L)) throw new IOException("Το αρχείο δεν βρέθηκε ή ξεπερνά τα 20 MB.");
            if (text.Length == 0 && info == null) throw new InvalidOperationException("Γράψε ένα μήνυμα ή επέλεξε αρχείο.");
            ChatMessage m = new ChatMessage
            {
                Id = Guid.NewGuid().ToString(), PeerId = p.Id, PeerName = p.Name, Text = text,
                Token = Wire.Token(), State = "sending", Outgoing = true, SupportsReceipt = true,
                AttachmentPath = info == null ? null : info.FullName,
                FileName = info == null ? null : AttachmentFiles.SafeName(info.Name),
                FileSize = info == null ? 0 : info.Length,
                Address = p.Address.ToString(), Port = p.Port,
                Time = DateTime.UtcNow, Updated = DateTime.UtcNow
            };
            chatStore.Save(m);
            RefreshChat(peerId);
            await DeliverChat(p, m, progress);
        }

        /// <summary>
        /// Sends a failed or unknown message again with its own id and token, so a receiver that
        /// already has it answers "delivered" without a second copy. A null id takes the newest
        /// failed message. A peer that is not announcing is tried at the stored address and port;
        /// Node checks there that the same device answers.
        /// </summary>
        public async Task RetryChatAsync(string peerId, string messageId, Action<int> progress = null)
        {
            if (node == null || chatStore == null) throw new IOException("Το NudgeLink είναι offline.");
            ChatMessage m = messageId == null
                ? chatStore.For(peerId).LastOrDefault(delegate(ChatMessage x) { return x.Outgoing && x.State == "failed"; })
                : chatStore.Find(peerId, messageId);
            if (m == null || !m.Outgoing) throw new InvalidOperationException("Το μήνυμα δεν βρέθηκε.");
            // A message still sending, delivered or read has nothing to retry.
            if (m.State != "failed" && m.State != "unknown") return;
            Peer p = node.Find(peerId);
            IPAddress address;
            if (p == null)
            {
                if (!IPAddress.TryParse(m.Address, out address) || m.Port < 1 || m.Port > 65535)
                    throw new IOException("Ο παραλήπτης δεν είναι διαθέσιμος.");
                p = new Peer { Id = m.PeerId, Name = m.PeerName, Address = address, Port = m.Port, SupportsChat = true, SupportsFiles = true };
            }
            m.Address = p.Address.ToString();
            m.Port = p.Port;
            m.State = "sending";
            m.Updated = DateTime.UtcNow;
            chatStore.Save(m);
            RefreshChat(peerId);
            await DeliverChat(p, m, progress);
        }

        /// <summary>
        /// Node reports the states through DeliveryChanged, which OnDelivery stores; a failure is
        /// stored here as "failed" (OnDelivery's own "unknown" arrives first) and rethrown. Progress
        /// comes from Node's thread and is posted to the UI thread.
        /// </summary>
        async Task DeliverChat(Peer p, ChatMessage m, Action<int> progress)
        {
            Node target = node;
            Delivery prepared = m.Delivery();
            Action<int> report = progress == null ? null : new Action<int>(delegate(int percent) { Post(delegate { progress(percent); }); });
            Delivery d;
            chatBusy++;
            try
            {
                d = await Task.Run(delegate
                {
                    return m.AttachmentPath == null
                        ? target.SendChat(p, m.Text, prepared)
                        : target.SendAttachment(p, m.AttachmentPath, m.Text, prepared, report);
                });
            }
            catch
            {
                m.State = "failed";
                m.Updated = DateTime.UtcNow;
                try { chatStore.Save(m); }
                catch (Exception e) { Toast("Δεν αποθηκεύτηκε η συνομιλία: " + e.Message, true); }
                RefreshChat(m.PeerId);
                throw;
            }
            finally { chatBusy--; }
            // Normally OnDelivery has stored this already; this covers a post dropped at exit.
            if (m.SupportsReceipt != d.SupportsRead || (m.State != "read" && m.State != d.State))
            {
                m.SupportsReceipt = d.SupportsRead;
                if (m.State != "read") m.State = d.State;
                m.Updated = DateTime.UtcNow;
                chatStore.Save(m);
                RefreshChat(m.PeerId);
            }
        }
    }
}
