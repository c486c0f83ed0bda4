/*
 * Supplies one shared set of V's dog tuning values. Load returns a cached instance, reading the
 * "VDogTuning" asset from Resources on first use and falling back to a fresh instance holding the
 * field defaults when no asset is found. The cache is cleared at subsystem registration, so a play
 * session that skips domain reload starts with a fresh lookup. The Min attributes only limit what
 * can be entered in the inspector.
 */
using UnityEngine;

namespace Husk.Creatures
{
    /// <summary>
    /// V's dog's inspector-tunable numbers. One asset under Resources, so the
    /// follow can ask for it; defaults are used when there is none.
    /// </summary>
    [CreateAssetMenu(menuName = "HUSK/V's Dog Tuning", fileName = "VDogTuning")]
    public class VDogTuning : ScriptableObject
    {
        static VDogTuning loaded;
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() => loaded = null;

        public static VDogTuning Load()
        {
            // Unity's null check also treats a destroyed asset as null, so a destroyed cached
            // object is looked up again.
            if (loaded == null) loaded = Resources.Load<VDogTuning>("VDogTuning");
            // The fallback is cached as well, so later calls return this same default-valued
            // instance.
            if (loaded == null) loaded = CreateInstance<VDogTuning>();
            return loaded;
        }

        [Header("Following V")]
        [Tooltip("How far behind V he walks, along her path (metres).")]
        [Min(0.5f)] public float followDistance = 1.8f;
        [Tooltip("His fastest run, to catch up (metres a second). His gallop is made for up to about 9.")]
        [Min(1f)] public float maxSpeed = 8.5f;
        [Tooltip("Further behind than this and he is put right behind her (a teleport, a fall, a new run).")]
        [Min(5f)] public float catchUpDistance = 25f;
        [Tooltip("After V has stood still this long he sits down (seconds).")]
        [Min(0.5f)] public float sitAfterSeconds = 4f;

        [Header("Petting (owner, 2026-11-19)")]
        [Tooltip("Sanity one pet gives anyone but V.")]
        [Min(0f)] public float sanityForOthers = 1f;
        [Tooltip("Sanity one pet gives V.")]
        [Min(0f)] public float sanityForV = 25f;
        /// <summary>
        /// VDogPetting.SanityFor compares against this, so with a V reward at 30 s, a V pet at 100
        /// s gives 0 (70 &lt; 120) and VWaitLeft reports 50 s.
        /// </summary>
        [Tooltip("After V gets her big reward, petting gives her nothing more for this long (seconds). She can still pet him.")]
        [Min(0f)] public float vRewardWaitSeconds = 120f;
        [Tooltip("How long one pet lasts (seconds). He stops and enjoys it; it cannot be started again until it ends.")]
        [Min(0.5f)] public float petSeconds = 2.5f;
        [Tooltip("How close a player must be to pet him (metres).")]
        [Min(0.5f)] public float petReach = 2.2f;

        [Header("Finding things (R; owner, 2026-11-19)")]
        [Tooltip("After the last press of R, how long the chooser waits before he sets off (seconds).")]
        [Min(0.3f)] public float chooseSeconds = 1.2f;
        [Tooltip("After a search ends, how long before he will search again (seconds).")]
        [Min(0f)] public float searchCooldownSeconds = 30f;
        [Tooltip("His trot while leading (metres a second; his Trot clip is made for 4.4).")]
        [Min(0.5f)] public float leadSpeed = 4.4f;
        [Tooltip("If V is further than this from him while he leads, he stops and waits for her (metres).")]
        [Min(2f)] public float leadWaitDistance = 6f;
        [Tooltip("V counts as there when she is this close to the thing he found (metres).")]
        [Min(0.5f)] public float arrivedDistance = 2.2f;
        [Tooltip("He gives up a search after this long (seconds).")]
        [Min(10f)] public float maxLeadSeconds = 120f;
    }
}
