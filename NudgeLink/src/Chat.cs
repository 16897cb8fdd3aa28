using System;
using System.Web.Script.Serialization;

namespace NudgeLink {
/// <summary>
/// One chat or nudge record. ChatStore writes the public fields as one JSON line each, so the
/// field names are the history file format. Time is UTC; Address and Port are where the other PC
/// was reached, for read receipts (incoming) and retries (outgoing).
/// </summary>
public class ChatMessage {
    public string Id, PeerId, PeerName, Text, Token, State, AttachmentPath, FileName, Address;
    public long FileSize;
    public int Port;
    public DateTime Time, Updated;
    public bool Outgoing, Read, SupportsReceipt;
    /// <summary>
    /// The text, or the file name when a message carries only a file. For example Text "" and
    /// FileName "plan.pdf" give "plan.pdf". Derived, so it stays out of the stored line.
    /// </summary>
    [ScriptIgnore]
    public string DisplayText { get { return string.IsNullOrWhiteSpace(Text) ? FileName ?? string.Empty : Text; } }
    /// <summary>
    /// The outgoing chat delivery with the same id and token, so Node can match a read receipt
    /// that arrives after a restart. Created is the message time, so Node keeps it 720 h from
    /// when it was written.
    /// </summary>
    public Delivery Delivery() {
        return new Delivery { Kind = "chat", MessageId = Id, PeerId = PeerId, PeerName = PeerName, Token = Token, State = State, Text = Text, Created = Time, Updated = Updated, SupportsRead = SupportsReceipt };
    }
}
/// <summary>
/// Footer words of outgoing bubbles. Delivered and read carry ✓ and ✓✓ like the nudge receipt
/// line; failed and unknown say that a click sends again.
/// </summary>
internal static class DeliveryLabels {
    public static string Text(string state) {
        switch (state) {
            case "sending": return "Αποστολή…";
            case "delivered": return "Παραδόθηκε ✓";
            case "read": return "Το είδε ✓✓";
            case "failed": return "Δεν στάλθηκε · Ξανά";
            // "unknown" is a send whose outcome was never confirmed, e.g. cut off by a restart: it
            // may have arrived, and a retry with the same id cannot duplicate it.
            case "unknown": return "Χωρίς επιβεβαίωση · Ξανά";
            default: return string.Empty;
        }
    }
}
}
