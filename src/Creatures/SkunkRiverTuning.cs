/*
 * Holds the frog's tuning numbers as one ScriptableObject asset, shared through a static cache.
 * Load reads the asset from Resources on first call and keeps it for the rest of the session, and
 * ResetStatics clears that cache when a play session starts. Other creature code reads the public
 * fields; SkunkRiverCroaks.NextGap, for one, takes its four croak values from here.
 */
using UnityEngine;

namespace Husk.Creatures
{
    /// <summary>
    /// The skunk river frog's numbers, as data rather than guesses.
    /// Browse it at HUSK/Skunk River Tuning.
    ///
    /// It follows players along the creek under the water, surfaces and chases
    /// them near the river, bites, and is driven back into the water by fire
    /// (a burning lighter or the spray can's jet; the flashlight does nothing
    /// to it). Once the hunt is on it ranges further and bites harder.
    /// </summary>
    [CreateAssetMenu(fileName = "SkunkRiverTuning", menuName = "HUSK/Skunk River Tuning")]
    public class SkunkRiverTuning : ScriptableObject
    {
        /// <summary>
        /// The one instance every Load caller shares. An edit to it in Play is seen at once by
        /// every reader.
        /// </summary>
        private static SkunkRiverTuning loaded;

        // A domain reload keeps static fields: the cached tuning, and whatever
        // the Inspector last changed in Play, are from the session that just
        // ended. Re-read the asset every play session.
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() => loaded = null;

        /// <summary>
        /// After the first call the null checks are skipped and the cached object is returned, so
        /// Resources is not searched again until ResetStatics clears it.
        /// </summary>
        public static SkunkRiverTuning Load()
        {
            // This finds the asset only if it is named SkunkRiverTuning and sits in a Resources
            // folder; the CreateAssetMenu fileName gives new assets that name.
            if (loaded == null) loaded = Resources.Load<SkunkRiverTuning>(
                        "SkunkRiverTuning");
            // Fallback when no asset is found: a fresh in-memory instance holding the field
            // defaults written below. It is cached like a loaded asset, so later calls keep
            // returning it and Inspector edits to a project asset never reach it.
            if (loaded == null) loaded = CreateInstance<SkunkRiverTuning>();
            return loaded;
        }

        /// <summary>
        /// The Min and Range attributes limit values only where they are edited in the Inspector.
        /// Values assigned from code are not limited.
        /// </summary>
        [Header("Under the water")]
        [Tooltip("How fast it follows players along the creek while it is under the water, out of sight (metres a second).")]
        [Min(1f)] public float submergedSpeed = 7f;
        /// <summary>
        /// Measured from the water's edge, not the centre line: the same measure
        /// SkunkRiverPlaces.FromRiver returns, which is 0 anywhere in the water.
        /// </summary>
        [Tooltip("It follows a player along the creek while they are this close to the river (metres from the water's edge).")]
        [Min(5f)] public float followDistance = 120f;
        [Tooltip("After it has gone back into the water, no hot spot wakes it for this long (seconds).")]
        [Min(0f)] public float cooldownSeconds = 40f;
        /// <summary>
        /// These hunt-time values sit beside their ordinary ones. Nothing here chooses between the
        /// two sets.
        /// </summary>
        [Tooltip("The same once the hunt is on (8 of the 11 parts are on the Cessna).")]
        [Min(0f)] public float huntCooldownSeconds = 6f;

        [Header("Coming out")]
        [Tooltip("It surfaces, croaking, and stares this long before it climbs out (seconds): the warning to run.")]
        [Min(0.2f)] public float surfaceSeconds = 1.6f;
        [Tooltip("Sanity the player it came out for loses when it surfaces (out of SanityTuning.maxSanity).")]
        [Min(0f)] public float surfaceSanityLoss = 8f;

