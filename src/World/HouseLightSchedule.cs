using System.Collections.Generic;
using UnityEngine;

namespace Husk.World
{
    /// <summary>
    /// The house's ceiling lights: each room's own ceiling light comes and
    /// goes, on its own, for tens of seconds to a minute each, with a short
    /// flicker at each change. (Owner's call: on 30-60 s, off
    /// 15-30 s, a textured short flicker to each change.)
    ///
    /// What is random is each light's own stretch: the length of each state
    /// run and of each change's flicker, drawn from a stream made for that
    /// room and that run's seed. Every machine works the same schedule out
    /// for itself, so nothing has to be sent.
    /// </summary>
    public sealed class HouseLightSchedule
    {
        /// <summary>The numbers the schedule is drawn from, so a tuning asset can
        /// move them. Defaults are the owner's own pick.</summary>
        public struct Numbers
        {
            /// <summary>
            /// Tuning always passes max &gt;= min. Lerp clamps its fraction, so the draws stay
            /// inside the pair.
            /// </summary>
            public float onMin, onMax;       // seconds a light stays on, drawn each run of the schedule
            public float offMin, offMax;     // seconds a light stays off
            public float flickerMin, flickerMax; // the textured bit at each change
            public float slotSeconds;        // one flicker slot
            public float startOnShare;       // share of circuits lit when the run boots

            public static Numbers Default => new Numbers
            {
                onMin = 30f, onMax = 60f, offMin = 15f, offMax = 30f,
                flickerMin = 0.7f, flickerMax = 1.6f, slotSeconds = 0.06f,
                startOnShare = 0.65f,
            };
        }

        private readonly Numbers numbers;

        public bool StartsOn { get; }

        /// <summary>When each change happens, and the flicker that opens it.
        /// Grows as the schedule is asked further.</summary>
        private readonly List<double> changes = new List<double>();
        private readonly List<float> flickers = new List<float>();

        private readonly System.Random random;
        private readonly uint key;

        public HouseLightSchedule(int seed, string room, Numbers numbers)
        {
            this.numbers = numbers;
            // The order of random draws is fixed: StartsOn, the first run, its offset, then the
            // first flicker. Reordering any of them changes every machine's schedule.
            key = Key(seed, room);
            // Masked to a non-negative int seed, so the same key gives the same stream on every
            // machine.
            random = new System.Random(unchecked((int)key) & 0x7FFFFFFF);
            StartsOn = random.NextDouble() < numbers.startOnShare;
            // the first change lands somewhere inside its first run, not all at once
            Add(Stretch(StartsOn) * random.NextDouble());
        }

        /// <summary>Changes decided so far (tests only).</summary>
        public int ChangesMade => changes.Count;

        /// <summary>
        /// Grows the lists first, so any index can be asked for.
        /// </summary>
        public double ChangeAt(int i) { Grow(i); return changes[i]; }
        public float FlickerOf(int i) { Grow(i); return flickers[i]; }

        // aligned with changes, and the flicker each change opens with
        private void Add(double at)
        {
            changes.Add(at);
            // Each flicker is drawn right after its change time. Because changes are only ever
            // appended in order, the stream is used the same way whatever was asked first.
            flickers.Add(Mathf.Lerp(numbers.flickerMin, numbers.flickerMax, (float)random.NextDouble()));
        }

        private float Stretch(bool on) =>
            on ? Mathf.Lerp(numbers.onMin, numbers.onMax, (float)random.NextDouble())
               : Mathf.Lerp(numbers.offMin, numbers.offMax, (float)random.NextDouble());

        /// <summary>The room's own key: FNV-1a over the room's name, then the seed.</summary>
        public static uint Key(int seed, string room)
        {
            // The FNV-1a 32-bit offset basis and prime. A null room hashes as an empty name.
            uint h = 2166136261u;
            foreach (char c in room ?? "") { h ^= c; h *= 16777619u; }
            // The whole seed is mixed in, then its high half again. uint arithmetic wraps instead
            // of throwing.
            h ^= (uint)seed; h *= 16777619u;
            h ^= (uint)seed >> 16; h *= 16777619u;
            return h;
        }

