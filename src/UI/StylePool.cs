using System;
using System.Collections.Generic;
using UnityEngine;

namespace Husk.UI
{
    /// <summary>GUIStyles, remembered by what they are for.
    /// The same index of a kind is handed out only once per pass, so a style still waiting
    /// to be drawn is not changed under an earlier control. Styles are kept across passes
    /// rather than made fresh each time.
    /// </summary>
    public class StylePool
    {
        /// <summary>How many styles of one kind are kept.</summary>
        public const int MostOfAKindPerPass = 64;

        private object origin;

        /// <summary>The same index is not handed out twice in one pass, because the style for one
        /// must not still be pending under another.</summary>
        public GUIStyle Take(int kind, long pass, object origin, Func<GUIStyle> make)
        {
            // Kept styles belong to one origin, compared by reference. A different origin throws
            // all of them away.
            if (origin != this.origin)
            {
                kept.Clear();
                this.origin = origin;
            }
            // A new pass resets the per-kind counts, so indices start at 0 again.
            if (pass != this.pass)
            {
                used.Clear();
                this.pass = pass;
            }
            int taken;
            used.TryGetValue(kind, out taken);
            // taken is this call's index. The first take of a kind in a pass gets 0, the next gets
            // 1.
            used[kind] = taken + 1;
            List<GUIStyle> shelf;
            if (!kept.TryGetValue(kind, out shelf))
            {
                kept[kind] = shelf = new List<GUIStyle>();
            }
            if (taken < shelf.Count)
            {
                return shelf[taken];
            }
            GUIStyle fresh = make();
            // Past 64 of a kind in one pass, each call makes a fresh style and does not keep it.
            if (shelf.Count < MostOfAKindPerPass)
            {
                shelf.Add(fresh);
            }
            return fresh;
        }

        /// <summary>Styles kept right now, over all kinds.</summary>
        public int Count
        {
            get
            {
                int owned = 0;
                foreach (List<GUIStyle> shelf in kept.Values)
                {
                    owned += shelf.Count;
                }
                return owned;
            }
        }

        /// <summary>Forget it all.</summary>
        public void Clear()
        {
            kept.Clear();
            used.Clear();
            // No real pass should equal long.MinValue, so the next Take counts as a new pass.
            pass = long.MinValue;
            this.origin = null;
        }

        /// <summary>One value per frame per event.</summary>
        public static long PassOf(int frame, EventType eventType)
        {
            // Multiplying as long avoids int overflow. Frame 3 with an event value of 7 gives
            // 3079. Values stay distinct while event values are below 1024.
            return frame * 1024L + (int)eventType;
        }

        private readonly Dictionary<int, List<GUIStyle>> kept = new Dictionary<int, List<GUIStyle>>();
        private readonly Dictionary<int, int> used = new Dictionary<int, int>();
        private long pass = long.MinValue;
    }
}
