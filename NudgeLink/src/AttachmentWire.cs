/*
 * Moves one attachment over an already open stream as sealed packets that all carry the same
 * transfer nonce. The sender waits for the receiver's answer, streams numbered base64 chunks of up
 * to 8192 bytes, sends file_end and waits for delivered. The receiver checks order, size and a
 * SHA-256 digest against the metadata before it accepts the file. Read and Write wrap the Wire
 * framing and sealing with the shared secret, and Validate checks the metadata both sides rely on.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace NudgeLink
{
    internal static class AttachmentWire
    {
        private const int ChunkSize = 8192;

        /// <summary>
        /// Any packet whose nonce differs from this transfer's is rejected, so packets from another
        /// transfer cannot be mixed in.
        /// </summary>
        private static Packet Read(Stream s, byte[] secret, string nonce)
        {
            var p = Wire.Parse(Wire.Open(Wire.Read(s), secret));
            if (p.nonce != nonce) throw new IOException("Μη έγκυρη μεταφορά.");
            return p;
        }

        public static void Write(Stream s, byte[] secret, Packet p)
        {
            Wire.Write(s, Wire.Seal(Wire.Json(p), secret));
        }

        /// <summary>
        /// Limits: messageId must be a GUID, receiptToken exactly 32 characters, port 1 to 65535,
        /// and size 0 to 20971520 bytes (20 × 1024 × 1024). fileHash must be 64 hex digits, the
        /// length of a SHA-256 digest written in hex.
        /// </summary>
        public static void Validate(Packet p)
        {
            Guid id;
            if (!Guid.TryParse(p.messageId, out id) || string.IsNullOrWhiteSpace(p.name)
                || p.receiptToken == null || p.receiptToken.Length != 32 || p.port < 1 || p.port > 65535
                || p.fileSize < 0 || p.fileSize > 20971520L || string.IsNullOrWhiteSpace(p.fileName)
                || p.fileHash == null || p.fileHash.Length != 64 || !p.fileHash.All(Uri.IsHexDigit))
                throw new IOException("Μη έγκυρο συνημμένο ή υπέρβαση ορίου 20 MB.");
        }

        public static Packet Send(Stream s, byte[] secret, string nonce, string path, Packet metadata, Action<int> progress)
        {
            var prepared = Read(s, secret, nonce);
            // A delivered reply at this point ends the send with nothing streamed. Any reply other
            // than file_ready is treated as a refusal.
            if (prepared.kind == "delivered") return prepared;
            if (prepared.kind != "file_ready") throw new IOException("Ο παραλήπτης δεν δέχτηκε το συνημμένο.");
            int seq = 0; int last = -1; long sent = 0;
            using (var f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // The open file must still have the size promised in the metadata, because the
                // receiver rejects any mismatch.
                if (f.Length != metadata.fileSize) throw new IOException("Το αρχείο άλλαξε.");
                var b = new byte[ChunkSize]; int n;
                while ((n = f.Read(b, 0, b.Length)) > 0)
                {
                    Write(s, secret, new Packet { kind = "file_chunk", nonce = nonce, sequence = seq++, data = Convert.ToBase64String(b, 0, n) });
                    sent += n;
                    // The percent is an integer: 12288 of 20000 bytes gives 61. A zero-byte file
                    // counts as 100, and the callback fires only when the value changes.
                    int percent = metadata.fileSize == 0 ? 100 : (int)(sent * 100 / metadata.fileSize);
                    if (percent != last) { last = percent; if (progress != null) progress(percent); }
                }
            }
            // file_end takes the next sequence number, one past the last chunk. For an empty file
            // that number is 0.
            Write(s, secret, new Packet { kind = "file_end", nonce = nonce, sequence = seq });
            var delivered = Read(s, secret, nonce);
            if (delivered.kind != "delivered") throw new IOException("Δεν επιβεβαιώθηκε η παράδοση του αρχείου.");
            if (progress != null) progress(100);
            return delivered;
        }

        public static void Receive(Stream s, byte[] secret, string nonce, Packet metadata, string destination, Action<int> progress = null)
        {
            long received = 0; int expected = 0; int last = -1;
            if (progress != null) progress(0);
            using (var f = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None))
            using (var h = SHA256.Create())
            {
                while (true)
                {
                    var p = Read(s, secret, nonce);
                    // Every packet, file_end included, must carry the next sequence number
                    // counting from 0.
                    if (p.sequence != expected) throw new IOException("Λανθασμένη σειρά δεδομένων.");
                    if (p.kind == "file_end") { if (received != metadata.fileSize) throw new IOException("Ελλιπές συνημμένο."); break; }
                    if (p.kind != "file_chunk" || p.data == null) throw new IOException("Μη έγκυρο τμήμα αρχείου.");
                    var b = Convert.FromBase64String(p.data);
                    // Each chunk must be 1 to 8192 bytes and must not push the total past the
                    // announced size, so no more than fileSize bytes ever reach the disk.
                    if (b.Length == 0 || b.Length > ChunkSize || received + b.Length > metadata.fileSize) throw new IOException("Μη έγκυρο μέγεθος αρχείου.");
                    // The digest is built chunk by chunk while writing, so the file is never read
                    // back.
                    f.Write(b, 0, b.Length); h.TransformBlock(b, 0, b.Length, b, 0);
                    received += b.Length; expected++;
                    int percent = metadata.fileSize == 0 ? 100 : (int)(received * 100 / metadata.fileSize);
                    if (percent != last) { last = percent; if (progress != null) progress(percent); }
                }
                // Finishing with an empty block completes the digest. BitConverter's hex has its
                // dashes removed and is compared case-insensitively with the metadata.
                h.TransformFinalBlock(new byte[0], 0, 0);
                var hash = BitConverter.ToString(h.Hash).Replace("-", string.Empty);
                if (!string.Equals(hash, metadata.fileHash, StringComparison.OrdinalIgnoreCase)) throw new IOException("Το συνημμένο δεν πέρασε τον έλεγχο ακεραιότητας.");
                // Flush(true) pushes the data to disk before 100 is reported.
                f.Flush(true); if (progress != null) progress(100);
            }
        }
    }
}
