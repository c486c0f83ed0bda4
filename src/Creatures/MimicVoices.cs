using System;
using System.Collections.Generic;

namespace Husk.Creatures
{
    /// <summary>
    /// The mimic talks in the voice of the player whose skin it wears (owner, 2026-11-18). Every player's
    /// voice frames are handed in as they arrive, stay in the server's own memory only (never written to
    /// disk), and are cut into short phrases at times of silence; the clearest phrases are kept and one is
    /// picked when the mimic wants to say something.
    /// </summary>
    public class MimicVoices
    {
        public const float FrameSeconds = 0.02f;          // one Opus frame of voice (960 samples at 48 kHz)
        const byte Opus = 2;                              // the codec byte an Opus frame starts with
        public const float PauseSeconds = 0.25f;          // a pause between spoken phrases inside one clip

        /// <summary>
        /// frames and pauses run in step: pauses[i] is the gap, in frames, held before frames[i],
        /// and the first is always 0.
        /// </summary>
        public class Clip
        {
            public readonly List<byte[]> frames = new List<byte[]>();
            /// <summary>
            /// The ends are trimmed before this is counted, so only silent frames inside the phrase
            /// lower it.
            /// </summary>
            public float clarity;                          // voiced frames / all frames
            public int heardOrder;
            // owner, 2026-11-21: a phrase keeps the pauses said inside it, one entry a frame
            // (per-syllable pauses lost the sentences' own rhythm). 0 between frames spoken together.
            public readonly List<byte> pauses = new List<byte>();

            /// <summary>
            /// Each pause counts at most 15 frames (0.3 seconds) here, though up to 255 is stored.
            /// Example: 100 frames and one pause of 20 give (100 + 15) × 0.02 = 2.3 seconds.
            /// </summary>
            public float Seconds
            {
                get
                {
                    int f = frames.Count;
                    foreach (byte p in pauses) f += Math.Min(15, (int)p);
                    return f * FrameSeconds;
                }
            }
        }

        readonly MimicTuning tuning;
        readonly Random random;
        /// <summary>
        /// Numbers each kept phrase in turn; breaks clarity ties when phrases are dropped.
        /// </summary>
        int heard;

        readonly Dictionary<ulong, List<Clip>> clips = new Dictionary<ulong, List<Clip>>();
        /// <summary>
        /// open and openPauses are always added and removed together for a player.
        /// </summary>
        readonly Dictionary<ulong, List<byte[]>> open = new Dictionary<ulong, List<byte[]>>();
        readonly Dictionary<ulong, List<byte>> openPauses = new Dictionary<ulong, List<byte>>();
        readonly Dictionary<ulong, float> lastHeard = new Dictionary<ulong, float>();
        readonly Dictionary<ulong, Clip> lastSaid = new Dictionary<ulong, Clip>();
        /// <summary>
        /// Reused by every Tick, so closing quiet players allocates no new list.
        /// </summary>
        readonly List<ulong> quiet = new List<ulong>();

        /// <summary>
        /// With the default seed every run draws the same sequence of picks.
        /// </summary>
        public MimicVoices(MimicTuning tuning, int seed = 7) { this.tuning = tuning; random = new Random(seed); }

        /// <summary>
        /// 4.0 seconds gives 200 frames; truncated, and never below 1.
        /// </summary>
        int MaxFrames => Math.Max(1, (int)(tuning.maxClipSeconds / FrameSeconds));
        int MinFrames => Math.Max(1, (int)(tuning.minClipSeconds / FrameSeconds));

        /// <summary>
        /// Frames under 2 bytes are silent. A frame that does not start with the Opus byte never
        /// is, however small.
        /// </summary>
        public bool IsSilent(byte[] frame) =>
            frame == null || frame.Length < 2 || (frame[0] == Opus && frame.Length - 1 <= tuning.silentFrameBytes);

        /// <summary>One voice frame from a player, timed by when it arrived.</summary>
        public void Heard(ulong player, byte[] frame, float now)
        {
            // An empty frame is dropped before lastHeard is touched, so it does not count as
            // speech.
            if (frame == null || frame.Length == 0) return;
            // owner, 2026-11-21: a gap longer than a pause but shorter than the clip gap is a
            // pause inside the phrase, kept in whole frames so it is played back as it was said.
            byte pause = 0;
            // Example: a 0.30-second gap stores round(15) - 1 = 14 frames of pause; the 1 taken
            // off is the arriving frame's own 20 milliseconds. Gaps of 0.25 or less store 0, and
            // gaps over clipGapSeconds start a new phrase instead.
            if (lastHeard.TryGetValue(player, out float lastAt))
            {
                // Closed before the new frame is added, so that frame opens the next phrase with
                // no pause.
                if (now - lastAt > tuning.clipGapSeconds) Close(player);
                else if (now - lastAt > PauseSeconds)
                    pause = (byte)Math.Min(255, (int)Math.Round((now - lastAt) / FrameSeconds) - 1);
            }
            lastHeard[player] = now;
            if (!open.TryGetValue(player, out List<byte[]> current))
            {
                current = new List<byte[]>();
                open[player] = current;
                openPauses[player] = new List<byte>();
            }
            // A phrase that never pauses at all is cut into pieces rather than held open for ever.
            if (current.Count >= MaxFrames)
            {
                Close(player);
                current = new List<byte[]>();
                open[player] = current;
                openPauses[player] = new List<byte>();
                pause = 0;
            }
            // Copied, so a caller that reuses its buffer cannot change a stored frame.
            current.Add((byte[])frame.Clone());
            openPauses[player].Add(pause);
        }

