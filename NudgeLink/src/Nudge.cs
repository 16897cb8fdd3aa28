/*
 * Keeps one-to-one chat history in an append-only file of JSON lines and drives a window for a
 * single peer's conversation on top of it. ChatStore loads every line into memory once, with a
 * later line for the same message replacing the earlier one, and each Save appends one more line
 * and updates the in-memory copy. ChatWindow never touches the store directly: it reads history,
 * peer status and send results through MainWindow and redraws with RefreshChat after each change.
 * Its private "working" flag spans a whole send, blocking a second send, file picking and closing
 * until the send settles. Packet, Peer, Delivery and IncomingNudge are plain data holders passed
 * between these parts.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.IO;
using System.Linq;

namespace NudgeLink {
/// <summary>
/// The constructor needs the path to exist only for loading; Save creates the folder on first
/// write, so a missing file simply starts an empty history.
/// </summary>
public sealed class ChatStore {
    private readonly string path;
    private readonly List<ChatMessage> messages = new List<ChatMessage>();
    public ChatStore(string path) {
        this.path = path;
        if (!File.Exists(path)) return;
        string[] lines = File.ReadAllLines(path, Encoding.UTF8);
        JavaScriptSerializer js = new JavaScriptSerializer();
        // Finds the last non-blank line, because every Save ends its record with a newline and a
        // half-written tail must be recognised as the final record even when blank lines follow
        // it.
        int last = lines.Length - 1;
        while (last >= 0 && string.IsNullOrWhiteSpace(lines[last])) last--;
        for (int i = 0; i <= last; i++) {
            if (string.IsNullOrWhiteSpace(lines[i])) continue;
            ChatMessage m;
            try {
                m = js.Deserialize<ChatMessage>(lines[i]);
                // A line that parses but lacks Id or PeerId is treated like a parse failure, so it
                // gets the same tail-recovery or abort handling below.
                if (m == null || string.IsNullOrEmpty(m.Id) || string.IsNullOrEmpty(m.PeerId)) throw new InvalidDataException("Μη έγκυρο ιστορικό συνομιλιών.");
            } catch (Exception) {
                // A process can die half-way through appending the final line. Do
                // not delete history on that routine crash-recovery case.
                if (i == last) {
                    // Before the bad final line is dropped, the whole file is copied aside under a
                    // timestamped name, overwriting any copy from the same second.
                    File.Copy(path, path + ".recovery-" + DateTime.Now.ToString("yyyyMMddHHmmss"), true);
                    // Rewrites the file with only the lines before the broken one, which also
                    // drops blank lines after it, then stops reading; any broken line earlier in
                    // the file instead throws below and leaves the file untouched.
                    File.WriteAllLines(path, lines.Take(i).ToArray(), new UTF8Encoding(false));
                    break;
                }
                throw new InvalidDataException("Δεν διαβάστηκε το ιστορικό συνομιλιών. Το αρχείο διατηρήθηκε.");
            }
            Put(m);
        }
        // Outgoing messages still marked "sending" at load time cannot have finished, so they are
        // set to "unknown" and appended, which makes the change survive the next load too.
        foreach (ChatMessage m in messages.Where(x => x.Outgoing && x.State == "sending").ToArray()) { m.State = "unknown"; Save(m); }
    }
    /// <summary>
    /// Upsert keyed on the pair (Id, PeerId): a message saved as "sending" and later as "sent"
    /// leaves two lines in the file but one entry in memory, holding the later state.
    /// </summary>
    private void Put(ChatMessage m) { int i = messages.FindIndex(x => x.Id == m.Id && x.PeerId == m.PeerId); if (i < 0) messages.Add(m); else messages[i] = m; }
    public void Save(ChatMessage m) {
        // Do not rewrite history on the message thread: large archives must
        // not freeze UDP handling or typing. Each change is one durable append.
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        JavaScriptSerializer js = new JavaScriptSerializer();
        string line = js.Serialize(m);
        // The leading newline keeps this record on its own line even if the previous write stopped
        // before its newline; the resulting blank lines are skipped on load.
        byte[] bytes = Encoding.UTF8.GetBytes("\n" + line + "\n");
        using (FileStream stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read)) {
            stream.Write(bytes, 0, bytes.Length);
            // Flush(true) asks the OS to write through to disk before the in-memory list changes,
            // so memory is never ahead of the file.
            stream.Flush(true);
        }
        Put(m);
    }
    public ChatMessage Find(string peer, string id) { return messages.FirstOrDefault(x => x.PeerId == peer && x.Id == id); }
    /// <summary>
    /// OrderBy is a stable sort, so messages with equal Time keep their insertion order.
    /// </summary>
    public ChatMessage[] For(string peer) { return messages.Where(x => x.PeerId == peer).OrderBy(x => x.Time).ToArray(); }
    public ChatMessage[] All() { return messages.ToArray(); }
    /// <summary>
    /// With no peer argument, unread incoming messages across all peers are counted.
    /// </summary>
    public int Unread(string peer = null) { return messages.Count(x => !x.Outgoing && !x.Read && (peer == null || x.PeerId == peer)); }
}
/// <summary>
/// Chat form for one peer; constructor wiring sets up search, emoji, attachments and send, and
/// every visible state is redrawn by RefreshChat.
/// </summary>
class ChatWindow : Frame {
    [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr window, int message, IntPtr wParam, IntPtr lParam);
    private readonly MainWindow main;
    private readonly string peerId;
    private readonly BubbleTranscript transcript;
    private readonly TextBox input;
    private readonly NLButton send;
    private readonly Label heading, status, pending;
    private readonly AvatarView avatar;
    private readonly NLButton emojiButton, attachButton, removeFile;
    private readonly EmojiPicker emojiPicker;
    private readonly Panel transferBar;
    private readonly Panel searchPanel;
    private readonly TextBox searchInput;
    private readonly Label searchCount;
    private string pendingFile;
    private bool working;
    public ChatWindow(MainWindow main, string peerId, string peerName) {
        this.main = main; this.peerId = peerId; Text = "NudgeLink · " + peerName; ClientSize = new Size(570, 624); Caption(true); CreditFooter();
        avatar = new AvatarView { Location = new Point(20, 54), Size = new Size(42, 42), Value = peerName }; heading = Theme.Label(peerName, 76, 53, 418, 28, 14f, true); heading.AutoEllipsis = true; status = Theme.Label(string.Empty, 76, 82, 418, 22, 9f, false); status.ForeColor = Theme.Muted;
        NLButton home = new NLButton { HomeIcon = true, Quiet = true, Location = new Point(516, 58), Size = new Size(34, 32), AccessibleName = "Άνοιγμα κύριας εφαρμογής" }; home.Click += delegate { main.ShowMain(); };
        Controls.AddRange(new Control[] { avatar, heading, status, home });
        searchPanel = new Panel { Location = new Point(20, 111), Size = new Size(530, 34), Visible = false, BackColor = Theme.Panel };
        searchInput = Theme.Input(string.Empty, 10, 7, 330, 300); searchInput.AccessibleName = "Αναζήτηση συνομιλίας";
        searchCount = Theme.Label(string.Empty, 350, 7, 130, 24, 9f, false); searchCount.ForeColor = Theme.Muted;
        NLButton closeSearch = new NLButton { Text = "×", Quiet = true, Location = new Point(494, 2), Size = new Size(32, 30), AccessibleName = "Κλείσιμο αναζήτησης" };
        closeSearch.Click += delegate { ToggleSearch(false); };
        searchPanel.Controls.AddRange(new Control[] { searchInput, searchCount, closeSearch });
        Controls.Add(searchPanel);
        transcript = new BubbleTranscript { Location = new Point(8, 114), Size = new Size(554, 350) }; Controls.Add(transcript);
        searchInput.TextChanged += delegate { transcript.SetSearch(searchInput.Text.Trim()); searchCount.Text = transcript.MatchCount + " μηνύματα"; };
        transcript.RetryRequested += async delegate(ChatMessage m) { try { await main.RetryChatAsync(this.peerId, m.Id); RefreshChat(); } catch (Exception e) { MessageBox.Show(this, e.Message, "NudgeLink"); } };
        DarkSurface inputShell = new DarkSurface { Location = new Point(20, 480), Size = new Size(474, 52) };
        input = new MessageTextBox { Location = new Point(88, 10), Size = new Size(374, 32), AccessibleName = "Μήνυμα συνομιλίας" };
        emojiButton = new NLButton { Glyph = "emoji", Quiet = true, Location = new Point(8, 10), Size = new Size(32, 32), AccessibleName = "Emoji" };
        attachButton = new NLButton { Glyph = "attach", Quiet = true, Location = new Point(44, 10), Size = new Size(32, 32), AccessibleName = "Επισύναψη αρχείου ή εικόνας" };
        // Inserts the emoji only if it fits: the replaced selection is subtracted, so with
        // MaxLength 4000, 3998 characters, nothing selected and a two-character emoji, 3998 - 0 +
        // 2 = 4000 and it is inserted.
        emojiPicker = new EmojiPicker(); emojiPicker.Picked += delegate (string value) { if (input.TextLength - input.SelectionLength + value.Length <= input.MaxLength) input.SelectedText = value; input.Focus(); };
        emojiButton.Click += delegate { emojiPicker.Show(emojiButton, Point.Empty, ToolStripDropDownDirection.AboveRight); };
        attachButton.Click += delegate { ChooseFile(); }; inputShell.Controls.AddRange(new Control[] { input, emojiButton, attachButton });
        Label cue = Theme.Label("Γράψε ένα μήνυμα…", 88, 11, 374, 28, 10.5f, false); cue.ForeColor = Theme.Muted; cue.BackColor = Theme.Panel; cue.Cursor = Cursors.IBeam; cue.Click += delegate { input.Focus(); };
        // The placeholder label sits over the text box and shows only while it is empty and
        // unfocused.
        Action updateCue = delegate { cue.Visible = input.TextLength == 0 && !input.Focused; };
        input.TextChanged += delegate { updateCue(); }; input.GotFocus += delegate { updateCue(); }; input.LostFocus += delegate { updateCue(); }; inputShell.Controls.Add(cue); cue.BringToFront();
        send = new NLButton { Glyph = "send", Primary = true, Location = new Point(506, 484), Size = new Size(44, 44), AccessibleName = "Αποστολή μηνύματος" };
        Controls.AddRange(new Control[] { inputShell, send });
        Label hint = Theme.Label("Enter για αποστολή · Shift+Enter για νέα γραμμή", 20, 574, main.IsDemoChat(peerId) ? 380 : 530, 20, 8f, false); hint.ForeColor = Theme.Muted; Controls.Add(hint);
        if (main.IsDemoChat(peerId)) { NLButton reply = new NLButton { Text = "Λήψη σε 5″", Quiet = true, Location = new Point(408, 570), Size = new Size(142, 30), Font = Theme.Font(9f, false) }; reply.Click += delegate { main.ScheduleDemoMessage(); }; Controls.Add(reply); }
        transferBar = new Panel { Location = new Point(20, 563), Size = new Size(0, 3), BackColor = Theme.Teal, Visible = false }; Controls.Add(transferBar);
        pending = Theme.Label(string.Empty, 20, 540, 486, 22, 9f, false); pending.ForeColor = Theme.Muted; pending.AutoEllipsis = true; pending.Visible = false;
        removeFile = new NLButton { Text = "×", Quiet = true, Location = new Point(516, 538), Size = new Size(34, 26), AccessibleName = "Αφαίρεση συνημμένου", Visible = false }; removeFile.Click += delegate { pendingFile = null; pending.Visible = removeFile.Visible = false; };
        Controls.AddRange(new Control[] { pending, removeFile });
        send.Click += async delegate { try { await Send(); } catch (Exception e) { MessageBox.Show(this, e.Message, "NudgeLink"); } };
        // SuppressKeyPress stops Enter from also adding a newline; Shift+Enter is left to the text
        // box.
        input.KeyDown += async delegate(object sender, KeyEventArgs e) { if (e.KeyCode == Keys.Enter && !e.Shift) { e.SuppressKeyPress = true; try { await Send(); } catch (Exception ex) { MessageBox.Show(this, ex.Message, "NudgeLink"); } } };
        Activated += delegate { main.ReadChat(peerId); };
        Shown += delegate { RefreshChat(); input.Focus(); main.ReadChat(peerId); };
        // Closing is refused while a send is in flight, so the send's completion code still has a
        // live form to update.
        FormClosing += delegate(object sender, FormClosingEventArgs e) { if (working) { e.Cancel = true; return; } main.CloseChat(peerId); };
        RefreshChat();
    }
    public string PeerId { get { return peerId; } }
    /// <summary>
    /// True only for a visible, non-minimized window that is the active form, which is stricter
    /// than just being open.
    /// </summary>
    public bool Reading { get { return Visible && WindowState != FormWindowState.Minimized && Form.ActiveForm == this; } }
    public void ShowTransfer(int percent, bool outgoing) {
        if (IsDisposed) return;
        // A negative percent ends the transfer display: the bar hides and the status line is
        // rebuilt by RefreshChat.
        if (percent < 0) { transferBar.Visible = false; RefreshChat(); return; }
        status.Text = (outgoing ? "Αποστολή" : "Λήψη") + " αρχείου · " + percent + "%";
        // Clamps to 0–100 and scales to the 530-pixel width: 50 gives 265 pixels, 150 gives the
        // full 530, -5 never gets here.
        transferBar.Width = (int)(530 * Math.Max(0, Math.Min(100, percent)) / 100f);
        transferBar.Visible = percent < 100;
    }
    private void ToggleSearch(bool visible) {
        searchPanel.Visible = visible;
        // The search panel takes the top 36 pixels, so the transcript moves from 114 to 150 and
        // shrinks from 350 to 314, keeping its bottom edge at 464.
        transcript.SetBounds(8, visible ? 150 : 114, 554, visible ? 314 : 350);
        if (visible) { searchInput.Focus(); searchInput.SelectAll(); } else { searchInput.Clear(); input.Focus(); }
    }
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData) {
        if (keyData == (Keys.Control | Keys.F)) { ToggleSearch(true); return true; }
        if (keyData == Keys.Escape && searchPanel.Visible) { ToggleSearch(false); return true; }
        return base.ProcessCmdKey(ref msg, keyData);
    }
    public void RefreshChat() {
        // Send is enabled only for a present peer that supports chat; attaching is also allowed in
        // the demo chat, and both stay off during a send.
        if (IsDisposed) return; Peer p = main.ChatPeer(peerId); heading.Text = p == null ? main.ChatName(peerId) : p.Name; avatar.Value = heading.Text; status.Text = main.IsDemoChat(peerId) ? "Demo · χωρίς LAN" : p == null ? "Offline" : p.SupportsChat ? "● Online" : "Απαιτείται έκδοση 0.3+ στο άλλο PC"; status.ForeColor = p != null && p.SupportsChat ? Theme.Teal : Theme.Muted; send.Enabled = !working && p != null && p.SupportsChat; attachButton.Enabled = !working && (main.IsDemoChat(peerId) || p != null && p.SupportsFiles);
        transcript.SetMessages(main.ChatHistory(peerId));
        if (searchPanel.Visible) searchCount.Text = transcript.MatchCount + " μηνύματα";
    }
    async Task Send() {
        if (working) return;
        string text = input.Text.Trim(); string file = pendingFile;
        // The limit is checked on the trimmed text, so surrounding whitespace does not count.
        if (text.Length > MainWindow.MaxMessageLength) throw new InvalidOperationException("Το μήνυμα είναι μεγαλύτερο από 4.000 χαρακτήρες.");
        if (text.Length == 0 && string.IsNullOrEmpty(file)) throw new InvalidOperationException("Γράψε ένα μήνυμα ή επέλεξε αρχείο.");
        // The demo chat has no peer: SendDemoChat answers locally. The input clears unless the
        // file copy failed at once, so nothing typed is lost.
        if (main.IsDemoChat(peerId)) { Task demo = main.SendDemoChat(text, file); if (!demo.IsFaulted) { input.Clear(); pendingFile = null; pending.Visible = removeFile.Visible = false; } await demo; return; }
        Peer live = main.ChatPeer(peerId);
        bool retry = false;
        // An unreachable peer, or a file for a peer without file support, only leads anywhere when
        // the last outgoing message is "failed" and the user confirms a resend; Cancel is the
        // default button.
        if (live == null || !live.SupportsChat || (!string.IsNullOrEmpty(file) && !live.SupportsFiles)) {
            retry = main.OutgoingChatState(peerId) == "failed"
                && MessageBox.Show(this, "Ο παραλήπτης δεν είναι διαθέσιμος. Να επανεκκινήσει τώρα το ίδιο μήνυμα και αρχείο χωρίς διπλότυπο;", "NudgeLink", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.OK;
            if (!retry) return;
        }
        // Input and attachment are cleared before the await, and "working" blocks a second Enter
        // from sending the same text again. A retry resends the stored failed message, so it clears
        // them only when they hold that message: new text or a new file stays for the next send.
        ChatMessage failed = retry ? main.ChatHistory(peerId).LastOrDefault(x => x.Outgoing) : null;
        // The retry test compares against the text after the same Wire.Clean(text, 2000) call, so
        // the input clears when it matches the stored failed message.
        working = true; if (!retry || failed.Text == Wire.Clean(text, 2000) && failed.AttachmentPath == file) { input.Clear(); pendingFile = null; pending.Visible = removeFile.Visible = false; } send.Enabled = false; attachButton.Enabled = false;
        ShowTransfer(0, true);
        // On failure the trimmed text and any attachment are put back, then the exception is
        // rethrown for the caller to show.
        try { if (retry) await main.RetryChatAsync(peerId, null, ShowSendProgress); else await main.SendChatAsync(peerId, text, file, ShowSendProgress); } catch { input.Text = text; working = false; if (!string.IsNullOrEmpty(file)) { pendingFile = file; pending.Text = "📎 " + Path.GetFileName(file); pending.Visible = removeFile.Visible = true; } throw; }
        finally { working = false; if (!IsDisposed) { transferBar.Visible = false; RefreshChat(); } }
    }
    private void ShowSendProgress(int value) {
        // Progress callbacks that arrive after the send has finished are ignored, so they cannot
        // bring back a hidden bar.
        if (!IsDisposed && working) ShowTransfer(value, true);
    }
    private void ChooseFile() {
        if (working) return;
        using (OpenFileDialog picker = new OpenFileDialog { Title = "Αρχείο ή εικόνα", Filter = "Όλα τα αρχεία|*.*|Εικόνες|*.png;*.jpg;*.jpeg;*.gif;*.bmp;*.webp", Multiselect = false, CheckFileExists = true }) {
            if (picker.ShowDialog(this) == DialogResult.OK) try {
                // 20971520 bytes is 20 × 1024 × 1024, checked before the file is attached.
                FileInfo info = new FileInfo(picker.FileName); if (info.Length > 20971520L) throw new IOException("Το όριο συνημμένου είναι 20 MB.");
                pendingFile = info.FullName; pending.Text = "📎 " + info.Name + " · " + AttachmentFiles.SizeLabel(info.Length); pending.Visible = removeFile.Visible = true; input.Focus();
            } catch (Exception e) { MessageBox.Show(this, e.Message, "NudgeLink"); }
        }
    }
    protected override void Dispose(bool disposing) {
        // The emoji picker is never added to Controls, so it must be disposed here by hand.
        if (disposing && emojiPicker != null) emojiPicker.Dispose();
        base.Dispose(disposing);
    }
}
public class Packet {
    /// <summary>
    /// Fields are public and lower-case so the serializer writes them under these exact names; app
    /// defaults to a fixed tag on every new packet.
    /// </summary>
    public string app = "du-nudge-1"; public string kind, id, name, machine, text, nonce, key, data;
    public string messageId, receiptToken, fileName, fileHash;
    public long fileSize;
    public int sequence, port;
    public bool supportsRead, supportsChat, supportsFiles;
}
public class Peer {
    public string Id, Name, Machine;
    public System.Net.IPAddress Address;
    public int Port;
    public DateTime Seen;
    public bool SupportsFiles;
    public bool SupportsChat;
    /// <summary>
    /// Shows the machine only when it is known, for example "Desk · Lab-PC", otherwise just the
    /// name.
    /// </summary>
    public override string ToString() { return Name + (string.IsNullOrEmpty(Machine) ? "" : " · " + Machine); }
}
public class Delivery {
    public string Kind = "nudge", MessageId, PeerId, PeerName, Token, State, Text;
    public DateTime Updated, Created;
    public bool SupportsRead;
    /// <summary>
    /// MemberwiseClone gives a shallow copy, which is independent here since every field is a
    /// string, DateTime or bool.
    /// </summary>
    public Delivery Copy() { return (Delivery)MemberwiseClone(); }
}
public class IncomingNudge {
    public Peer Sender;
    public string Text;
    public string MessageId, Token;
    public bool CanReply, IsChat;
    public string FileName, AttachmentPath;
    public long FileSize;
}
}
