/*
 * Holds every number the fence rail dog's timing and movement read, as one shared asset that can
 * be edited without a rebuild. Load returns a single cached instance: the asset from Resources
 * when it exists, otherwise a fresh instance carrying the field defaults below. FenceRailDogBrain
 * reads the stare, charge, hide, cooldown, hunt and flashlight fields each tick, so a change to a
 * field takes effect on the next tick. ResetStatics clears the cache at the start of play, so each
 * run loads it again.
 */
using UnityEngine;

namespace Husk.Creatures
{
    /// <summary>
    /// All the timing for the fence rail dog: how far off it lurks, how close it
    /// will let a player come, how fast the rise, stare, charge and hide, how hard
    /// a sighting hits sanity, and how long it waits before it will be seen again.
    /// Nothing about it is hard-wired in script (rule 7, docs/TESTING.md): everything
    /// it does comes from here, so the write.php window and `husk set … 0` change it
    /// without a rebuild.
    ///
    /// Loaded from the asset at Resources/FenceRailDogTuning.asset; where that
    /// asset is missing (an old build, i.e. an old scene) it falls back to the
    /// defaults below, which match it.
    /// </summary>
    [CreateAssetMenu(menuName = "HUSK/Fence Rail Dog Tuning", fileName = "FenceRailDogTuning")]
    public class FenceRailDogTuning : ScriptableObject
    {
        [Header("Stalking")]
        [Tooltip("It keeps about this far from the player it follows (metres).")]
        [Min(5f)]          public float lurkDistance             = 26f;

        [Tooltip("It never comes closer than this while lurking (metres).")]
        [Min(3f)]          public float minLurkDistance          = 16f;

        [Tooltip("Walking speed while it stalks (metres a second).")]
        [Min(0.5f)]        public float lurkSpeed                = 3.2f;

        [Tooltip("How often it picks a new hidden spot near the player (seconds).")]
        [Min(0.5f)]        public float repositionSeconds        = 4f;

        [Header("Being seen")]
        [Tooltip("A player can see it this far away at most (metres). Beyond that it is lost in the dark.")]
        [Min(5f)]          public float sightDistance            = 55f;

        /// <summary>
        /// For example, 0.06 on a 1000-pixel-wide view leaves 60 pixels at each side that do not
        /// count.
        /// </summary>
        [Tooltip("How much of the screen's edge does not count (0.05 = it must be 5 % inside the edge).")]
        [Range(0f, 0.3f)]  public float screenMargin             = 0.06f;

        /// <summary>
        /// The brain charges this once, on the tick it passes from rising to staring.
        /// </summary>
        [Tooltip("Sanity a player loses when it stands up and stares at them (out of SanityTuning.maxSanity).")]
        [Min(0f)]          public float sanityLoss               = 15f;

        /// <summary>
        /// Charged on the tick the stare turns into a charge, in addition to the loss already taken
        /// when it began staring.
        /// </summary>
        [Tooltip("More sanity lost if they keep looking and it charges at them (owner, 2026-11-19: holding its gaze is worse).")]
        [Min(0f)]          public float chargeSanityLoss         = 15f;

        /// <summary>
        /// Starts when a hide ends and it goes back to lurking; until it runs out, being seen
        /// cannot make it rise.
        /// </summary>
        [Tooltip("After a sighting it cannot cost sanity again for this long (seconds).")]
        [Min(0f)]          public float cooldownSeconds          = 30f;

        [Header("The stare and the charge")]
        [Tooltip("How long it takes to rear up (the rigged body's Rise is about 1 s).")]
        [Min(0.05f)]       public float riseSeconds              = 1f;

        /// <summary>
        /// Only seen time counts, summed over the rise and the stare, but it is checked only while
        /// staring. With a 1 s rise and a player who never looks away, the charge comes 2 s into
        /// the stare.
        /// </summary>
        [Tooltip("It charges only if the player keeps looking at it this long, counted from when it is first seen (owner, 2026-11-19: more than 3 seconds).")]
        [Min(0.1f)]        public float chargeAfterLookSeconds   = 3f;

        /// <summary>
        /// The unseen time goes back to zero whenever the player looks again, so only one unbroken
        /// look away ends the stare.
        /// </summary>
        [Tooltip("If the player looks away for this long while it stands staring, it drops and slinks off to hide instead (no charge).")]
        [Min(0.05f)]       public float lookAwaySeconds          = 0.5f;

        /// <summary>
        /// Counted from the moment it starts staring, not from when it began to rise.
        /// </summary>
        [Tooltip("The longest it will stand and stare before slinking off (seconds).")]
        [Min(0.1f)]        public float stareSeconds             = 8f;

        [Tooltip("How long it takes to drop back onto all fours (the rigged body's Drop is about 0.8 s).")]
        [Min(0.05f)]       public float dropSeconds              = 0.8f;