        [Header("The chase")]
        [Tooltip("Chasing on two legs (metres a second; its Charge clip is made for 4.5). A player running (4.4) only just keeps ahead.")]
        [Min(1f)] public float chargeSpeed = 4.5f;
        [Tooltip("During the hunt it bounds on all fours (its Hunt clip is made for 6.0).")]
        [Min(1f)] public float huntSpeed = 7.5f;
        [Tooltip("It gives up once the player it chases is this far from the river (metres from the water's edge) and goes back in (question 103: \"if you get far enough away from the river he retreats back\").")]
        [Min(5f)] public float giveUpDistance = 30f;
        [Tooltip("The same during the hunt.")]
        [Min(5f)] public float huntGiveUpDistance = 45f;
        [Tooltip("Once the hunt is on (8 of the 11 parts on the Cessna; owner, 2026-11-22: \"able to leave their areas\") it comes out for anyone in the moonlight this close to the water, hot spot or not (metres from the water's edge).")]
        [Min(5f)] public float huntNoticeDistance = 70f;
        [Tooltip("During the hunt it chases anywhere (not into the house), giving up only past this far from them (metres) or after huntMaxChaseSeconds.")]
        [Min(10f)] public float huntChaseDistance = 160f;
        /// <summary>
        /// Has no tooltip of its own. The huntChaseDistance tooltip names it as the time limit on a
        /// hunt chase, the hunt counterpart of maxChaseSeconds.
        /// </summary>
        [Min(5f)] public float huntMaxChaseSeconds = 90f;
        [Tooltip("During the hunt, seconds between bites.")]
        [Min(0f)] public float huntStrikeGapSeconds = 0.9f;
        [Tooltip("It never goes further than this from the river itself (metres from the water's edge), until the hunt.")]
        [Min(5f)] public float maxLandDistance = 40f;
        [Tooltip("A chase lasts at most this long (seconds), then it goes back in.")]
        [Min(3f)] public float maxChaseSeconds = 35f;
        [Tooltip("If the one it chased got away and someone else is this close to it (and near the river), it goes for them instead (metres).")]
        [Min(0f)] public float retargetDistance = 12f;

        [Header("The bite")]
        [Tooltip("It bites a player this close (metres).")]
        [Min(0.5f)] public float biteReach = 1.5f;
        [Tooltip("Health one bite takes (out of 100).")]
        [Min(1f)] public float biteDamage = 20f;
        [Tooltip("During the hunt one bite takes this much.")]
        [Min(1f)] public float huntBiteDamage = 40f;
        [Tooltip("A bite takes this long, standing (seconds; the Strike clip).")]
        [Min(0.6f)] public float strikeSeconds = 1.1f;
        [Tooltip("After a bite it waits at least this long before the next (seconds).")]
        [Min(0f)] public float strikeGapSeconds = 1.8f;

        [Header("Fire drives it back (the lighter burning, or the spray can; the flashlight does nothing to it)")]
        [Tooltip("How far a burning lighter's flame reaches it (metres).")]
        [Min(0.5f)] public float burnReach = 3.5f;
        [Tooltip("How far the spray can's jet reaches it (metres).")]
        [Min(0.5f)] public float sprayReach = 7f;
        [Tooltip("The flame must point at it within this angle of where the player looks (degrees).")]
        [Range(5f, 90f)] public float fireAngle = 40f;
        [Tooltip("Seconds the flame has to stay on it before it flinches and flees into the water.")]
        [Min(0.05f)] public float fireSeconds = 0.5f;
        [Tooltip("How long it recoils (seconds; the Flinch clip).")]
        [Min(0.2f)] public float flinchSeconds = 0.9f;
        [Tooltip("After fire drove it off, it stays in the water this long (seconds).")]
        [Min(0f)] public float fireAwaySeconds = 60f;

        [Header("Going back in")]
        [Tooltip("Running back to the water's edge gives up after this long (seconds): it dives from where it is.")]
        [Min(2f)] public float maxReturnSeconds = 25f;
        [Tooltip("How long its dive back in takes (seconds).")]
        [Min(0.2f)] public float diveSeconds = 1.1f;

        [Header("Croaks (question 103: \"really messed up scary frog sounds when you get near it\")")]
        [Tooltip("A player hears its croaks within this distance (metres).")]
        [Min(5f)] public float croakHeardDistance = 45f;
        [Tooltip("Gap between croaks with the player right beside it (seconds).")]
        [Min(0.3f)] public float croakGapNear = 1.4f;
        /// <summary>
        /// Should stay above croakGapNear, since nothing enforces the order. With the defaults, at
        /// 22.5 m t is 0.5, so the gap is 3.95 s.
        /// </summary>
        [Tooltip("Gap between croaks at the edge of hearing (seconds).")]
        [Min(0.5f)] public float croakGapFar = 6.5f;
        /// <summary>
        /// Kept at most 1 by its Range, so gaps out of the water are never longer. Continuing the
        /// example, 3.95 × 0.6 = 2.37 s, and the chance factor of 0.8 to 1.25 then gives 1.896 to
        /// 2.9625 s.
        /// </summary>
        [Tooltip("Gaps are this much shorter while it is out of the water (0.6: 60 % as long).")]
        [Range(0.2f, 1f)] public float croakGapOutScale = 0.6f;
    }
}
