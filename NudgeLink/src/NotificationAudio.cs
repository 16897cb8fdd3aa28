using System;
using System.IO;
using System.Media;
using System.Text;
using System.Threading;

namespace NudgeLink {
    /// <summary>
    /// The two notification sounds, made in code as 16-bit mono PCM WAV at 22,050 Hz and played
    /// with SoundPlayer. Chat is one short note (B5, 988 Hz, 160 ms); a nudge is a two-note chime
    /// (G5 784 Hz, then C6 1,047 Hz from 130 ms, ringing to 450 ms). Every playback error is
    /// swallowed, so a machine without audio stays silent instead of failing.
    /// </summary>
    internal static class NotificationAudio {
        private const int Rate = 22050;
        private static readonly object gate = new object();
        private static SoundPlayer chatPlayer, nudgePlayer;
        private static int playing;
        public static bool Muted, ChatEnabled = true, NudgeEnabled = true;

        /// <summary>
        /// chat=true plays the chat note when ChatEnabled, chat=false the nudge chime when
        /// NudgeEnabled; Muted silences both. A call while a sound still rings is dropped, so a
        /// burst of three nudges gives one chime, not three in a row.
        /// </summary>
        public static void Play(bool chat) {
            if (Muted || (chat ? !ChatEnabled : !NudgeEnabled)) return;
            // One sound at a time, on a pool thread with PlaySync: Mono's own Play runs two
            // overlapping calls on two threads, which throw from a pool thread or crash in
            // libasound, and both end the process where no catch here can reach.
            if (Interlocked.CompareExchange(ref playing, 1, 0) != 0) return;
            try {
                SoundPlayer player;
                lock (gate) {
                    if (chat) player = chatPlayer ?? (chatPlayer = Player(Wave(new[] { (988.0, 0, 160) })));
                    else player = nudgePlayer ?? (nudgePlayer = Player(Wave(new[] { (784.0, 0, 260), (1047.0, 130, 320) })));
                }
                // Without a sound device Mono's PlaySync never returns and spins; the longest sound
                // is 450 ms, so a stop after 2 s cuts nothing real short.
                ThreadPool.QueueUserWorkItem(delegate {
                    try { using (new Timer(_ => Stop(player), null, 2000, Timeout.Infinite)) player.PlaySync(); } catch { } finally { Volatile.Write(ref playing, 0); }
                });
            } catch { Volatile.Write(ref playing, 0); }
        }

        /// <summary>
        /// Muting also stops a sound that is still ringing.
        /// </summary>
        public static void SetMuted(bool muted) {
            Muted = muted;
            if (muted) lock (gate) { Stop(chatPlayer); Stop(nudgePlayer); }
        }

        /// <summary>
        /// Stops and releases both players; a later Play builds them again.
        /// </summary>
        public static void Dispose() {
            lock (gate) { Release(chatPlayer); Release(nudgePlayer); chatPlayer = nudgePlayer = null; }
        }

        // Each player is built once and kept until Dispose: it loads its stream on the first play
        // and replays the loaded bytes after that.
        private static SoundPlayer Player(byte[] wave) { return new SoundPlayer(new MemoryStream(wave, false)); }
        private static void Stop(SoundPlayer player) { try { if (player != null) player.Stop(); } catch { } }
        private static void Release(SoundPlayer player) {
            if (player == null) return;
            Stop(player);
            try { Stream stream = player.Stream; player.Dispose(); if (stream != null) stream.Dispose(); } catch { }
        }

        /// <summary>
        /// Mixes notes given as (frequency Hz, start ms, length ms) into one WAV. Each note is a sine
        /// with a quarter-strength octave for a bell-like edge, a 6 ms rise and a decay to e^-4.5
        /// (about 1%) at its end, peaking near 30% of full scale. The length is the latest note end:
        /// 130 + 320 = 450 ms gives 22,050 × 0.45 ≈ 9,923 samples, 19,846 data bytes, 19,890 in all.
        /// </summary>
        private static byte[] Wave((double frequency, int start, int length)[] notes) {
            int total = 0;
            foreach (var n in notes) total = Math.Max(total, (int)Math.Ceiling((n.start + n.length) * Rate / 1000.0));
            double[] mix = new double[total];
            foreach (var n in notes) {
                int first = n.start * Rate / 1000, count = n.length * Rate / 1000;
                for (int i = 0; i < count && first + i < total; i++) {
                    double t = (double)i / Rate, seconds = n.length / 1000.0;
                    double envelope = Math.Min(1.0, t / 0.006) * Math.Exp(-4.5 * t / seconds);
                    mix[first + i] += envelope * (Math.Sin(2 * Math.PI * n.frequency * t) + 0.25 * Math.Sin(4 * Math.PI * n.frequency * t)) / 1.25;
                }
            }
            // Overlapping notes can add past 1.0, so the mix is scaled so its peak sits at 0.3.
            double peak = 0;
            foreach (double v in mix) peak = Math.Max(peak, Math.Abs(v));
            double gain = peak > 0 ? 0.3 / peak : 0;
            using (MemoryStream stream = new MemoryStream(44 + total * 2))
            using (BinaryWriter w = new BinaryWriter(stream, Encoding.ASCII)) {
                // The canonical 44-byte header: RIFF size is 36 + data bytes; byte rate 22,050 × 2 = 44,100.
                w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + total * 2); w.Write(Encoding.ASCII.GetBytes("WAVE"));
                w.Write(Encoding.ASCII.GetBytes("fmt ")); w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(Rate); w.Write(Rate * 2); w.Write((short)2); w.Write((short)16);
                w.Write(Encoding.ASCII.GetBytes("data")); w.Write(total * 2);
                // The last 5 ms (110 samples) fade linearly to zero, so the sound ends without a click.
                int fade = Rate / 200;
                for (int i = 0; i < total; i++) {
                    double v = mix[i] * gain * Math.Min(1.0, (double)(total - i) / fade);
                    w.Write((short)Math.Round(v * 32767));
                }
                w.Flush();
                return stream.ToArray();
            }
        }
    }
}
