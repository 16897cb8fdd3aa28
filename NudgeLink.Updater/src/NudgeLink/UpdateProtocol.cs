/*
 * Defines the job handed to the updater and the file rules it relies on. Job directories must be
 * GUID-named children of a fixed per-user updates folder, job files are read only if they are 64
 * KiB or smaller, and a log in that same folder records progress.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace NudgeLink
{
    public class UpdateJob
    {
        public string Target;
        public string Nonce;
        public int ParentId;
        public long ParentStartTicks;
    }

    public static class UpdatePaths
    {
        public static string Root
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "CaldaNex", "NudgeLink", "updates");
            }
        }

        /// <summary>
        /// Accepts only a directory one level below Root whose name is a GUID in 32-digit "N" form;
        /// a nested path fails the parent comparison.
        /// </summary>
        public static string ValidateJobDirectory(string directory)
        {
            string full = Path.GetFullPath(directory);
            string parent = Path.GetDirectoryName(full);
            Guid id;
            if (!String.Equals(parent, Path.GetFullPath(Root), StringComparison.OrdinalIgnoreCase) ||
                !Guid.TryParseExact(Path.GetFileName(full), "N", out id))
                throw new InvalidDataException("Μη έγκυρος φάκελος ενημέρωσης.");
            // An installer running with administrative rights must not follow
            // a user-created directory junction under local AppData.
            if ((File.GetAttributes(full) & FileAttributes.ReparsePoint) != 0)
                throw new InvalidDataException("Μη έγκυρος φάκελος ενημέρωσης.");
            return full;
        }

        public static string ReadSmall(string path)
        {
            if (new FileInfo(path).Length > 65536)
                throw new InvalidDataException("Μη έγκυρο αρχείο ενημέρωσης.");
            return File.ReadAllText(path, Encoding.UTF8);
        }

        public static void Log(string text)
        {
            try
            {
                Directory.CreateDirectory(Root);
                string path = Path.Combine(Root, "updater.log");
                // Past 256 KiB the log is emptied rather than rotated; any logging error is
                // swallowed, so logging never fails an update.
                if (File.Exists(path) && new FileInfo(path).Length > 262144)
                    File.WriteAllText(path, String.Empty);
                File.AppendAllText(path, DateTime.Now.ToString("s") + " " + text + Environment.NewLine);
            }
            catch { }
        }
    }
}
