/*
 * Holds every level, distance and timing the zone ambience reads, as fields on an editable asset.
 * ZoneAmbience loads it in Setup by ResourcePath, or creates a fresh instance carrying these
 * defaults when none is found, then builds its layers from it; UseTuning swaps in another set and
 * rebuilds them. Volumes are read through closures every frame, but standing positions and ranges
 * are copied into the layers when they are built, so changing those needs a rebuild.
 */
using UnityEngine;

namespace Husk.Audio
{
    /// <summary>
    /// The zone ambience's levels and world numbers, as a ScriptableObject so they can be tried
    /// differently without a recompile.
    ///
    /// How to use it: in Assets/Resources, right click, Create, HUSK, Zone Ambience Tuning, and
    /// save the result as a file named exactly ZoneAmbienceTuning (the name Resources.Load asks
    /// for). With no file present the class's own defaults stand.
    /// </summary>
    [CreateAssetMenu(menuName = "HUSK/Zone Ambience Tuning", fileName = "ZoneAmbienceTuning")]
    public class ZoneAmbienceTuning : ScriptableObject
    {
        /// <summary>
        /// Must match the asset's file name inside a Resources folder, since Resources.Load finds
        /// it by this path.
        /// </summary>
        public const string ResourcePath = "ZoneAmbienceTuning";

        /// <summary>
        /// Weight maps depth from minus fadeMetres to plus fadeMetres through a smoothstep. With
        /// 45, a spot 22.5 m inside a zone gives along 0.75 and weight about 0.84; a bed's gain is
        /// its square root, about 0.92.
        /// </summary>
        [Header("Crossfading")]
        [Tooltip("How far either side of a boundary between two zones the sounds take to hand over, in metres. On the boundary itself both are half there.")]
        [Min(1f)]
        public float fadeMetres = 45f;
        /// <summary>
        /// Each frame a layer closes 1 - exp(-followSpeed * dt) of its gap. At 2.5, about 8% of a
        /// gap is left after one second.
        /// </summary>
        [Tooltip("How quickly a sound follows the volume it should have, as a share of the gap each second (higher is quicker).")]
        [Min(0.1f)]
        public float followSpeed = 2.5f;

        [Header("Beds: a sound that fills a whole zone (volume 0 to 1; the recordings are all brought to about the same loudness)")]
        [Range(0f, 1f)] public float creekWater = 0.2f;
        [Range(0f, 1f)] public float creekFrogs = 0.1f;
        [Range(0f, 1f)] public float forestWind = 0.22f;
        [Range(0f, 1f)] public float prairieWind = 0.22f;

        [Header("Crickets (owner, 2026-11-23: \"Crickets outside\", soft; they go quiet near a creature)")]
        [Tooltip("Field crickets all over the forest, the prairie and the airstrip. Soft: well under the wind.")]
        [Range(0f, 1f)] public float crickets = 0.07f;
        [Tooltip("The creek's own crickets, under its water and frogs.")]
        [Range(0f, 1f)] public float cricketsByTheCreek = 0.06f;
        /// <summary>
        /// Distances are measured across the ground, with height ignored, and the nearest creature
        /// is looked up again every quarter second.
        /// </summary>
        [Tooltip("With a creature (the Fence Rail Dog, a mimic in its true form, the Skunk River Creature out of the water) this near, in metres, the crickets are silent.")]
        [Min(0f)] public float cricketsSilentWithin = 14f;
        [Tooltip("Beyond this many metres from the nearest creature they are all there again.")]
        [Min(1f)] public float cricketsFullBeyond = 32f;
        [Tooltip("Seconds for them to fall silent when a creature comes near (quick, as real crickets do).")]
        [Min(0.05f)] public float cricketsHushSeconds = 0.8f;
        [Tooltip("Seconds for them to come all the way back once it has gone (slow: they start again one by one).")]
        [Min(0.1f)] public float cricketsReturnSeconds = 9f;

