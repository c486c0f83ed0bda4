/*
 * A Unity asset holds the numbers that pace and shape the corn growth, made from the create menu
 * and edited in the inspector. Two methods turn the count of items found into a value.
 * SpreadInterval reads the seconds between spreads from a per-count table, clamped and floored.
 * HighestFloor compares the count against three thresholds to pick the top floor the growth may
 * enter. The remaining fields are plain serialized settings whose attributes only bound what the
 * inspector accepts.
 */
using UnityEngine;
using UnityEngine.Serialization;

namespace Husk.Growth
{
    /// <summary>
    /// The few numbers the whole growth is tuned with.
    /// </summary>
    [CreateAssetMenu(menuName = "HUSK/Growth Tuning", fileName = "GrowthTuning")]
    public class GrowthTuning : ScriptableObject
    {
        /// <summary>The pace from the end of the previous owner playtest (2026-11-21), now a default:
        /// with 0 items the next patch comes after 42 seconds, and then it gets a bit quicker with every
        /// item until, with all 8, there is one every two seconds. Start slow, speed up: that is the plan.</summary>
        public static float[] DefaultSecondsBetweenSpreads()
            => new[] { 42f, 37.5f, 33f, 27f, 22.5f, 18f, 15f, 10.5f, 2.1f };

        /// <summary>
        /// The initializer calls DefaultSecondsBetweenSpreads, which builds a new array on every
        /// call, so each asset gets its own table and editing one never changes the defaults or
        /// another asset.
        /// </summary>
        [Header("Speed")]
        [Tooltip("Seconds between one new patch of growth and the next. One number per item count: "
               + "the first is for 0 items found, the last for all 8. Smaller = faster. "
               + "It starts slow and gets quicker with every item.")]
        public float[] secondsBetweenSpreads = DefaultSecondsBetweenSpreads();

        [Tooltip("Multiplies the speed of everything the growth does. Leave at 1. Set to 10 to watch it take over the house quickly while testing.")]
        [Min(0f)] public float testSpeedMultiplier = 1f;

        /// <summary>Seconds between two spreads once `items` items have been found.</summary>
        public float SpreadInterval(int items)
        {
            // A missing or empty table falls back to one spread every 10 seconds instead of
            // indexing into nothing.
            if (secondsBetweenSpreads == null || secondsBetweenSpreads.Length == 0) return 10f;
            // Counts outside the table are clamped to its ends: with the nine default entries, -1
            // items reads 42 seconds and 12 items reads 2.1 seconds.
            float seconds = secondsBetweenSpreads[Mathf.Clamp(items, 0, secondsBetweenSpreads.Length - 1)];
            // The 0.05 second floor keeps a zero or negative entry typed into the inspector from
            // giving an interval that is not positive.
            return Mathf.Max(0.05f, seconds);
        }

        /// <summary>The highest floor the growth may enter once `items` items have been found: -1 for none
        /// yet, 0 for the ground floor, 1 for upstairs, 2 for the attic.</summary>
        public int HighestFloor(int items)
        {
            // The thresholds are checked from the attic down, so the highest floor whose threshold
            // is met wins: with 2, 4 and 6, five items passes the upstairs test and returns 1, and
            // one item falls through to -1.
            if (items >= itemsForAttic) return 2;
            if (items >= itemsForUpstairs) return 1;
            if (items >= itemsForGroundFloor) return 0;
            return -1;
        }

        [Header("Fairness")]
        [Tooltip("Seconds of warning (rustling and small sprouts) before a patch becomes deadly.")]
        [Min(0.5f)] public float warningSeconds = 2.5f;
        [Tooltip("Health lost each time full-grown corn hits you. You start with 100.")]
        [Min(0f)] public float damagePerHit = 30f;
        [Tooltip("Seconds between hits while you stand in it. The first hit lands the moment you step in.")]
        [Min(0.1f)] public float secondsBetweenHits = 0.8f;
        [Tooltip("How far inside a deadly patch you have to step before it gets you, in metres. Bigger = more forgiving at the edges.")]
        [Range(0f, 0.4f)] public float edgeForgiveness = 0.12f;

        [Header("A quiet start (owner, 2026-11-20)")]
        [Tooltip("The corn does not grow or spread at all until this many items have been found: "
               + "the patch in the cellar is just there. It gives players a while to walk the house "
               + "with only an eerie feeling.")]
        [Min(0)] public int itemsBeforeItGrows = 2;

        [Header("Escalation (items needed before the growth may enter a floor)")]
        [FormerlySerializedAs("pagesForGroundFloor")] public int itemsForGroundFloor = 2;
        [FormerlySerializedAs("pagesForUpstairs")]    public int itemsForUpstairs = 4;
        [FormerlySerializedAs("pagesForAttic")]       public int itemsForAttic = 6;
        [Tooltip("From this many items on, the growth prefers to spread towards you.")]
        [FormerlySerializedAs("pagesBeforeItReaches")]
        public int itemsBeforeItReaches = 6;
        /// <summary>
        /// This chance is used only once the item count has reached itemsBeforeItReaches.
        /// </summary>
        [Tooltip("When it is reaching: the chance that each new patch is the one nearest to you (0 = never, 1 = always).")]
        [Range(0f, 1f)] public float reachChance = 0.6f;

        [Header("New seeds (a fresh patch somewhere else, one per item picked up)")]
        [Tooltip("A new seed appears at least this many steps (metres, roughly) away from you.")]
        public int seedMinSteps = 8;
        [Tooltip("How many seeds burst out at once when the last item is taken.")]
        public int seedsOnLastPage = 4;

        [Header("Fire (hold right mouse with the lighter lit)")]
        [Tooltip("How close the flame has to be to a patch to burn it, in metres.")]
        [Min(0.5f)] public float burnReach = 1.5f;
        [Tooltip("With a spray can the fire reaches this far, but only in front of you.")]
        [Min(0.5f)] public float sprayReach = 5f;
        [Tooltip("With a spray can a patch shrivels this many times faster.")]
        [Min(1f)] public float sprayBurnSpeed = 3f;
        [Tooltip("Seconds of flame it takes to make one patch shrivel.")]
        [Min(0.05f)] public float burnSeconds = 0.6f;
        [Tooltip("A burned patch stays down for at least this many seconds...")]
        [Min(0.5f)] public float recedeMinSeconds = 5f;
        [Tooltip("...and at most this many, before it starts to come back (with the usual warning).")]
        [Min(0.5f)] public float recedeMaxSeconds = 8f;

        [Header("Looks")]
        [Tooltip("Seconds a patch takes to grow from sprouts to full height once the warning is over.")]
        [Min(0.1f)] public float growSeconds = 1.4f;
        /// <summary>
        /// Range keeps the stalk count between 1 and 16 in the inspector, so a patch always has at
        /// least one stalk.
        /// </summary>
        [Tooltip("Stalks per patch (one patch is one square metre of floor).")]
        [Range(1, 16)] public int stalksPerCell = 7;
        public float stalkMinHeight = 1.2f;
        public float stalkMaxHeight = 2.1f;
    }
}
