/*
 * Settings data: ShortcutSpec describes one global hotkey that sends fixed text to a peer.
 * AppSettings holds the device identity, sound options, update manifest address and up to 32
 * shortcuts. Both validate themselves and throw on bad data. AppSettings loads from JSON, falls
 * back to an older profile file, and saves through a temp file moved into place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace NudgeLink {
    public class ShortcutSpec {
        /// <summary>
        /// Every new spec gets a fresh GUID as Id, and PeerId must also be a GUID to pass Validate.
        /// </summary>
        public string Id = Guid.NewGuid().ToString(), PeerId, PeerName, Text;
        /// <summary>
        /// Modifiers is a bit set with 1 Alt, 2 Ctrl and 4 Shift, so the default 3 with F11 means
        /// Ctrl+Alt+F11.
        /// </summary>
        public int Modifiers = 3, Key = (int)Keys.F11;
        public bool Enabled = true;
        /// <summary>
        /// A memberwise copy is enough because every field is a string, int or bool.
        /// </summary>
        public ShortcutSpec Copy() { return (ShortcutSpec)MemberwiseClone(); }
        /// <summary>
        /// Example: Modifiers 6 with Key A gives "Ctrl+Shift+A".
        /// </summary>
        public string Label { get { return ((Modifiers & 2) != 0 ? "Ctrl+" : "") + ((Modifiers & 1) != 0 ? "Alt+" : "") + ((Modifiers & 4) != 0 ? "Shift+" : "") + ((Keys)Key).ToString(); } }
        public override string ToString() { return (Enabled ? "" : "[off] ") + Label + "   →   " + PeerName; }
        public void Validate() {
            Guid id; if (!Guid.TryParse(Id, out id) || !Guid.TryParse(PeerId, out id)) throw new ArgumentException("Διάλεξε παραλήπτη.");
            if (string.IsNullOrWhiteSpace(PeerName)) throw new ArgumentException("Διάλεξε παραλήπτη.");
            if (string.IsNullOrWhiteSpace(Text) || Text.Length > 300) throw new ArgumentException("Γράψε μήνυμα έως 300 χαρακτήρες.");
            if (Modifiers < 0 || Modifiers > 7) throw new ArgumentException("Μη έγκυρος συνδυασμός.");
            if ((Keys)Key == Keys.F12) throw new ArgumentException("Το F12 δεσμεύεται από τα Windows. Διάλεξε π.χ. Ctrl+Alt+F11.");
            // F1–F11 are allowed with any modifiers, even none. A–Z and 0–9 need
            // Ctrl or Alt, since Shift alone is not enough.
            bool functionKey = Key >= (int)Keys.F1 && Key <= (int)Keys.F11;
            bool standard = (Key >= (int)Keys.A && Key <= (int)Keys.Z) || (Key >= (int)Keys.D0 && Key <= (int)Keys.D9);
            // (Modifiers & 3) == 0 means neither Ctrl nor Alt. Shift+A (4, A) fails, Alt+5 (1, D5)
            // passes and a bare F5 passes. Keys outside both ranges fail whatever the modifiers.
            if (!functionKey && (!standard || (Modifiers & 3) == 0)) throw new ArgumentException("Χρησιμοποίησε F1–F11 ή γράμμα/αριθμό με Ctrl ή Alt.");
        }
    }

    public class AppSettings {
        public int Version = 2; public string DeviceId = Guid.NewGuid().ToString(), Name = "";
        public string UpdateManifestUrl = ""; public bool ChatSound = true, NudgeSound = true, Muted = false;
        public List<ShortcutSpec> Shortcuts = new List<ShortcutSpec>();
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool MoveFileEx(string source, string destination, int flags);
        public static string DefaultPath { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CaldaNex", "NudgeLink", "settings.json"); } }
        /// <summary>
        /// The update URL is checked only when it is set. Names may be up to 40 characters.
        /// Shortcut ids must be unique, and only enabled shortcuts must have distinct combos, so
        /// disabled ones may share one.
        /// </summary>
        public void Validate() {
            if (!string.IsNullOrEmpty(UpdateManifestUrl)) UpdateContract.Https(UpdateManifestUrl);
            Guid id;
            if (!Guid.TryParse(DeviceId, out id)) throw new InvalidDataException("Μη έγκυρο ID ρυθμίσεων.");
            if (Name == null || Name.Length > 40 || Shortcuts == null || Shortcuts.Count > 32) throw new InvalidDataException("Μη έγκυρες ρυθμίσεις.");
            var combos = new HashSet<string>(); var ids = new HashSet<string>();
            foreach (var s in Shortcuts) {
                if (s == null) throw new InvalidDataException("Μη έγκυρη συντόμευση.");
                s.Validate();
                if (!ids.Add(s.Id)) throw new ArgumentException("Διπλό ID συντόμευσης.");
                if (s.Enabled && !combos.Add(s.Modifiers + ":" + s.Key)) throw new ArgumentException("Το " + s.Label + " έχει οριστεί δύο φορές.");
            }
        }
        public static AppSettings Load(string path) {
            // A file that deserializes to null or fails Validate throws instead of falling back to
            // defaults.
            if (File.Exists(path)) { var loaded = new JavaScriptSerializer().Deserialize<AppSettings>(File.ReadAllText(path, Encoding.UTF8)); if (loaded == null) throw new InvalidDataException("Κενό αρχείο ρυθμίσεων."); loaded.Validate(); return loaded; }
            var legacy = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CaldaNex", "LanNudge", "profile.txt");
            var s = new AppSettings();
            // With no settings file, the older profile's first line becomes the device id if it
            // parses as a GUID, and its second line becomes the name cut to 40 characters.
            // Otherwise fresh defaults are returned.
            if (File.Exists(legacy)) { var old = File.ReadAllLines(legacy, Encoding.UTF8); Guid oldId; if (old.Length >= 2 && Guid.TryParse(old[0], out oldId)) { s.DeviceId = old[0]; s.Name = Wire.Clean(old[1], 40); } }
            return s;
        }
        public void Save(string path) {
            Validate();
            var dir = Path.GetDirectoryName(path); Directory.CreateDirectory(dir);
            // A unique temp name beside the target keeps the final move on the same volume.
            var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try {
                File.WriteAllText(temp, new JavaScriptSerializer().Serialize(this), new UTF8Encoding(false));
                // 0x1 | 0x8 are MOVEFILE_REPLACE_EXISTING and MOVEFILE_WRITE_THROUGH: the move
                // replaces the old file and returns only once it is flushed. The finally removes
                // the temp file if the move did not happen.
                if (!MoveFileEx(temp, path, 0x1 | 0x8)) throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error(), "Δεν αποθηκεύτηκαν οι ρυθμίσεις.");
            } finally { if (File.Exists(temp)) File.Delete(temp); }
        }
    }
}
