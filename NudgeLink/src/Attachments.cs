using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace NudgeLink
{
    /// <summary>
    /// The attachments folder beside the settings file: Node keeps received files under
    /// received/&lt;guid&gt;/, one folder per transfer, and the demo chat copies picked files under
    /// demo/, which is emptied at exit.
    /// </summary>
    internal static class AttachmentFiles
    {
        public static string Root { get { return Path.Combine(Path.GetDirectoryName(AppSettings.DefaultPath), "attachments"); } }

        private static string Demo { get { return Path.Combine(Root, "demo"); } }

        // Windows refuses these characters in names whatever the local file system allows; Mono
        // lists only '\0' and '/' as invalid, so the set is spelled out.
        private static readonly char[] Invalid = "<>:\"/\\|?*".ToCharArray();

        // Device names are reserved with any extension: "con.txt" opens the console on Windows.
        private static readonly Regex Reserved = new Regex(@"^(CON|PRN|AUX|NUL|CONIN\$|CONOUT\$|COM[0-9¹²³]|LPT[0-9¹²³])(\..*)?$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// A name that is safe on Windows: the last path segment, without control or invalid
        /// characters, without trailing dots or spaces, never a device name, at most 100
        /// characters with the extension kept, never empty. Examples: "..\\..\\evil.exe" gives
        /// "evil.exe", "a:b?.txt" gives "a_b_.txt", "CON.txt" gives "_CON.txt", ". ." gives
        /// "συνημμένο". 100 keeps received/&lt;32 hex&gt;/name under the 260-character path limit
        /// of .NET Framework with a typical profile folder.
        /// </summary>
        public static string SafeName(string name)
        {
            string value = name ?? string.Empty;
            int slash = value.LastIndexOfAny(new[] { '/', '\\' });
            if (slash >= 0) value = value.Substring(slash + 1);
            StringBuilder b = new StringBuilder(value.Length);
            foreach (char c in value) b.Append(c < 32 || c == 127 || Array.IndexOf(Invalid, c) >= 0 ? '_' : c);
            value = b.ToString().Trim().TrimEnd('.', ' ');
            if (value.Length > 100)
            {
                // The extension survives the cut when it is short, e.g. a 140-character name
                // ending ".pdf" becomes 96 characters plus ".pdf".
                string extension = Path.GetExtension(value);
                if (extension.Length > 16) extension = string.Empty;
                int keep = 100 - extension.Length;
                // A cut between the halves of a surrogate pair would leave half an emoji.
                if (char.IsHighSurrogate(value[keep - 1])) keep--;
                value = value.Substring(0, keep).TrimEnd('.', ' ') + extension;
            }
            if (value.Trim('.', ' ', '_').Length == 0) return "συνημμένο";
            return Reserved.IsMatch(value) ? "_" + value : value;
        }

        /// <summary>
        /// SHA-256 of the file as 64 lowercase hex digits, the form updates are checked with;
        /// AttachmentWire compares it ignoring case.
        /// </summary>
        public static string Hash(string path)
        {
            return UpdateContract.Hash(path);
        }

        private static readonly NumberFormatInfo Greek = new NumberFormatInfo { NumberDecimalSeparator = "," };

        /// <summary>
        /// Binary units with a Greek decimal comma: 900 gives "900 B", 1536 gives "1,5 KB",
        /// 20971520 gives "20 MB".
        /// </summary>
        public static string SizeLabel(long bytes)
        {
            if (bytes < 1024) return Math.Max(0, bytes) + " B";
            if (bytes < 1048576) return (bytes / 1024.0).ToString("0.#", Greek) + " KB";
            if (bytes < 1073741824) return (bytes / 1048576.0).ToString("0.#", Greek) + " MB";
            return (bytes / 1073741824.0).ToString("0.#", Greek) + " GB";
        }

        /// <summary>
        /// Deletes a file that arrived again under a known message id, and its transfer folder once
        /// empty. Any path outside Root/received is left alone, as are folders other than a direct
        /// child of received.
        /// </summary>
        public static void DeleteReceivedDuplicate(string path)
        {
            if (string.IsNullOrEmpty(path)) return;
            try
            {
                string received = Path.GetFullPath(Path.Combine(Root, "received"));
                string full = Path.GetFullPath(path);
                // Compared ignoring case, as Windows treats paths; GetFullPath has already folded
                // any ".." away.
                if (!full.StartsWith(received + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return;
                if (File.Exists(full)) File.Delete(full);
                string folder = Path.GetDirectoryName(full);
                if (string.Equals(Path.GetDirectoryName(folder), received, StringComparison.OrdinalIgnoreCase)
                    && Directory.Exists(folder) && !Directory.EnumerateFileSystemEntries(folder).Any())
                    Directory.Delete(folder);
            }
            // This runs while a sender waits for its answer; a file that cannot go now only
            // costs space.
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        /// <summary>
        /// Copies a file picked in the demo chat to demo/&lt;guid&gt;/, so the demo message can show
        /// it as an attachment and the copy goes at exit. The same 20 MB limit as a real send.
        /// </summary>
        public static string CopyForDemo(string path)
        {
            FileInfo source = new FileInfo(path);
            if (!source.Exists || source.Length > 20971520L) throw new IOException("Το αρχείο δεν βρέθηκε ή ξεπερνά τα 20 MB.");
            string folder = Path.Combine(Demo, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string target = Path.Combine(folder, SafeName(source.Name));
            File.Copy(source.FullName, target);
            return target;
        }

        /// <summary>
        /// Empties the demo part at exit. A copy still open in another program stays until the
        /// next exit.
        /// </summary>
        public static void CleanupDemo()
        {
            try { if (Directory.Exists(Demo)) Directory.Delete(Demo, true); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    internal static class ImageAttachments
    {
        // GDI+ decodes these; a ".webp" file is still a file, shown without a thumbnail.
        private static readonly string[] Extensions = { ".png", ".jpg", ".jpeg", ".gif", ".bmp" };

        /// <summary>
        /// True for an attachment that is still on disk and has an image extension, so a bubble
        /// reserves room for a thumbnail only when one can be drawn.
        /// </summary>
        public static bool IsImage(ChatMessage message)
        {
            if (message == null || string.IsNullOrEmpty(message.AttachmentPath)) return false;
            string extension = Path.GetExtension(message.AttachmentPath).ToLowerInvariant();
            return Extensions.Contains(extension) && File.Exists(message.AttachmentPath);
        }

        /// <summary>
        /// A new bitmap that fits inside max without enlarging, or null when the file is not a
        /// readable image. The file is read into memory first and never held open, so it can be
        /// moved, deleted or saved over while shown. A 4000×3000 photo in 248×142 gives 189×142.
        /// Images over 50 megapixels are skipped, since decoding them needs hundreds of MB.
        /// </summary>
        public static Bitmap Thumbnail(string path, Size max)
        {
            try
            {
                using (MemoryStream stream = new MemoryStream(File.ReadAllBytes(path)))
                using (Image image = Image.FromStream(stream, false, false))
                {
                    if ((long)image.Width * image.Height > 50000000L || max.Width <= 0 || max.Height <= 0) return null;
                    float factor = Math.Min(1f, Math.Min((float)max.Width / image.Width, (float)max.Height / image.Height));
                    Bitmap result = new Bitmap(Math.Max(1, (int)(image.Width * factor)), Math.Max(1, (int)(image.Height * factor)));
                    using (Graphics g = Graphics.FromImage(result))
                    {
                        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                        g.DrawImage(image, new Rectangle(Point.Empty, result.Size));
                    }
                    return result;
                }
            }
            catch (Exception) { return null; }
        }
    }
}