        [Tooltip("Sprinting speed on all fours (metres a second).")]
        [Min(1f)]          public float sprintSpeed              = 13f;

        [Tooltip("How far past the player it runs before turning off (metres).")]
        [Min(1f)]          public float runPastDistance          = 9f;

        [Tooltip("It runs this far to one side of the player, so it passes by, not through them (metres).")]
        [Min(0f)]          public float passBySide               = 1.3f;

        /// <summary>
        /// Ends a charge that has not arrived, both in the normal loop and during the hunt.
        /// </summary>
        [Min(0.5f)]        public float maxChargeSeconds         = 4f;

        [Tooltip("How far away it hides after a charge (metres).")]
        [Min(5f)]          public float hideDistance             = 34f;

        /// <summary>
        /// Ends a hide that has not arrived; the cooldown then starts.
        /// </summary>
        [Min(0.5f)]        public float maxHideSeconds           = 8f;

        /// <summary>
        /// After each hunt charge it lurks for huntChargeEverySeconds; at 0 it charges again on the
        /// next tick.
        /// </summary>
        [Header("The hunt (owner, 2026-11-20: as aggressive as possible once 8 of the 11 parts are on the Cessna; Core/Hunt)")]
        [Tooltip("Once the hunt is on it charges instead of staring or hiding: seconds between one charge and the next (owner, question 80: \"Charge every ~8 s, 15 health\").")]
        [Min(0f)]          public float huntChargeEverySeconds   = 4f;

        [Tooltip("Once the hunt is on: how fast it charges, in metres per second.")]
        [Min(1f)]          public float huntSprintSpeed          = 17f;

        [Tooltip("Once the hunt is on, a charge that reaches the player takes this much health (out of 100), once per charge (owner, questions 79 and 80: \"A hit takes some health\", \"15 health\"). Before the hunt it never hurts.")]
        [Min(0f)]          public float huntHitDamage            = 25f;

        [Tooltip("How close the charging dog has to come to the player for the hit, in metres.")]
        [Min(0.3f)]        public float huntHitDistance          = 1.4f;

        /// <summary>
        /// The beam's time on the dog adds up by elapsed time; reaching this value sends it into
        /// hiding and starts the keep-away.
        /// </summary>
        [Header("The flashlight (owner, 2026-11-20: \"the flashlight will drive off the fence rail dog\"; fire does nothing to it)")]
        [Tooltip("Seconds a lit flashlight's beam has to stay on it before it flees.")]
        [Min(0.1f)]
        public float flashlightSeconds = 0.8f;
        [Tooltip("The cone, in degrees, inside which a flashlight counts as on the "
            + "dog: a little wider than the beam you see, so a dog running at you can "
            + "be caught in it.")]
        [Range(5f, 90f)]
        public float flashlightCone = 34f;
        /// <summary>
        /// With 0.5, a beam held on it for 0.6 s that then slips off for 0.4 s leaves 0.6 − 0.2 =
        /// 0.4 s of hold.
        /// </summary>
        [Tooltip("How fast the flashlight's hold on it fades when the beam slips off "
            + "it for a moment, as a share of how fast it builds (0 = it must stay on "
            + "without a break).")]
        [Range(0f, 1f)]
        public float flashlightSlipFade = 0.5f;
        [Header("Moonlight (owner, 2026-11-22: it can only see players under the moon; shade is safe)")]
        [Tooltip("Tick so that it only sees, chases and hits players in the moonlight: under a roof, in a building's moon shadow or deep in a dense forest they are safe from it.")]
        public bool onlyMoonlit = true;

        [Tooltip("Metres inside a dense forest past which the canopy hides a player from it.")]
        [Min(0f)]
        public float denseForestShade = 6f;


        /// <summary>
        /// While this runs out, being seen does not make it rise and the hunt does not make it
        /// charge.
        /// </summary>
        [Tooltip("After fleeing from the flashlight it keeps away this many seconds (no sightings, no charges), during the hunt too.")]
        [Min(1f)]
        public float flashlightAwaySeconds = 25f;
        [Tooltip("How far from the player it runs and keeps while it stays away, in metres.")]
        [Min(5f)]
        public float flashlightFleeDistance = 45f;

        /// <summary>
        /// The one shared instance; every caller of Load gets this same object.
        /// </summary>
        static FenceRailDogTuning loaded;

        /// <summary>
        /// Runs before the first scene loads, so a play session never reuses an instance cached by
        /// an earlier run.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() => loaded = null;

        /// <summary>
        /// Never returns null; the first call decides which instance every later call shares.
        /// </summary>
        public static FenceRailDogTuning Load()
        {
            if (loaded == null)
                loaded = Resources.Load<FenceRailDogTuning>("FenceRailDogTuning");
            // The fallback is only in memory, so it holds the defaults written above.
            if (loaded == null)
                loaded = ScriptableObject.CreateInstance<FenceRailDogTuning>();
            return loaded;
        }
    }
}
