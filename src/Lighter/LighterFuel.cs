using System;

namespace Husk.Lighter
{
    /// <summary>
    /// How much lighter fuel is left, in seconds of flame.
    ///
    /// Burning drains it faster.
    /// </summary>
    public class LighterFuel
    {
        public float Max { get; }
        public float Current { get; private set; }
        /// <summary>
        /// A capacity of 0 reads as fraction 0, so it counts as empty and low.
        /// </summary>
        public float Fraction => Max > 0f ? Current / Max : 0f;
        public bool IsEmpty => Current <= 0f;

        public LighterFuel(float maxSeconds)
        {
            // A negative capacity is treated as 0.
            Max = Math.Max(0f, maxSeconds);
            Current = Max;
        }

        public bool IsLow(float lowFraction) => Fraction <= lowFraction;

        /// <param name="dt">Elapsed seconds.</param>
        /// <param name="burning">Drain faster.</param>
        /// <returns>How much was actually drained this step.</returns>
        public float Drain(float dt, bool burning, float burnMultiplier)
        {
            if (dt <= 0f || IsEmpty) return 0f;

            // A multiplier below 1 counts as 1, so burning never drains slower than idle. For
            // example, dt 0.02 with 4 drains 0.08.
            float rate = dt * (burning ? Math.Max(1f, burnMultiplier) : 1f);
            // The drain is capped at what is left, so Current never goes below 0.
            float drained = Math.Min(Current, rate);
            Current -= drained;
            return drained;
        }

        /// <summary>Set the fuel to a known amount, for example when a lighter
        /// that was carried somewhere returns to its place.</summary>
        /// <param name="seconds">Seconds of flame.</param>
        public void Set(float seconds)
        {
            // Clamped to 0..Max.
            Current = System.Math.Max(0f, System.Math.Min(Max, seconds));
        }

        public void Refill(float seconds)
        {
            if (seconds <= 0f) return;
            Current = Math.Min(Max, Current + seconds);
        }
    }

    /// <summary>
    /// The ignition roll, kept free of MonoBehaviour and of Unity's random so
    /// it can be tested.
    ///
    /// Living mechanical state: a low lighter takes flicking. The third
    /// flick always lights.
    /// </summary>
    public static class LighterIgnition
    {
        /// <param name="failedFlicks">Flicks already wasted on this fuel.</param>
        /// <param name="roll">A value in [0, 1).</param>
        /// <returns>Whether this flick lights the lighter.</returns>
        public static bool Succeeds(
            bool isEmpty,
            bool isLow,
            float lowChance,
            int failedFlicks,
            float roll)
        {
            // Empty always fails, and a lighter that is not low always lights; only a low one
            // rolls.
            if (isEmpty) return false;
            if (!isLow) return true;

            // Always lights on the third try.
            if (failedFlicks >= 2) return true;

            // With roll in [0, 1), a chance of 0 never lights and a chance of 1 always does.
            return roll < lowChance;
        }
    }
}
