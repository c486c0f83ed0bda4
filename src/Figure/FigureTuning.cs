/*
 * A ScriptableObject asset of figure tuning values set in the inspector, with a few methods that
 * turn the count of found items into behaviour. Appears and CanCatch compare the count with the
 * two thresholds, StandOff builds on CanCatch, and Speed and AwayTime scale or interpolate from
 * the fields. Speed, AwayTime, Appears and CanCatch each read Husk.Core.Hunt.IsOn first. While it
 * is true they ignore the item count and return the hunt values or true, so their results can
 * change between calls with no change to this asset.
 */
using UnityEngine;

namespace Husk.Figure
{
    /// <summary>
    /// How the figure behaves: when it may start its hunt, how fast it comes,
    /// how it stands and watches, how long it stays away, and how many metres
    /// tall it is. Distances are metres, speeds metres a second.
    /// </summary>
    [CreateAssetMenu(menuName = "HUSK/Figure Tuning", fileName = "FigureTuning")]
    public class FigureTuning : ScriptableObject
    {
        /// <summary>
        /// Appears and CanCatch read these two thresholds separately, each with its own comparison
        /// against the item count.
        /// </summary>
        [Header("When")]
        [Tooltip("The figure is not in the house at all until this many items have been found.")]
        public int itemsBeforeItAppears = 2;
        /// <summary>
        /// At or above this count CanCatch is true, which makes StandOff return zero instead of a
        /// stalking distance.
        /// </summary>
        [Tooltip("Until this many items have been found it only stalks: it comes close, watches, and leaves. From then on it can catch you.")]
        public int itemsBeforeItCanCatch = 4;
        /// <summary>
        /// Ticked, this makes both Appears and CanCatch return true, so StandOff is zero from the
        /// start. Speed and AwayTime still follow the item count unless the hunt is on.
        /// </summary>
        [Header("Testing")]
        [Tooltip("Tick to have it in the house and hunting from the start of a run, whatever the item count. Untick before real play.")]
        public bool testHuntFromTheStart = false;

        [Header("Speed (metres per second; you walk at about 2.4 and run at about 4.4)")]
        [Tooltip("Stalking speed with the lighter lit, when it first appears.")]
        [Min(0.1f)] public float speedLit = 0.85f;
        [Tooltip("Added to its speed for every item found.")]
        [Min(0f)] public float speedPerItem = 0.1f;
        /// <summary>
        /// Min(1) keeps the dark speed at least as fast as the lit speed for the same item count.
        /// </summary>
        [Tooltip("Its speed is multiplied by this while your flame is out.")]
        [Min(1f)] public float darkSpeedMultiplier = 1.6f;
        [Tooltip("Its speed is multiplied by this while it is walking away.")]
        [Min(0.5f)] public float withdrawSpeedMultiplier = 1.4f;

        [Header("Stalking")]
        [Tooltip("While it only stalks, it stops this far from you (metres) when it first appears...")]
        [Min(1f)] public float standOffStart = 7f;
        [Tooltip("...and comes this much closer for every item found...")]
        [Min(0f)] public float standOffCloserPerItem = 0.8f;
        [Tooltip("...but never closer than this.")]
        [Min(1f)] public float standOffMinimum = 2.5f;
        /// <summary>
        /// This is a share of StandOff, not a distance. With a 4.6 m stand-off and 0.75 it backs
        /// away once you are inside 3.45 m.
        /// </summary>
        [Tooltip("While it only stalks, if you come closer than this share of its stand-off distance it backs away from you (0.75 = three quarters).")]
        [Range(0.2f, 1f)] public float backsAwayInside = 0.75f;
        [Tooltip("How fast it backs away, in metres per second (you walk at about 2.4).")]
        [Min(0.5f)] public float backAwaySpeed = 3.2f;
        /// <summary>
        /// In watchSeconds, x is the shortest and y the longest. In awaySeconds, x is the value
        /// with few items found and y the value with all found, and AwayTime interpolates between
        /// them.
        /// </summary>
        [Tooltip("How long it stands and watches before leaving, in seconds (shortest, longest).")]
        public Vector2 watchSeconds = new Vector2(5f, 10f);
        [Tooltip("How long it stays away after leaving, in seconds: with few items found, and with all of them found.")]
        public Vector2 awaySeconds = new Vector2(40f, 14f);

