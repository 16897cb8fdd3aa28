/*
 * Shell actions for the attachment of a chat message: open it with the program Windows associates
 * with it, show it selected in Explorer, or copy it to a place the user picks. Each action checks
 * the message and its attachment path first. Problems appear in a message box and are not thrown,
 * and OpenFolder returns silently when there is no path.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace NudgeLink
{
    internal static class AttachmentActions
    {
        public static void Open(ChatMessage message)
        {
            if (message == null || string.IsNullOrEmpty(message.AttachmentPath) || !File.Exists(message.AttachmentPath)) { MessageBox.Show("Το συνημμένο δεν είναι διαθέσιμο.", "NudgeLink"); return; }
            // UseShellExecute makes the shell open the path through its file association instead
            // of starting it as an executable.
            try { Process.Start(new ProcessStartInfo(message.AttachmentPath) { UseShellExecute = true }); }
            catch (Exception ex) { MessageBox.Show("Δεν άνοιξε το συνημμένο.\n" + ex.Message, "NudgeLink"); }
        }

        public static void OpenFolder(ChatMessage message)
        {
            if (message == null || string.IsNullOrEmpty(message.AttachmentPath)) return;
            // Only the folder is checked here, not the file. A missing folder is raised as an
            // exception so it reaches the same message box. The path is quoted after /select so
            // that spaces in it survive.
            try { string folder = Path.GetDirectoryName(message.AttachmentPath); if (!Directory.Exists(folder)) throw new IOException("Ο φάκελος δεν είναι διαθέσιμος."); Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + message.AttachmentPath + "\"") { UseShellExecute = true }); }
            catch (Exception ex) { MessageBox.Show(ex.Message, "NudgeLink"); }
        }

        public static void Save(ChatMessage message)
        {
            if (message == null || string.IsNullOrEmpty(message.AttachmentPath) || !File.Exists(message.AttachmentPath)) { MessageBox.Show("Το συνημμένο δεν είναι διαθέσιμο.", "NudgeLink"); return; }
            // The suggested name comes from the message's file name passed through
            // AttachmentFiles.SafeName, not from the stored path.
            using (var dialog = new SaveFileDialog { FileName = AttachmentFiles.SafeName(message.FileName), Title = "Αποθήκευση συνημμένου", OverwritePrompt = true })
            {
                if (dialog.ShowDialog() != DialogResult.OK) return;
                // Full paths are compared case-insensitively, as Windows paths are, so choosing
                // the stored file itself does nothing instead of copying a file onto itself.
                try { if (!string.Equals(Path.GetFullPath(dialog.FileName), Path.GetFullPath(message.AttachmentPath), StringComparison.OrdinalIgnoreCase)) File.Copy(message.AttachmentPath, dialog.FileName, true); }
                catch (Exception ex) { MessageBox.Show(ex.Message, "NudgeLink"); }
            }
        }
    }
}