        /// <summary>
        /// WindShare is 1 minus each zone's weight times its missing share, clamped to 0.1..1. On
        /// the forest and prairie edge, where both weights are 0.5, that gives 1 - 0.35 - 0.35 =
        /// 0.3.
        /// </summary>
        [Header("The house's own wind: the share of it left in each zone (1 is all of it)")]
        [Range(0f, 1f)] public float windInCreek = 0.4f;
        [Range(0f, 1f)] public float windInForest = 0.3f;
        [Range(0f, 1f)] public float windInPrairie = 0.3f;

        /// <summary>
        /// A standing sound targets its full volume within carries + 20 m of the listener, and 0
        /// beyond that. Its source rolls off linearly from 4 m to carries, so it is already silent
        /// before that cutoff is reached.
        /// </summary>
        [Header("Things that stand somewhere: heard from there, fading with distance")]
        [Tooltip("The windmill's clank, from the windmill in the prairie (x 30, z -230).")]
        public Vector3 windmillAt = new Vector3(30f, 6f, -230f);
        [Range(0f, 1f)] public float windmillVolume = 0.22f;
        [Min(10f)] public float windmillCarries = 110f;
        [Tooltip("The loose roof sheet, from the east end of the hangar's roof (x 56..74, z 114..134).")]
        public Vector3 hangarSheetAt = new Vector3(74f, 7f, 254f);
        [Range(0f, 1f)] public float hangarSheetVolume = 0.15f;
        [Min(10f)] public float hangarSheetCarries = 80f;
        [Tooltip("The windsock, just off the strip's east side (x 106, z 190).")]
        public Vector3 windsockAt = new Vector3(106f, 4f, 290f);
        [Range(0f, 1f)] public float windsockVolume = 0.18f;
        [Min(10f)] public float windsockCarries = 55f;

        /// <summary>
        /// Each gap is drawn at random between x and y. Both timers reset once the forest weight
        /// falls under 0.3, and they run only while the game is playing and the director's master
        /// level is above 0.5.
        /// </summary>
        [Header("Things that happen now and then (heard from a random direction, muffled by distance)")]
        [Tooltip("An owl in the forest: seconds between one and the next (shortest, longest).")]
        public Vector2 owlEverySeconds = new Vector2(25f, 70f);
        /// <summary>
        /// Around takes the smaller value as the nearest, so the order does not matter. The
        /// one-shot's range is the farther value plus 40 m.
        /// </summary>
        [Tooltip("How far off the owl is, in metres (nearest, farthest).")]
        public Vector2 owlDistance = new Vector2(60f, 110f);
        [Range(0f, 1f)] public float owlVolume = 0.12f;
        [Tooltip("A creak in the forest: seconds between one and the next (shortest, longest).")]
        public Vector2 creakEverySeconds = new Vector2(12f, 35f);
        [Tooltip("How far off the creak is, in metres (nearest, farthest).")]
        public Vector2 creakDistance = new Vector2(15f, 45f);
        [Range(0f, 1f)] public float creakVolume = 0.2f;
        [Tooltip("The highs are cut off at this many hertz on those two, as far-off sounds lose them.")]
        [Min(500f)] public float farOffMuffleHz = 3200f;

        /// <summary>
        /// Duck moves by (1 - whileSomeoneTalks) / seconds each second. At 0.5, it reaches 0.5
        /// after 0.2 s, and returns to 1 in 1.2 s.
        /// </summary>
        [Header("While anyone in the game is talking (proximity voice, yours or a friend's)")]
        [Tooltip("The share of its volume every zone sound sinks to while somebody talks (0.5 is six decibels quieter).")]
        [Range(0.05f, 1f)] public float whileSomeoneTalks = 0.5f;
        [Tooltip("Seconds to sink when someone starts talking, and to come back when they stop.")]
        [Min(0.02f)] public float sinkSeconds = 0.2f;
        [Min(0.05f)] public float returnSeconds = 1.2f;
    }
}
