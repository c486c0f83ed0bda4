using System;

namespace Husk.Player
{
    /// <summary>
    /// Stamina for the sprint, as pure maths, so it can be checked without a
    /// scene. Counted in seconds of sprinting.
    ///   - sprinting spends time; not sprinting gives time back after a delay;
    ///   - when it runs out you have to walk until it is back high enough;
    ///   - <see cref="Refill"/> adds a share of full straight away, without the
    ///     regen's delay;
    ///   - <see cref="Cap"/> keeps it short of full.
    /// </summary>
    public class Stamina
    {
        private readonly float max;
        private readonly float regenPerSecond;
        private readonly float regenDelay;
        private readonly float recoverFraction;
        private float sinceSprint;

        /// <summary>Seconds currently in hand, between 0 and the maximum.</summary>
        public float Current { get; private set; }

        /// <summary>True from the moment the gauge has run out until it has
        /// recovered past the threshold. While this is true, sprinting is not
        /// allowed and regen does not pause.</summary>
        public bool IsExhausted { get; private set; }

        /// <summary>The fraction of full stamina is capped at (1 = no cap).
        /// Setting it shortens what is in hand the moment it drops.</summary>
        public float Cap
        {
            get { return cap; }
            set
            {
                cap = Math.Max(0f, Math.Min(1f, value));

                // Lowering the cap trims Current. Raising it gives nothing back; regen or Refill
                // has to fill the room.
                if (Current > max * cap)
                {
                    Current = max * cap;
                }
            }
        }

        private float cap = 1f;

        public float Fraction
        {
            get { return max > 0f ? Current / max : 0f; }
        }

        /// <param name="maxSeconds">Seconds of sprint from full.</param>
        public Stamina(float maxSeconds, float regenPerSecond, float regenDelay, float recoverFraction)
        {
            // Zero is allowed. Fraction is then 0 and the bar holds nothing.
            max = Math.Max(0f, maxSeconds);
            this.regenPerSecond = Math.Max(0f, regenPerSecond);
            this.regenDelay = Math.Max(0f, regenDelay);
            this.recoverFraction = Math.Min(1f, Math.Max(0f, recoverFraction));
            Current = max;
        }

        public void Refill(float share)
        {
            if (share <= 0f)
            {
                return;
            }

            // With max 15, cap 0.5, Current 3 and share 0.4, the result is min(7.5, 9) = 7.5.
            Current = Math.Min(max * cap, Current + max * Math.Min(1f, share));

            // The threshold is taken as no higher than the cap, so a cap under recoverFraction
            // cannot lock sprinting for good. With cap 0.2 and recover 0.3, exhaustion ends at
            // 0.2.
            if (IsExhausted && Fraction >= Math.Min(recoverFraction, cap))
            {
                IsExhausted = false;
            }
        }

        /// <summary>
        /// Spends stamina outside the sprint, out of the same bar sprinting
        /// pays out of. Nothing is spent when there is less than the cost.
        /// </summary>
        public bool TrySpend(float seconds)
        {
            if (seconds <= 0f)
            {
                // A zero cost spends nothing and only reports whether spending is allowed.
                return !IsExhausted;
            }

            if (IsExhausted || Current < seconds)
            {
                return false;
            }

            Current = Math.Max(0f, Current - seconds);
            // Spending restarts the regen delay, just as sprinting does.
            sinceSprint = 0f;

            if (Current <= 0f)
            {
                IsExhausted = true;
            }

            return true;
        }

        /// <summary>
        /// Advances time.
        /// </summary>
        /// <returns>Whether sprinting is actually allowed this frame - the
        /// caller's request can be refused when the gauge is empty or still
        /// recovering.</returns>
        public bool Tick(float dt, bool wantsSprint)
        {
            if (dt <= 0f)
            {
                // A zero or negative step changes nothing and allows no sprint.
                return false;
            }

            bool sprinting = wantsSprint && !IsExhausted && Current > 0f;

            if (sprinting)
            {
                Current = Math.Max(0f, Current - dt);
                sinceSprint = 0f;

                if (Current <= 0f)
                {
                    IsExhausted = true;
                    // On the frame the bar runs dry, regen and the exhaustion check are skipped.
                    return sprinting;
                }
            }
            else
            {
                sinceSprint += dt;
                // Regen waits until a full regenDelay of not sprinting has passed since the last
                // sprint or spend.
                if (sinceSprint >= regenDelay)
                {
                    Current = Math.Min(max * cap, Current + regenPerSecond * dt);
                }

                if (IsExhausted && Fraction >= Math.Min(recoverFraction, cap))
                {
                    IsExhausted = false;
                }
            }

            return sprinting;
        }
    }
}
