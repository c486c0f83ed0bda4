using System;
using UnityEngine;

namespace Husk.Audio
{
    // The pops that wander through a burning sound.
    public static class FlamePops
    {
        // The wait before the next pop: short while burning, longer otherwise,
        // skewed towards the short end.
        public static float NextDelay(System.Random random, bool burning)
        {
            float min = burning ? 0.12f : 0.5f;
            float max = burning ? 0.8f : 3.5f;
            float t = (float)random.NextDouble();
            // Squaring t skews the wait towards the minimum: half of all draws fall in the first
            // quarter of the range. While burning, the median is about 0.29 s.
            return min + (max - min) * t * t;
        }

        /// <summary>
        /// Between 50% and 100% of 0.3 while burning, or of 0.12 otherwise.
        /// </summary>
        public static float Volume(System.Random random, bool burning)
            => (burning ? 0.3f : 0.12f) * (0.5f + 0.5f * (float)random.NextDouble());
    }
}
