using System;
using Husk.Items;

namespace Husk.Player
{
    /// <summary>
    /// Logan's empty sanity: not fainting but madness. The clock counts only while his mind
    /// stays empty, and any moment it is not resets it. Once the clock runs out he is insane,
    /// and every pulse interval a pulse runs through him, announced a warning time before.
    ///
    /// A pulse never takes a teammate below the floor share of their health, so it cannot
    /// down anyone. Only a friend's cigarette or drink cures him.
    /// </summary>
    public class LoganMadness
    {
        public enum Step
        {
            None,            // still sane, OR the warning time has not come yet
            BecameInsane,    // at zero for the whole counted stretch: madness starts, nothing else moves
            Warn,            // about to pulse: everyone is shown and hears it is coming
            Pulse,           // it runs now
        }

        float untilPulse;
        bool warned;

        public bool Insane { get; private set; }

        /// <summary>How long his mind has been empty so far, if you want to show it.</summary>
        public float EmptySeconds { get; private set; }

        // ---- the state machine: kept free of Unity so the EditMode suite can walk it ----

        /// <summary>
        /// Feed it the seconds as they pass and whether his mind is empty. Returns what the tick
        /// means. Negative or NaN seconds count as none.
        /// </summary>
        public Step Tick(float seconds, bool empty, LoganTuning.Numbers t)
        {
            // A NaN fails every comparison, so it needs its own test. Left in, it would stay in
            // EmptySeconds or untilPulse on every later tick.
            if (seconds < 0f || float.IsNaN(seconds)) seconds = 0f;

            if (!Insane)
            {
                // Any moment his mind is not empty starts the count afresh.
                EmptySeconds = empty ? EmptySeconds + seconds : 0f;
                // The count needs insaneAfterSeconds of unbroken emptiness: with the default 30 s,
                // one tick with a mind not empty at 29 s zeroes it.
                if (EmptySeconds < t.insaneAfterSeconds) return Step.None;

                // The tick that makes him insane neither warns nor pulses. The first pulse is a
                // full interval away: with defaults, the Warn comes 14 s later and the Pulse 1 s
                // after that.
                Insane = true;
                untilPulse = t.pulseEverySeconds;
                warned = false;
                return Step.BecameInsane;
            }

            untilPulse -= seconds;
            // Warn and Pulse never come from the same tick. If one long frame crosses both
            // thresholds, Warn is returned now and the Pulse comes on the next tick.
            if (!warned && untilPulse <= t.warningSeconds)
            {
                warned = true;
                return Step.Warn;
            }
            // Example with an interval of 15: untilPulse at -0.2 becomes 14.8, not 15.
            if (untilPulse <= 0f)
            {
                // Carry the overshoot rather than resetting to the full interval, so a long
                // frame never makes the pulses drift.
                untilPulse += t.pulseEverySeconds;
                warned = false;
                return Step.Pulse;
            }
            return Step.None;
        }

        /// <summary>A friend brought his mind back: he walks again and starts counting afresh.</summary>
        public void Cure()
        {
            // untilPulse and warned are left as they are, because the next BecameInsane sets both
            // again.
            Insane = false;
            EmptySeconds = 0f;
        }

        /// <summary>
        /// What one pulse takes from one player at this health: nothing once they are at or
        /// below the floor, and never enough to drop them below it.
        /// </summary>
        public static float PulseDamage(float health, float max, LoganTuning.Numbers t)
        {
            // Example with max 100 and floor 0.25: the floor is 25. Health 28 loses 3, health 100
            // loses 5, and 25 or less loses nothing.
            float above = health - t.pulseFloor * max;
            return above <= 0f ? 0f : Math.Min(t.pulseDamage, above);
        }

        /// <summary>The things that cure his madness.</summary>
        public static bool Cures(ThingKind kind)
            => kind == ThingKind.Cigarettes || kind == ThingKind.Bottle;
    }
}
