using System;

namespace Husk.Player
{
    /// <summary>
    /// Logan's mood: how alone he is, from the distance to the nearest other player and how long
    /// that has lasted.
    ///
    /// Nothing here moves a thing or reads a scene: it says how alone he is, when he has been alone
    /// long enough to become Isolated, and how much that is worth per second. All of that is what
    /// the tests pin down.
    /// </summary>
    public class LoganSolitude
    {
        public LoganMood Mood { get; private set; }

        /// <summary>How long he has been alone, counted towards <see cref="LoganTuning.Numbers.isolationSeconds"/>.</summary>
        public float AloneSeconds { get; private set; }

        /// <summary>How many separate times in a run he has become Isolated.</summary>
        public int TimesIsolated { get; private set; }

        /// <summary>
        /// Work the passage of time and say what state he is now in. Coming back within the rejoin
        /// distance clears the count; only beyond the alone distance does it run.
        /// </summary>
        public LoganMood Tick(float seconds, float nearestMetres, bool anyoneElse, LoganTuning.Numbers t)
        {
            // A negative or NaN delta counts as no time at all.
            if (seconds < 0 || float.IsNaN(seconds)) seconds = 0;

            // On his own he can never be Isolated, only Alone — and alone, time cannot count.
            if (!anyoneElse)
            {
                AloneSeconds = 0;
                Mood = LoganMood.Alone;
                return Mood;
            }

            // Coming within rejoin distance ends even Isolated and starts the count over.
            if (nearestMetres <= t.rejoinMetres)
            {
                AloneSeconds = 0;
                Mood = LoganMood.Together;
                return Mood;
            }

            // Time keeps running while Isolated, or he would have to be re-isolated by hand to be a
            // new event.
            if (nearestMetres > t.aloneMetres) AloneSeconds += seconds;

            // Once Isolated he stays so until he rejoins or nobody else is left, so TimesIsolated
            // rises once per episode.
            if (Mood == LoganMood.Isolated) return Mood;

            // Time counted earlier is kept between the rejoin and alone distances, so it can still
            // reach the limit after a brief approach.
            if (AloneSeconds >= t.isolationSeconds)
            {
                Mood = LoganMood.Isolated;
                TimesIsolated++;
                return Mood;
            }
            // Between the rejoin and alone distances he reads as Together, but the count is
            // neither grown nor cleared.
            Mood = nearestMetres > t.aloneMetres ? LoganMood.Alone : LoganMood.Together;
            return Mood;
        }

        /// <summary>How much it is worth, per second, in each mood.</summary>
        public static float RatePerSecond(LoganMood mood, LoganTuning.Numbers t)
        {
            switch (mood)
            {
                case LoganMood.Alone: return t.solitudePerSecond;
                // Isolation drains, shown as a negative rate; Together is worth nothing.
                case LoganMood.Isolated: return -t.isolationDrainPerSecond;
                default: return 0;
            }
        }
    }

    /// <summary>
    /// How looking at the painting works: arithmetic on how long the look has been held, and a ray
    /// test against a box, so it can be tested without a scene.
    /// </summary>
    public class LoganArt
    {
        /// <summary>Seconds of unbroken looking at it so far.</summary>
        public float Steady { get; private set; }

        /// <summary>How long you have been looking away for (zero while looking).</summary>
        float away;

        /// <summary>
        /// Work the passage of time with whether the player is looking at it, and say the rate now.
        ///
        /// Tolerant of the glance flicker of a hand held trembling at arm's length: a gap under
        /// <see cref="LoganTuning.Numbers.lookGraceSeconds"/> pays nothing while it lasts, but does
        /// not throw away the time already spent looking.
        /// </summary>
        public float Tick(float seconds, bool looking, LoganTuning.Numbers t)
        {
            if (seconds < 0 || float.IsNaN(seconds)) seconds = 0;

            if (looking)
            {
                away = 0;
                Steady += seconds;
            }
            else
            {
                away += seconds;
                // Only a gap longer than the grace throws the look away; a shorter one keeps
                // Steady.
                if (away > t.lookGraceSeconds) Steady = 0;
            }
            return Rate(t);
        }

