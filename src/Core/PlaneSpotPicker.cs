using System;
using System.Collections.Generic;

namespace Husk.Core
{
    public static class PlaneSpotPicker
    {
        /// <summary>
        /// One seed for the whole room's devices. Sorted first so the order
        /// the names come in does not change the picks.
        /// </summary>
        public static Dictionary<string, int> Pick(int seed, IDictionary<string, int> spots)
        {
            var names = new List<string>(spots.Keys);
            // Ordinal comparison, so the order does not depend on the machine's culture.
            names.Sort(StringComparer.Ordinal);
            var rng = new Random(seed);
            var picks = new Dictionary<string, int>();
            foreach (var n in names)
            {
                // A count of zero or less still gives one choice, index 0. Draws come in sorted
                // order from one generator, so adding a name can change the picks after it.
                var count = Math.Max(1, spots[n]);
                picks[n] = rng.Next(0, count);
            }
            return picks;
        }
}
}