        /// <summary>Whether the light is on after this change: the first state is
        /// StartsOn and the rest alternate, so the run always reads as a switch.</summary>
        public bool OnAfter(int i) => StartsOn ^ (i % 2 == 0);

        public bool IsOn(double t)
        {
            int i = LastChangeBefore(t);
            // Before the first change the light is in its starting state.
            return i < 0 ? StartsOn : OnAfter(i);
        }

        /// <summary>Whether now is the flicker opening a change (the textured
        /// moment every change carries).</summary>
        public bool IsFlickering(double t)
        {
            int i = LastChangeBefore(t);
            // LastChangeBefore has already grown the list past t, so flickers[i] exists.
            return i >= 0 && t - changes[i] < flickers[i];
        }

        /// <summary>
        /// What the bulb gives at a moment, 0..1: during a change's flicker, blinks
        /// that settle more and more on the new state; after it, fully lit or dark.
        /// </summary>
        public float Level(double t)
        {
            int i = LastChangeBefore(t);
            // Before the first change there is no flicker, only the steady starting state.
            if (i < 0) return StartsOn ? 1f : 0f;
            bool to = OnAfter(i);
            double since = t - changes[i];
            float length = flickers[i];
            // Past the flicker, the new state holds until the next change.
            if (since >= length) return to ? 1f : 0f;
            return Flicker(i, (float)since, length, to);
        }

        private float Flicker(int change, float since, float length, bool to)
        {
            // f runs 0..1 across the flicker and steers how the blinks settle.
            float f = Mathf.Clamp01(since / length);
            // Floored at 0.01 s, so a zero slot cannot divide by zero.
            float slot = Mathf.Max(0.01f, numbers.slotSeconds);
            int n = Mathf.FloorToInt(since / slot);
            // The number of whole slots. The tiny subtraction keeps an exact multiple from
            // counting one slot too many. Example: 1.0 s in 0.06 s slots gives 16, so slot 16
            // onward holds the new state.
            int slotCount = Mathf.FloorToInt(Mathf.Max(0f, length - 0.0001f) / slot);
            bool lit;
            // Slot 0 shows the new state and slot 1 the old, so every change opens with a visible
            // blink.
            if (n == 0) lit = to;
            else if (n == 1) lit = !to;
            else if (n >= slotCount) lit = to;
            else lit = Hash01(key, change, n) < (to ? 0.15f + 0.75f * f : 0.9f - 0.75f * f);
            // Lit slots vary from 0.45 to 1. The offset of 7919 gives brightness its own hash,
            // apart from the on/off hash.
            return lit ? 0.45f + 0.55f * Hash01(key, change, n + 7919) : 0f;
        }

        /// <summary>The last change at or before t, or -1 before the first one.</summary>
        private int LastChangeBefore(double t)
        {
            // changes is never empty, because the constructor adds the first change.
            if (t < changes[0]) return -1;
            // grow the schedule past t, then search it
            while (changes[changes.Count - 1] <= t) Next();
            int lo = 0, hi = changes.Count - 1;
            while (hi - lo > 1)
            {
                int mid = (lo + hi) / 2;
                if (changes[mid] <= t) lo = mid; else hi = mid;
            }
            return lo;
        }

        private void Next()
        {
            int last = changes.Count - 1;
            // Next change = last change + its flicker + a run of the state it switched to.
            // Example: a change at 10 s turning on, with a 1.0 s flicker and a 40 s run, gives the
            // next change at 51 s.
            Add(changes[last] + flickers[last] + Stretch(OnAfter(last)));
        }

        private void Grow(int i) { while (changes.Count <= i) Next(); }

        /// <summary>A value in 0..1 from three numbers: the same on every machine.</summary>
        private static float Hash01(uint a, int b, int c)
        {
            // Integer-only mixing, so every machine gets the same bits for the same three numbers.
            int h = unchecked((int)a ^ (b * -1640531535) ^ (c * -2048144777));
            unchecked
            {
                uint u = (uint)((h ^ ((uint)h >> 16)) * 0x7FEB352D);
                uint v = (u ^ (u >> 15)) * (uint)-2073254261;
                // The low 24 bits over 2^24 fit a float exactly, giving [0, 1).
                return (float)((v ^ (v >> 16)) & 0xFFFFFF) / (1 << 24);
            }
        }
    }
}