        /// <summary>The rate per second, ramping smoothly from the start rate to the most the longer the look is held.</summary>
        public float Rate(LoganTuning.Numbers t)
        {
            // Any gap pays nothing while it lasts, even inside the grace.
            if (Steady <= 0 || away > 0) return 0;
            // A ramp of zero or less gives the full rate at once.
            var ramp = t.paintingRampSeconds <= 0 ? 1 : Math.Min(1, Steady / t.paintingRampSeconds);
            // Half the ramp time gives 0.5, so a start of 1 and a most of 3 pays 2.
            ramp = ramp * ramp * (3 - 2 * ramp);
            return t.paintingStartPerSecond + (t.paintingMaxPerSecond - t.paintingStartPerSecond) * ramp;
        }

        /// <summary>
        /// Does the ray down someone's gaze hit the painting?
        ///
        /// A segment against a padded box, slab by slab, on plain floats so the scene is not needed to
        /// test it. The ray runs from <c>e</c> along <c>f</c>; the box is centred on <c>c</c> with half
        /// sizes <c>h</c>, each grown by <c>margin</c>; and the box must also be <i>within</i>
        /// <c>maxMetres</c>, or looking at it from across the valley would count.
        /// </summary>
        public static bool LooksAt(
            float ex, float ey, float ez,
            float fx, float fy, float fz,
            float cx, float cy, float cz,
            float hx, float hy, float hz,
            float maxMetres, float margin)
        {
            // Padding grows each half size, so the box is 2 * margin wider on every axis.
            hx += margin; hy += margin; hz += margin;

            // It has to be close enough that this is the painting being looked at at all.
            float nx = Clamp(ex, cx - hx, cx + hx) - ex;
            float ny = Clamp(ey, cy - hy, cy + hy) - ey;
            float nz = Clamp(ez, cz - hz, cz + hz) - ez;
            // The distance to the box's nearest point, compared squared; an eye inside the box is
            // at zero.
            if (nx * nx + ny * ny + nz * nz > maxMetres * maxMetres) return false;

            // Then the ray against the box, one axis at a time.
            float tmin = 0;
            // With f of unit length, any hit on a box within maxMetres lies before this.
            float tmax = maxMetres + 2 * (hx + hy + hz);

            if (!Slab(ex, fx, cx - hx, cx + hx, ref tmin, ref tmax)) return false;
            if (!Slab(ey, fy, cy - hy, cy + hy, ref tmin, ref tmax)) return false;
            if (!Slab(ez, fz, cz - hz, cz + hz, ref tmin, ref tmax)) return false;
            return true;
        }

        static float Clamp(float v, float lo, float hi) => v < lo ? lo : (v > hi ? hi : v);

        /// <summary>One axis of the box, squeezing [tmin, tmax] until the ray has left it.</summary>
        static bool Slab(float origin, float dir, float lo, float hi, ref float tmin, ref float tmax)
        {
            // A ray along this axis either stays between the planes or never does.
            if (Math.Abs(dir) < 1e-6f) return origin >= lo && origin <= hi;

            float t1 = (lo - origin) / dir;
            float t2 = (hi - origin) / dir;
            // A negative direction meets the far plane first, so the two are swapped.
            if (t1 > t2) { var s = t1; t1 = t2; t2 = s; }
            if (t1 > tmin) tmin = t1;
            if (t2 < tmax) tmax = t2;
            // An empty interval is a miss.
            return tmin <= tmax;
        }
    }

    /// <summary>
    /// A cooldown that starts once each time the fraction reaches full, and is armed again only
    /// after the fraction drops back below it.
    /// </summary>
    public class LoganSight
    {
        /// <summary>
        /// Armed from the start, so the first time it reaches full starts the cooldown.
        /// </summary>
        bool armed = true;
        float left;

        /// <summary>Whether the cooldown is still running.</summary>
        public bool Active => left > 0;

        /// <summary>Seconds until the cooldown is over; zero once it is.</summary>
        public float SecondsLeft => left;

        /// <summary>
        /// Work the passage of time, and say whether the cooldown started just now. A negative delta
        /// is taken as nothing, and a NaN as nothing rather than leaving a cooldown that never lapses.
        /// </summary>
        public bool Tick(float seconds, float fraction, LoganTuning.Numbers t)
        {
            if (seconds < 0 || float.IsNaN(seconds)) seconds = 0;
            // Counts down to zero and never below.
            if (left > 0) left = Math.Max(0, left - seconds);

            // Anything from 0.999 up counts as full, so a value that never quite reaches 1 still
            // triggers.
            if (fraction >= 0.999f)
            {
                // Reaching full again after dropping restarts the cooldown, even if it was still
                // running.
                if (armed)
                {
                    armed = false;
                    left = t.sightSeconds;
                    return true;
                }
            }
            else armed = true;

            return false;
        }
    }
}
