using System;
using System.Collections.Generic;

namespace Husk.Core
{
    /// <summary>
    /// Where a run's keys sit within the item spots the scene offers them.
    /// </summary>
    public static class KeySpotPicker
    {
        public struct Spot
        {
            public string area;
            public float x, z;
        }

        /// <summary>
        /// Indices into <paramref name="spots"/>: a random pair in different
        /// areas at least <paramref name="minApart"/> apart, or else the pair
        /// that comes closest to that. One seed decides both the pair and
        /// which key goes where.
        /// </summary>
        public static (int, int) Pick(int seed, IList<Spot> spots, float minApart)
        {
            // With fewer than two spots there is no pair, and (-1, -1) is returned.
            if (spots == null || spots.Count < 2) return (-1, -1);
            var rng = new Random(seed);
            var apart = new List<(int, int)>();
            int bestA = -1, bestB = -1; float bestD = -1f; bool bestOpposing = false;
            for (int i = 0; i < spots.Count; i++)
                for (int j = i + 1; j < spots.Count; j++)
                {
                    bool opposing = spots[i].area != spots[j].area;
                    float d = Distance(spots[i], spots[j]);
                    if (opposing && d >= minApart) apart.Add((i, j));
                    // A pair in different areas always beats a same-area one; within a kind the
                    // farther pair wins, and ties keep the first.
                    if ((opposing && !bestOpposing) || (opposing == bestOpposing && d > bestD))
                        { bestD = d; bestA = i; bestB = j; bestOpposing = opposing; }
                }
            // The fallback pair may share an area, or be closer than minApart.
            var pair = apart.Count > 0
                ? apart[rng.Next(0, apart.Count)]
                : (bestA, bestB);
            // A second draw from the same generator swaps the pair, so one seed always gives the
            // same keys in the same spots.
            return rng.Next(0, 2) != 0 ? (pair.Item2, pair.Item1) : pair;
        }

        public static float Distance(Spot a, Spot b)
        {
            // Distance on the ground plane only; height is not stored.
            float dx = a.x - b.x, dz = a.z - b.z;
            return (float)Math.Sqrt(dx * dx + dz * dz);
        }

    }
}
