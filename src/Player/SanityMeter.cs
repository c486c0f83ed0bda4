using System;

namespace Husk.Player
{
    /// <summary>
    /// One player's sanity - the bar beside health.
    ///
    /// Pure maths, same as Health: the Unity side displays it and tells it what
    /// happens. Created full.
    /// </summary>
    public class SanityMeter
    {
        public float Max { get; }

        public float Current { get; private set; }

        public float Fraction
        {
            get { return Max > 0f ? Current / Max : 0f; }
        }

        public bool IsEmpty
        {
            get { return Current <= 0f; }
        }

        public SanityMeter(float max)
        {
            // At least 1, so Fraction never divides by zero.
            Max = Math.Max(1f, max);
            Current = Max;
        }

        /// <summary>Takes sanity away; clamped at zero. Returns how much was
        /// actually taken.</summary>
        public float Lose(float amount)
        {
            if (amount <= 0f)
            {
                return 0f;
            }

            // With Current 10 and amount 25, 10 is taken and 10 is returned.
            float lost = Math.Min(Current, amount);
            Current -= lost;
            return lost;
        }

        /// <summary>Puts sanity back; clamped at Max.</summary>
        public void Restore(float amount)
        {
            if (amount <= 0f)
            {
                return;
            }

            Current = Math.Min(Max, Current + amount);
        }

        public void RestoreAll()
        {
            Current = Max;
        }

        public void Set(float value)
        {
            // Unlike Lose and Restore, Set takes any value and clamps it at both ends.
            Current = Math.Max(0f, Math.Min(Max, value));
        }

        /// <summary>The share of health/stamina these caps should sit at:
        /// <paramref name="emptyCap"/>, clamped to 0..1, while sanity is empty,
        /// and 1 (no cap) while it is not.</summary>
        public float CapFor(float emptyCap)
        {
            // The cap is all or nothing: any sanity above zero lifts it fully.
            if (!IsEmpty)
            {
                return 1f;
            }

            return Math.Max(0f, Math.Min(1f, emptyCap));
        }
    }
}
