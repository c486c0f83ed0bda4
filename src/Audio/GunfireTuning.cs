using UnityEngine;

namespace Husk.Audio
{
    /// <summary>
    /// How often player-made gunfire is heard far off, and how: every so
    /// many minutes one burst comes from beyond a checkpoint barricade,
    /// and every now and then several guns open up at once for a few
    /// seconds. Asset > GunfireTuning.
    ///
    /// Going by eye — the owner asked for it:
    /// roughly 8 to 10 minutes of play between bursts, and from
    /// four or five minutes in at the earliest (a run that ends in under
    /// five minutes has none), about 5 to 8 minutes between guns opening
    /// up in force. Volume, muffling, the reach of a burst, how many shots
    /// a burst is made of: agreed across clients like the ambience knobs,
    /// and therefore here, not a setting on the machine.
    /// </summary>
    [CreateAssetMenu(menuName = "HUSK/Gunfire Tuning", fileName = "GunfireTuning")]
    public class GunfireTuning : ScriptableObject
    {
        /// <summary>
        /// The asset's name under a Resources folder; the asset file must keep this name.
        /// </summary>
        public const string ResourcePath = "GunfireTuning";

        /// <summary>
        /// Each Vector2 here holds (shortest, longest) in x and y. The defaults of 480 to 600
        /// seconds are the 8 to 10 minutes asked for.
        /// </summary>
        [Header("When")]
        [Tooltip("Seconds of play between one burst and the next (shortest, longest). The owner asked for every 8 to 10 minutes.")]
        public Vector2 secondsBetweenBursts = new Vector2(480f, 600f);
        [Tooltip("Seconds of play from the start of a run to the first burst (shortest, longest).")]
        public Vector2 firstBurstAfterSeconds = new Vector2(480f, 600f);

        [Header("Where it comes from")]
        [Tooltip("It comes from beyond one of the checkpoint barricades, picked at random. The most metres, along the edge of the map, that it may come from either side of the barricade.")]
        [Min(0f)] public float alongTheEdge = 150f;
        [Tooltip("How many metres beyond the barricade, outside the map (shortest, longest).")]
        public Vector2 beyondTheEdge = new Vector2(10f, 60f);
        /// <summary>
        /// With the defaults, a burst pushed out to 250 metres is still well inside the 900 metres
        /// it can be heard at.
        /// </summary>
        [Tooltip("A burst is never made to sound nearer to a player than this, in metres: a player standing at the edge of the map hears it as if it were this far off.")]
        [Min(0f)] public float nearestAudibleMetres = 250f;

        [Header("What it sounds like")]
        [Range(0f, 1f)] public float volume = 0.5f;
        [Tooltip("The highs are cut off at this many hertz, as far-off gunfire loses them.")]
        [Min(100f)] public float muffleHz = 900f;
        [Tooltip("Beyond this many metres it cannot be heard at all.")]
        [Min(50f)] public float hearingDistance = 900f;
        [Tooltip("How much each shot is pitched down or up (lowest, highest; 1 is as recorded).")]
        public Vector2 pitch = new Vector2(0.92f, 1f);

        [Header("What a burst is made of")]
        [Tooltip("The chance (0 to 1) that a burst is one of the recorded far-off bursts, and not a burst made of single shots.")]
        [Range(0f, 1f)] public float chanceOfRecordedBurst = 0.4f;
        [Tooltip("A burst made of single shots: how many shots (fewest, most).")]
        public Vector2Int shotsInABurst = new Vector2Int(3, 7);
        [Tooltip("Seconds between one shot and the next (shortest, longest).")]
        public Vector2 secondsBetweenShots = new Vector2(0.12f, 0.45f);
        [Tooltip("The shots come from places up to this many metres apart (the shooters are not all in one spot).")]
        [Min(0f)] public float spread = 30f;

        /// <summary>
        /// The defaults in minutes: a barrage every 5 to 8 (300 to 480 s), and the first after 4 to
        /// 7 (240 to 420 s). A run shorter than four minutes hears none.
        /// </summary>
        [Header("Barrages (owner, question 104: every 5 to 8 minutes)")]
        [Tooltip("Seconds of play between one barrage (about five seconds of steady fire, several guns at once) and the next (shortest, longest). On top of the single bursts.")]
        public Vector2 secondsBetweenBarrages = new Vector2(300f, 480f);
        [Tooltip("Seconds of play from the start of a run to the first barrage (shortest, longest).")]
        public Vector2 firstBarrageAfterSeconds = new Vector2(240f, 420f);
        [Tooltip("How long a barrage lasts, in seconds.")]
        [Min(1f)] public float barrageSeconds = 5f;
        [Tooltip("How many guns fire in a barrage, each from its own place.")]
        [Range(1, 6)] public int barrageGuns = 3;
        [Tooltip("Seconds between one shot and the next from one gun in a barrage (shortest, longest).")]
        public Vector2 barrageGap = new Vector2(0.07f, 0.24f);

        /// <summary>
        /// Testing changes only the four waits below. Volume, reach and what a burst is made of
        /// stay as set.
        /// </summary>
        [Tooltip("Tick to have a burst every 15 to 25 seconds, to hear it while testing. Untick before real play.")]
        public bool testRapidFire = false;

        /// <summary>
        /// While testing, barrages come every 30 to 40 seconds, so they still come less often than
        /// bursts at 15 to 25.
        /// </summary>
        public Vector2 FirstWait => testRapidFire ? new Vector2(15f, 25f) : firstBurstAfterSeconds;
        public Vector2 NextWait => testRapidFire ? new Vector2(15f, 25f) : secondsBetweenBursts;
        public Vector2 FirstBarrageWait => testRapidFire ? new Vector2(30f, 40f) : firstBarrageAfterSeconds;
        public Vector2 NextBarrageWait => testRapidFire ? new Vector2(30f, 40f) : secondsBetweenBarrages;
    }
}