        [Header("Hunting (once it can catch you)")]
        [Tooltip("It hunts for this many seconds, then backs off for a while. In the dark it does not back off.")]
        [Min(1f)] public float huntSeconds = 25f;
        [Tooltip("The hunting time only counts down while it is within this many metres of you, so the walk over does not use it up.")]
        [Min(1f)] public float huntCountsWithin = 8f;
        [Tooltip("How close it has to get to catch you, in metres.")]
        [Min(0.3f)] public float catchDistance = 1.1f;
        [Tooltip("If it cannot walk right up to you (you are squeezed in beside furniture), it can still reach you from this far...")]
        [Min(0.5f)] public float reachDistance = 2.3f;
        [Tooltip("...after standing over you for this many seconds.")]
        [Min(0.1f)] public float reachSeconds = 1.3f;

        [Header("Damage (you start with 100 health)")]
        [Tooltip("Health lost when it catches you during a hunt. 100 or more kills outright.")]
        [Min(0f)] public float catchDamage = 100f;
        [Tooltip("While it only stalks it backs away from you. If you corner it and reach it anyway, it lashes out for this much and then leaves.")]
        [Min(0f)] public float strikeDamage = 40f;
        [Tooltip("How close you have to come for it to lash out, in metres.")]
        [Min(0.3f)] public float strikeDistance = 1.3f;

        [Header("Fire (owner, 2026-11-20: only the spray can's flame hurts it; the lighter alone only burns the corn)")]
        [Tooltip("Tick to let the spray can's flame drive it off: hold right mouse with a spray can while facing it.")]
        public bool burningDrivesItOff = true;
        [Tooltip("Not used for the figure any more: the lighter's own small flame does nothing to it (it still burns the corn).")]
        [Min(0.5f)] public float burnReach = 4f;
        [Tooltip("The spray can's fire reaches it from this far, in metres.")]
        [Min(0.5f)] public float sprayReach = 7f;
        [Tooltip("How long the spray can's fire has to stay on it, without a break, before it gives way, in seconds. Anything shorter does nothing, so one tap will not send it off. While the fire is on it, it stops coming.")]
        [Min(0.05f)] public float burnSecondsToDriveOff = 1.5f;
        [Tooltip("How fast it scurries away when burned, in metres per second (you run at about 4.4).")]
        [Min(0.5f)] public float scurrySpeed = 5.5f;
        [Tooltip("When burned it runs to a random room at least this far from you, in metres.")]
        [Min(1f)] public float scurryAtLeastThisFar = 7f;
        [Tooltip("How long it stays away after being burned, in seconds, counted from when it reaches the room it ran to (so it cannot start stalking again the moment it gets there).")]
        [Min(1f)] public float burnedAwaySeconds = 14f;

        [Header("The hunt (owner, 2026-11-20: as aggressive as possible once 8 of the 11 parts are on the Cessna; Core/Hunt)")]
        [Tooltip("Once the hunt is on: how fast it comes for the nearest player, in metres per second, lit or dark (you run at about 4.4).")]
        [Min(0.5f)] public float huntSpeed = 4f;
        [Tooltip("Once the hunt is on: how long it stays away after the spray can drives it off, in seconds (counted from when it reaches the room it ran to).")]
        [Min(0.5f)] public float huntBurnedAwaySeconds = 5f;
        /// <summary>
        /// While the hunt is on, AwayTime returns this value directly, whatever the item count.
        /// </summary>
        [Tooltip("Once the hunt is on: how long it stays away after any other break (a blow, no way through), in seconds.")]
        [Min(0.5f)] public float huntAwaySeconds = 3f;

        [Header("Coming up from the cellar (owner, 2026-11-20)")]
        [Tooltip("Tick to have it first come into the house by crawling out of the crack in the root cellar's east wall (CellarCracks). Unticked, it simply appears in the room farthest from you, as it used to.")]
        public bool firstComesFromTheCellar = true;
        [Tooltip("Seconds it takes to crawl out of the crack.")]
        [Min(0.5f)] public float emergeSeconds = 4f;
        [Tooltip("It waits in the wall while anyone is closer than this to the crack, in metres.")]
        [Min(0f)] public float emergeClearance = 4f;

        [Header("Fairness")]
        [Tooltip("It never appears closer to you than this, in metres.")]
        [Min(1f)] public float appearAtLeastThisFar = 10f;

