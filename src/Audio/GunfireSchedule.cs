using UnityEngine;

namespace Husk.Audio
{
    /// <summary>
    /// When the next burst of distant gunfire happens: a first wait, then the next ones.
    /// A schedule for barrages runs the same way with its own waits.
    /// Pass a System.Random with a fixed seed to make it repeatable in tests.
    /// </summary>
    public class GunfireSchedule
    {
        /// <summary>Whether this schedule times barrages (with their own waits) instead of ordinary bursts.</summary>
        public bool Barrages { get; }

        private readonly GunfireTuning tuning;
        private readonly System.Random random;
        private float left;

        /// <param name="barrages">Use the barrage waits instead of the ordinary ones.</param>
        public GunfireSchedule(GunfireTuning tuning, System.Random random, bool barrages = false)
        {
            this.tuning = tuning;
            // Without a random the schedule is not repeatable.
            this.random = random ?? new System.Random();
            Barrages = barrages;
            // The constructor already draws the first wait from random.
            Restart();
        }

        private UnityEngine.Vector2 First { get { return Barrages ? tuning.FirstBarrageWait : tuning.FirstWait; } }
        private UnityEngine.Vector2 Next { get { return Barrages ? tuning.NextBarrageWait : tuning.NextWait; } }
        public float SecondsLeft { get { return left; } }

        public void Restart()
        {
            left = Pick(First.x, First.y);
        }

        /// <summary>Sets the time until the next burst directly.</summary>
        public void SetNextIn(float seconds)
        {
            // 0 or less makes the next positive Tick fire.
            left = seconds;
        }

        /// <returns>true exactly when a burst happens</returns>
        public bool Tick(float seconds)
        {
            // A zero or negative time neither fires nor changes the wait.
            if (seconds <= 0f) return false;
            left -= seconds;
            if (left > 0f) return false;
            // At most one burst per Tick. An overshoot is dropped: left = 1 with Tick(10) fires
            // once and draws a fresh full wait.
            left = Pick(Next.x, Next.y);
            return true;
        }

        /// <summary>Low end first, so inspector values entered the wrong way round still work.</summary>
        private float Pick(float a, float b)
        {
            float low = System.Math.Min(a, b);
            float high = System.Math.Max(a, b);
            return low + (float)random.NextDouble() * (high - low);
        }
    }
}
