/*
 * Entry point that picks a mode from the command line: a self-test, rendering preview images, a
 * one-shot send of a nudge to a peer found on the network, or the normal application. The normal
 * mode allows a single instance per session through a named mutex. When started after an update,
 * it confirms the update once the main window is shown. Exit codes report the outcome: 0 success,
 * 1 failure, 2 bad arguments, and for --send, 3 when no peer matches, 4 when several match and 5
 * on error.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace NudgeLink {
    internal static class Program {
        [STAThread]
        private static int Main(string[] args) {
            Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
            // The test result, or the exception text, is written to the optional second argument.
            if (args.Length > 0 && args[0] == "--self-test") try { var result = Tests.Run(); if (args.Length > 1) File.WriteAllText(args[1], result, Encoding.UTF8); return 0; } catch (Exception error) { if (args.Length > 1) File.WriteAllText(args[1], error.ToString(), Encoding.UTF8); return 1; }
            // On failure the error goes to a file named after the requested image path with
            // .error.txt appended.
            if (args.Length == 2 && args[0] == "--render-preview") { try { Render(args[1]); return 0; } catch (Exception e) { File.WriteAllText(args[1] + ".error.txt", e.ToString()); return 1; } }
            if (args.Length > 0 && args[0] == "--send") return Command(args);
            bool updateStart = args.Length == 3 && args[0] == "--updated";
            bool startup = args.Length == 1 && args[0] == "--startup";
            if (startup) StartupRegistration.Log("Startup invoked: " + Application.ExecutablePath);
            // Only no arguments, --startup alone, or --updated followed by exactly two values
            // reach the UI. Anything else exits with 2.
            if (args.Length != 0 && !startup && !updateStart) return 2;
            // The Local\ prefix scopes the mutex to the current session. Holding it for the whole
            // using block keeps a second start from opening another window.
            bool created; using (new Mutex(true, @"Local\CaldaNex-NudgeLink-v2", out created)) {
                // A duplicate launched with --startup exits quietly, while a manual start gets a
                // message box.
                if (!created) { if (!startup) MessageBox.Show("Το NudgeLink τρέχει ήδη δίπλα στο ρολόι.", "NudgeLink"); return 0; }
                try {
                    using (var main = new MainWindow(false, startup)) {
                        // Runs after the window is shown, with the two values that followed
                        // --updated. If the Run entry exists, SetEnabled(true) refreshes the
                        // installed copy it points to. A failed confirmation is logged and forces
                        // the window to exit.
                        if (updateStart) main.Shown += delegate {
                            try {
                                UpdateClient.Ready(args[1], args[2]);
                                if (StartupRegistration.Enabled) {
                                    try { StartupRegistration.SetEnabled(true); }
                                    catch (Exception startupError) { StartupRegistration.Log("Startup copy update: " + startupError.Message); }
                                }
                            } catch (Exception error) { UpdatePaths.Log("Ready confirmation failed: " + error); main.ForceExitAfterUpdateFailure(); }
                        };
                        Application.Run(main);
                    }
                    return 0;
                } catch (Exception error) { StartupRegistration.Log(error.ToString()); MessageBox.Show("Το NudgeLink δεν ξεκίνησε.\n\n" + error.Message + "\n\nΟι υπάρχουσες ρυθμίσεις δεν διαγράφηκαν.", "NudgeLink", MessageBoxButtons.OK, MessageBoxIcon.Error); return 1; }
            }
        }
        private static int Command(string[] args) {
            if (args.Length != 3) return 2;
            // A peer matches on exact id or on case-insensitive name. The text is cut to 300
            // characters by Wire.Clean. Any exception becomes exit code 5.
            try { var peers = Node.Discover(2500).Where(p => p.Id == args[1] || string.Equals(p.Name, args[1], StringComparison.OrdinalIgnoreCase)).ToArray(); if (peers.Length == 0) return 3; if (peers.Length > 1) return 4; Node.Exchange(peers[0], new Packet { kind = "nudge", id = Guid.NewGuid().ToString(), name = "Macro Deck", text = Wire.Clean(args[2], 300) }, null, null); return 0; } catch { return 5; }
        }
        /// <summary>
        /// Writes the icon as .ico beside path, then draws the main window and a sample nudge popup
        /// onto a 1080×660 PNG sheet at path. The shortcuts list and the editor are saved beside it
        /// as .shortcuts.png and .editor.png. Windows are shown at zero opacity, and DoEvents lets
        /// them lay out before DrawToBitmap.
        /// </summary>
        private static void Render(string path) {
            using (var icon = Theme.Icon()) { using (var fs = File.Create(Path.ChangeExtension(path, "ico"))) icon.Save(fs); }
            using (var window = new MainWindow(true, false)) using (var nudge = new NudgePopup(new IncomingNudge { Sender = new Peer { Name = "Αποθήκη" }, Text = "Έλα λίγο στο γραφείο." }, null, true)) {
                window.Opacity = 0; nudge.Opacity = 0; window.ShowInTaskbar = false; window.Show(); nudge.Show(); Application.DoEvents();
                using (var main = new Bitmap(window.Width, window.Height)) using (var popup = new Bitmap(nudge.Width, nudge.Height)) {
                    window.DrawToBitmap(main, new Rectangle(Point.Empty, main.Size)); nudge.DrawToBitmap(popup, new Rectangle(Point.Empty, popup.Size));
                    using (var sheet = new Bitmap(1080, 660)) { using (var g = Graphics.FromImage(sheet)) { g.Clear(Color.FromArgb(45, 48, 51)); g.DrawImageUnscaled(main, 30, 36); g.DrawImageUnscaled(popup, 650, 190); } sheet.Save(path, ImageFormat.Png); }
                }
            }
            var preview = new ShortcutSpec { PeerId = Guid.NewGuid().ToString(), PeerName = "Αποθήκη", Text = "Παραγγελίες στο ασανσέρ" };
            using (var shortcuts = new ShortcutsWindow(new List<ShortcutSpec> { preview }, new Peer[0], _ => null)) { shortcuts.Opacity = 0; shortcuts.ShowInTaskbar = false; shortcuts.Show(); Application.DoEvents(); using (var bitmap = new Bitmap(shortcuts.Width, shortcuts.Height)) { shortcuts.DrawToBitmap(bitmap, new Rectangle(Point.Empty, bitmap.Size)); bitmap.Save(Path.ChangeExtension(path, "shortcuts.png"), ImageFormat.Png); } }
            using (var editor = new ShortcutEditor(preview, new Peer[0])) { editor.Opacity = 0; editor.ShowInTaskbar = false; editor.Show(); Application.DoEvents(); using (var bitmap = new Bitmap(editor.Width, editor.Height)) { editor.DrawToBitmap(bitmap, new Rectangle(Point.Empty, bitmap.Size)); bitmap.Save(Path.ChangeExtension(path, "editor.png"), ImageFormat.Png); } }
        }
    }
}