        /// <summary>Close the phrase a player finished with, once their silence is long enough.</summary>
        public void Tick(float now)
        {
            // lastHeard keeps the player after Close. A later frame sees the long gap and calls
            // Close again, which then does nothing.
            quiet.Clear();
            foreach (KeyValuePair<ulong, float> e in lastHeard)
                if (now - e.Value > tuning.clipGapSeconds && open.ContainsKey(e.Key)) quiet.Add(e.Key);
            for (int i = 0; i < quiet.Count; i++) Close(quiet[i]);
        }

        void Close(ulong player)
        {
            // Returning when nothing is open means a second Close does nothing.
            if (!open.TryGetValue(player, out List<byte[]> current)) return;
            open.Remove(player);
            openPauses.TryGetValue(player, out List<byte> pauses);
            openPauses.Remove(player);

            // Trim the silence from both ends; only silent frames are trimmed, so a phrase never loses its own words.
            int start = 0;
            while (start < current.Count && IsSilent(current[start])) start++;
            int end = current.Count;
            while (end > start && IsSilent(current[end - 1])) end--;
            // Dropped without taking a heardOrder number.
            if (end - start < MinFrames) return;       // a cough is not a word

            var clip = new Clip { heardOrder = heard++ };
            int voiced = 0;
            for (int i = start; i < end; i++)
            {
                clip.frames.Add(current[i]);
                // A pause is only between frames spoken together; the first frame kept carries none of the
                // silence that was trimmed off before it.
                clip.pauses.Add(i == start || pauses == null || i >= pauses.Count ? (byte)0 : pauses[i]);
                if (!IsSilent(current[i])) voiced++;
            }
            // frames.Count is at least MinFrames, itself at least 1, so there is no division by
            // zero. Both trimmed ends are voiced.
            clip.clarity = (float)voiced / clip.frames.Count;

            if (!clips.TryGetValue(player, out List<Clip> mine))
            {
                mine = new List<Clip>();
                clips[player] = mine;
            }
            mine.Add(clip);

            // Only the clearest are kept; of equals, the oldest goes first.
            int cap = Math.Max(1, tuning.clipsPerPlayer);
            // The new phrase can be the one removed if it is the least clear. On a tie the older
            // one goes, so the new one stays.
            while (mine.Count > cap)
            {
                int worst = 0;
                for (int i = 1; i < mine.Count; i++)
                    if (mine[i].clarity < mine[worst].clarity ||
                        (mine[i].clarity == mine[worst].clarity && mine[i].heardOrder < mine[worst].heardOrder)) worst = i;
                mine.RemoveAt(worst);
            }
        }

        public int ClipCount(ulong player) => clips.TryGetValue(player, out List<Clip> mine) ? mine.Count : 0;

        /// <summary>Every phrase kept of a player.</summary>
        public IReadOnlyList<Clip> ClipsOf(ulong player)
        {
            // The live list: later phrases and removals show through it.
            if (!clips.TryGetValue(player, out List<Clip> mine)) return new Clip[0];
            return mine;
        }

        /// <summary>A phrase of that player's own voice, not the one just said unless it is the only one; null if none.</summary>
        public Clip Pick(ulong player, bool asAnswer = false)
        {
            if (!clips.TryGetValue(player, out List<Clip> mine) || mine.Count == 0) return null;
            // If the last phrase said has since been removed, nothing is excluded.
            lastSaid.TryGetValue(player, out Clip avoid);
            List<Clip> pool = new List<Clip>();
            foreach (Clip c in mine) if (c != avoid || mine.Count == 1) pool.Add(c);

            Clip pick;
            if (asAnswer)
            {
                // A reply is drawn by length (weighted by its square), so the longer phrases come most often;
                // a line of its own is drawn evenly.
                float total = 0f;
                // Example: phrases of 1 and 3 seconds weigh 1 and 9, so the 3-second one comes
                // nine times in ten.
                foreach (Clip c in pool) total += c.Seconds * c.Seconds;
                float r = (float)random.NextDouble() * total;
                // Stands when rounding leaves r just above 0 after the loop.
                pick = pool[pool.Count - 1];
                foreach (Clip c in pool)
                {
                    r -= c.Seconds * c.Seconds;
                    if (r <= 0f) { pick = c; break; }
                }
            }
            else pick = pool[random.Next(pool.Count)];
            lastSaid[player] = pick;
            return pick;
        }

        /// <summary>A player's id changed: their phrases go with them.</summary>
        public void Renamed(ulong from, ulong to)
        {
            if (from == to) return;
            // The open phrase is kept under the old id first, then moved. Phrases already under
            // the new id are replaced, and lastHeard and lastSaid start afresh for it.
            Close(from);
            if (clips.TryGetValue(from, out List<Clip> mine))
            {
                clips.Remove(from);
                clips[to] = mine;
            }
            lastHeard.Remove(from);
            lastSaid.Remove(from);
        }

        public void Forget(ulong player)
        {
            // An open phrase is dropped unkept, unlike in Renamed.
            clips.Remove(player); open.Remove(player); lastHeard.Remove(player); lastSaid.Remove(player);
            openPauses.Remove(player);
        }

        public void Clear()
        {
            clips.Clear(); open.Clear(); openPauses.Clear(); lastHeard.Clear(); lastSaid.Clear();
        }
    }
}
