/*
 * Manages the per-user Run registry value that starts the app at logon with --startup, and keeps a
 * small startup log. Enabling first copies the running executable into an app folder beside the
 * settings file, so the entry points at a fixed path. Disabling only removes the value.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;
namespace NudgeLink {
    internal static class StartupRegistration {
        private const string KeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run", ValueName = "CaldaNex.NudgeLink";
        /// <summary>
        /// True only when the value exists and is a string.
        /// </summary>
        public static bool Enabled { get { using (var key = Registry.CurrentUser.OpenSubKey(KeyPath)) return key != null && key.GetValue(ValueName) is string; } }
        public static string InstalledPath { get { return Path.Combine(Path.GetDirectoryName(AppSettings.DefaultPath), "app", "NudgeLink.exe"); } }
        public static void SetEnabled(bool enabled) {
            if (enabled) {
                string installed = InstalledPath;
                // The copy is skipped when already running from the installed path, since copying
                // a file onto itself would fail.
                if (!string.Equals(Path.GetFullPath(Application.ExecutablePath), Path.GetFullPath(installed), StringComparison.OrdinalIgnoreCase)) {
                    Directory.CreateDirectory(Path.GetDirectoryName(installed));
                    string copy = installed + ".tmp";
                    // The executable goes to a .tmp file first, then File.Replace swaps it in, or
                    // it is moved into place when there is no installed copy yet. The finally
                    // removes a leftover temp.
                    try { File.Copy(Application.ExecutablePath, copy, true); if (File.Exists(installed)) File.Replace(copy, installed, null); else File.Move(copy, installed); }
                    finally { if (File.Exists(copy)) File.Delete(copy); }
                }
            }
            using (var key = Registry.CurrentUser.CreateSubKey(KeyPath)) {
                if (key == null) throw new IOException("Δεν υπάρχει πρόσβαση στις ρυθμίσεις εκκίνησης.");
                // The path is quoted so that spaces in the profile folder survive.
                if (enabled) key.SetValue(ValueName, "\"" + InstalledPath + "\" --startup", RegistryValueKind.String);
                else key.DeleteValue(ValueName, false);
            }
        }

        /// <summary>
        /// Any failure is swallowed, so logging can never stop startup or the caller.
        /// </summary>
        public static void Log(string text)
        {
            try
            {
                string path = Path.Combine(Path.GetDirectoryName(AppSettings.DefaultPath), "startup.log");
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // Past 262144 bytes (256 KB) the log is copied to .previous and then emptied,
                // which keeps at most the current log and one earlier one.
                if (File.Exists(path) && new FileInfo(path).Length > 262144) File.Copy(path, path + ".previous", true);
                if (File.Exists(path) && new FileInfo(path).Length > 262144) File.WriteAllText(path, string.Empty);
                File.AppendAllText(path, DateTime.Now.ToString("s") + " " + text + Environment.NewLine);
            }
            catch { }
        }
    }
}
