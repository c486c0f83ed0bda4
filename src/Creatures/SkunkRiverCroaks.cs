using UnityEngine;

namespace Husk.Creatures
{
    /// <summary>
    /// The skunk river frog's croaking, one line: the pause before the next one.
    /// Nearer means a shorter pause; out of the water its pauses are shorter
    /// still, the same sound sooner.
    /// </summary>
    public static class SkunkRiverCroaks
    {
        /// <summary>The pause before the creature's next croak, or a negative
        /// number when the player is too far to hear it (and so should not croak
        /// at all). <paramref name="chance"/> in [0,1] varies the line a little.</summary>
        public static float NextGap(SkunkRiverTuning tuning, float distance,
                    bool outOfTheWater, float chance)
        {
            // At exactly croakHeardDistance it still croaks, with the far gap.
            if (distance > tuning.croakHeardDistance) return -1f;
            float t = Mathf.Clamp01(distance / tuning.croakHeardDistance);
            // With 45 m heard and the player at 22.5 m: t 0.5, gap 3.95 s, out of the water 2.37
            // s, then chance scales it by 0.8 to 1.25.
            float gap = Mathf.Lerp(tuning.croakGapNear, tuning.croakGapFar, t);
            if (outOfTheWater) gap *= tuning.croakGapOutScale;
            return gap * Mathf.Lerp(0.8f, 1.25f, Mathf.Clamp01(chance));
        }
    }
}
