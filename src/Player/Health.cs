using System;

namespace Husk.Player
{
    /// <summary>
    /// Health, as a number rather than a behaviour, so that looting and its rules can be tested
    /// without a scene. <see cref="PlayerHealth"/> hands over it.
    /// </summary>
    public class Health
    {
        public float Max { get; }
        public float Current { get; private set; }
        public float Fraction => Max <= 0 ? 0 : Current / Max;
        public bool IsDead => Current <= 0;

        /// <summary>
        /// How full the part that is there can be made, as a share of the whole, from 0 to 1.
        /// Lowering it below what is there takes the excess off at once.
        /// </summary>
        public float Cap
        {
            get => cap;
            // Clamped to 0 to 1. Max 100, Current 80, Cap 0.5 leaves Current at 50.
            set { cap = Math.Max(0, Math.Min(1, value)); if (Current > Limit) Current = Limit; }
        }

        /// <summary>How full it can be made. Healing stops here.</summary>
        float Limit => Max * cap;
        float cap = 1;

        public Health(float max)
        {
            // At least 1, so Fraction never divides by zero.
            Max = Math.Max(1, max);
            Current = Max;
        }

        /// <summary>Takes hurt off, lowest it at zero, and says how much was actually taken.</summary>
        public float Damage(float amount)
        {
            // Nothing is taken from the dead, and the return says so with 0.
            if (amount <= 0 || IsDead) return 0;
            var taken = Math.Min(Current, amount);
            Current -= taken;
            return taken;
        }

        /// <summary>Sets it outright, between zero and how full it can be made.</summary>
        public void Set(float value) => Current = Math.Max(0, Math.Min(Limit, value));

        public void Heal(float amount)
        {
            // The dead cannot be healed; only Set brings them back.
            if (amount <= 0 || IsDead) return;
            Current = Math.Min(Limit, Current + amount);
        }
    }
}
