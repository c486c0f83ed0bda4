/*
 * Holds per-house values for where pickups go and how strong they are, plus item counter and
 * ending fade timings, made as an asset from the Create menu. ItemSpawner reads the seed, can
 * counts, refill fraction and spray seconds when it lays out a visit.
 */
using UnityEngine;

namespace Husk.Items
{
    [CreateAssetMenu(menuName = "HUSK/Items Tuning", fileName = "ItemsTuning")]
    public class ItemsTuning : ScriptableObject
    {
        /// <summary>
        /// Read only in ItemSpawner.Start when no co-op network exists; zero falls back to the tick
        /// count.
        /// </summary>
        [Header("Testing")]
        [Tooltip("0 = items land somewhere different every run. Any other number = the same places every run (handy while testing).")]
        public int fixedSeed = 0;

        [Header("Lighter fluid")]
        [Tooltip("How many cans of lighter fluid are hidden in the house each run. (0.32.1, owner answer 177, double: it was 5.)")]
        [Min(0)] public int fuelCanCount = 10;
        /// <summary>
        /// Farm and zone counts are upper limits: spots within 6 units of an existing fuel can are
        /// skipped, and a shorter spot list places fewer.
        /// </summary>
        [Tooltip("How many lie out on the farm: on workbenches, crates, barrels and shelves in the sheds and barns.")]
        [Min(0)] public int fuelCansOnFarm = 6;
        [Tooltip("How many lie out in the zones: on the ground by the cabins, the hangar, the campsite and the other places people go.")]
        [Min(0)] public int fuelCansInZones = 8;
        /// <summary>
        /// Copied onto every fuel can spawned, inside the house or out.
        /// </summary>
        [Tooltip("How much one can refills, as a fraction of a full lighter. 0.5 = half a tank.")]
        [Range(0f, 1f)] public float fuelCanRefillFraction = 0.5f;

        [Header("Spray cans")]
        [Tooltip("How many aerosol cans are hidden in the house each run.")]
        [Min(0)] public int sprayCanCount = 2;
        [Tooltip("Seconds of flamethrower in one can.")]
        [Min(0.5f)] public float sprayCanSeconds = 8f;

        [Header("On-screen text")]
        [Tooltip("How long 'Items 3/8' stays fully visible after you put an item away, in seconds.")]
        [Min(0f)] public float counterHoldSeconds = 2.5f;
        [Tooltip("How long the item counter then takes to fade out, in seconds.")]
        [Min(0.01f)] public float counterFadeSeconds = 1.5f;

        [Header("Ending")]
        [Tooltip("How long the screen takes to go black after you open the front door, in seconds.")]
        [Min(0.01f)] public float escapeFadeSeconds = 2.5f;
    }
}