        [Header("Playing together")]
        [Tooltip("Co-op: once it has picked whom to go after (the player most alone), it keeps them at least this many seconds before it may switch.")]
        [Min(1f)] public float targetHoldSeconds = 25f;
        [Tooltip("Co-op: if the caught player's PC never says how the struggle went, it lets go after this many seconds (and the blow lands).")]
        [Min(5f)] public float catchAnswerTimeout = 30f;
        [Tooltip("Co-op: it hits anyone it touches, not only the player it is after. While it hunts someone and swats a friend who is in its way: unticked, it keeps hunting; ticked, it leaves, as after any other blow (then a friend can end a hunt by taking a swat). While it only stalks, a blow on anyone always makes it leave.")]
        public bool hitOnSomeoneInItsWayEndsTheHunt = false;
        [Tooltip("Co-op (0.32.2): while it hunts, a friend who gets in its way is grabbed (the typing escape, as the player it hunts gets) instead of swatted. The swat came every 1.5 s with no chance to break free, so a friend at full health was down in about 3 s (playtest 2026-11-26). Unticked: the old swat.")]
        public bool grabSomeoneInItsWay = true;

        /// <summary>
        /// Settings is a Serializable class, so its fields show up nested under this header and
        /// start from the defaults declared in FigureVoice.Settings.
        /// </summary>
        [Header("Its voice (the owner's recordings; when and how often it speaks)")]
        public FigureVoice.Settings voice = new FigureVoice.Settings();

        [Header("Size (metres)")]
        public float standingHeight = 2.44f;

        /// <summary>Is it coming at all this run, with this many items found.</summary>
        public bool Appears(int items) =>
            testHuntFromTheStart || Husk.Core.Hunt.IsOn || items >= itemsBeforeItAppears;

        /// <summary>May it catch the player, with this many items found.</summary>
        public bool CanCatch(int items) =>
            testHuntFromTheStart || Husk.Core.Hunt.IsOn || items >= itemsBeforeItCanCatch;

        /// <summary>Its speed, in metres per second.</summary>
        public float Speed(int items, bool lighterLit)
        {
            // Once the hunt is on (0.32.0): faster, and it stops standing off: it
            // comes right at you whether your flame is lit or not.
            if (Husk.Core.Hunt.IsOn) return huntSpeed;
            // Mathf.Max(0, items) stops a negative count from pulling the speed below speedLit.
            // With the defaults and 3 items this gives 0.85 + 0.1 × 3 = 1.15 m/s.
            float s = speedLit + speedPerItem * Mathf.Max(0, items);
            // The dark multiplier is applied after the per-item increase. For example, 1.15 × 1.6
            // gives 1.84 m/s with the flame out.
            return lighterLit ? s : s * darkSpeedMultiplier;
        }

        /// <summary>How close it comes to a player before it stops, in metres.</summary>
        public float StandOff(int items)
        {
            // Whenever catching is allowed (by item count, the hunt, or the test tick) it stops at
            // zero metres and comes right up to the player.
            if (CanCatch(items)) return 0f;
            // Each item brings it closer, down to the minimum. With the defaults, 3 items give 7 −
            // 0.8 × 3 = 4.6 m. From 6 items the formula gives 2.2 m, so the 2.5 m minimum applies.
            return Mathf.Max(standOffMinimum,
                             standOffStart - standOffCloserPerItem * Mathf.Max(0, items));
        }

        /// <summary>How long it stays away after leaving, in seconds.</summary>
        public float AwayTime(int items, int totalItems)
        {
            // Once the hunt is on: back off far less often, so it is rarely out of
            // the house for long (Core/Hunt).
            if (Husk.Core.Hunt.IsOn) return huntAwaySeconds;
            // t is the share of items found. Clamp01 keeps counts above the total from going past
            // awaySeconds.y. A total of zero or less counts as everything found (t = 1).
            float t = totalItems <= 0 ? 1f : Mathf.Clamp01(items / (float)totalItems);
            // Lerp runs from the few-items value to the all-items value. With the defaults 40 and
            // 14 and 5 of 10 items, t = 0.5 gives 40 + (14 − 40) × 0.5 = 27 seconds.
            return Mathf.Lerp(awaySeconds.x, awaySeconds.y, t);
        }
    }
}
