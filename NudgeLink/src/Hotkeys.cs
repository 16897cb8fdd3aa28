/*
 * Holds the global hotkeys registered for one window handle, keyed by the ids given to
 * RegisterHotKey. Apply replaces the whole set: it validates the new specs and checks them for
 * duplicates, unregisters the old set and registers the new one. If registration fails, it tries
 * to restore the old set. Resolve maps an incoming hotkey id back to its shortcut.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
namespace NudgeLink {
    public sealed class Hotkeys : IDisposable {
        [DllImport("user32.dll", SetLastError = true)] private static extern bool RegisterHotKey(IntPtr window, int id, uint modifiers, uint key);
        [DllImport("user32.dll", SetLastError = true)] private static extern bool UnregisterHotKey(IntPtr window, int id);
        private readonly IntPtr handle; private readonly Dictionary<int, ShortcutSpec> registered = new Dictionary<int, ShortcutSpec>();
        public Hotkeys(IntPtr handle) { this.handle = handle; }
        /// <summary>
        /// Returns a copy so callers cannot change the stored spec. An unknown id gives null.
        /// </summary>
        public ShortcutSpec Resolve(int id) { ShortcutSpec value; return registered.TryGetValue(id, out value) ? value.Copy() : null; }
        public int Count { get { return registered.Count; } }
        public void Clear() { foreach (var id in registered.Keys) UnregisterHotKey(handle, id); registered.Clear(); }
        private void Register(IEnumerable<ShortcutSpec> specs) {
            // Ids start at 200 and go only to enabled specs, in list order, so an id depends on
            // its spec's position.
            int id = 200;
            foreach (var s in specs) {
                s.Validate(); if (!s.Enabled) continue;
                // Bits 1, 2 and 4 match the Alt, Ctrl and Shift flags of RegisterHotKey. 0x4000 is
                // MOD_NOREPEAT, which stops repeated messages while the key is held down.
                if (!RegisterHotKey(handle, id, (uint)(s.Modifiers | 0x4000), (uint)s.Key)) throw new InvalidOperationException("Το " + s.Label + " χρησιμοποιείται ήδη ή δεν είναι διαθέσιμο.");
                registered.Add(id, s.Copy()); id++;
            }
        }
        public void Apply(IEnumerable<ShortcutSpec> source) {
            var candidate = source.Select(x => x.Copy()).ToList();
            var combos = new HashSet<string>();
            foreach (var s in candidate) { s.Validate(); if (s.Enabled && !combos.Add(s.Modifiers + ":" + s.Key)) throw new ArgumentException("Το " + s.Label + " έχει οριστεί δύο φορές."); }
            // The current set is copied before Clear empties the dictionary, so it can be
            // registered again.
            var previous = registered.Values.Select(x => x.Copy()).ToList();
            Clear();
            try { Register(candidate); }
            catch (Exception error) { Clear(); try { Register(previous); } catch (Exception restore) { throw new InvalidOperationException(error.Message + " Δεν επανήλθαν όλες οι προηγούμενες συντομεύσεις: " + restore.Message); } throw; }
        }
        public void Dispose() { Clear(); }
    }
}
