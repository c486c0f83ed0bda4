using System;

namespace Husk.Player
{
    /// <summary>
    /// The parts of jumping, vaulting and falling that are arithmetic rather than a scene.
    ///
    /// The height is what the launch speed is *for*: the speed is solved from the height and the
    /// gravity, so turning one of them up or down without the other keeps saying the old number.
    ///
    /// The refusals are negative-first: each one is something that is true, and named, before
    /// <see cref="Refusal.None"/> is reached.
    /// </summary>
    public static class JumpRules
    {
        public enum Refusal
        {
            None,
            InTheAir,
            Crouched,
            Downed,
            Held,
            TooSoon,
            OnALadder,
            OutOfBreath
        }

        /// <summary>The speed a jump has to start at to rise this high. Gravity is negative.</summary>
        public static float TakeOffSpeed(float height, float gravity)
        {
            // Zero, not NaN, for a height that is not positive or gravity that does not pull down.
            if (height <= 0 || gravity >= 0) return 0;
            // Height 1.2 under gravity -9.81 gives about 4.85 m/s.
            return (float)Math.Sqrt(2d * -gravity * height);
        }

        /// <summary>How high a launch at this speed gets, with nothing heavier than a body on it.</summary>
        public static float PeakHeight(float takeOffSpeed, float gravity)
        {
            if (takeOffSpeed <= 0 || gravity >= 0) return 0;
            // The inverse of TakeOffSpeed: 4.85 m/s at -9.81 rises about 1.2 m.
            return takeOffSpeed * takeOffSpeed / (2 * -gravity);
        }

        /// <summary>How long in the air that launch is, up and coming back down.</summary>
        public static float AirTime(float takeOffSpeed, float gravity)
        {
            if (takeOffSpeed <= 0 || gravity >= 0) return 0;
            // 4.85 m/s at -9.81 is about 0.99 seconds up and down.
            return 2 * takeOffSpeed / -gravity;
        }

        /// <summary>
        /// Whether a jump is allowed to start, and if not, why. Being down or holding something
        /// cannot be fixed by waiting, so they are said first; being on a ladder, crouched or in the
        /// air goes when you do; the cooldown goes on its own.
        /// </summary>
        public static Refusal CanJump(bool grounded, bool crouched, bool downed, bool held,
                                      bool climbing, float secondsSinceLastJump, float cooldown)
        {
            // Order is the answer: the first true reason is returned even if later ones also hold.
            if (downed) return Refusal.Downed;
            if (held) return Refusal.Held;
            if (climbing) return Refusal.OnALadder;
            if (crouched) return Refusal.Crouched;
            if (!grounded) return Refusal.InTheAir;
            // Exactly the cooldown since the last jump is allowed.
            if (secondsSinceLastJump < cooldown) return Refusal.TooSoon;
            return Refusal.None;
        }

        /// <summary>
        /// Whether an obstacle can be vaulted: its top between the lowest and highest that are
        /// worth it, thin enough to go over, and landing not too far above or below where you were.
        /// </summary>
        public static bool CanVault(float top, float thickness, float landingDrop, float minHeight,
                                    float maxHeight, float maxThickness, float maxLevelChange = 0.6f)
        {
            // Both height limits are inclusive.
            if (top < minHeight || top > maxHeight) return false;
            if (thickness <= 0 || thickness > maxThickness) return false;
            // A landing above or below counts the same.
            return Math.Abs(landingDrop) <= maxLevelChange;
        }

        /// <summary>
        /// Where a vault is at <paramref name="t"/> from 0 to 1: how far across it, as a share, and
        /// how high. Up to just over the top, across, then down to the landing.
        /// </summary>
        public static (float, float) VaultPath(float t, float top, float landing)
        {
            t = Math.Max(0, Math.Min(1, t));
            // Clears the top by 6 cm.
            var over = top + 0.06f;
            // Rises over 0 to 0.45, crosses to 0.85, then drops to the landing; at t 0.65 it is
            // halfway across.
            if (t < 0.45f) return (0, over * Smooth(t / 0.45f));
            if (t < 0.85f) return (Smooth((t - 0.45f) / 0.4f), over);
            return (1, over + (landing - over) * Smooth((t - 0.85f) / 0.15f));
        }

        /// <summary>How much a fall hurts: nothing up to the safe height, then so much per metre.</summary>
        public static float FallDamage(float drop, float safeHeight, float perMetre)
        {
            // Drop 6, safe 4, 10 per metre gives 20.
            if (drop <= safeHeight || perMetre <= 0) return 0;
            return (drop - safeHeight) * perMetre;
        }

        /// <summary>
        /// Smoothstep: 0 to 0, 0.5 to 0.5, 1 to 1, flat at both ends.
        /// </summary>
        static float Smooth(float x) => x * x * (3 - 2 * x);
    }
}
