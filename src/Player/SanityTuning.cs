using Husk.Core;
using UnityEngine;

namespace Husk.Player
{
    /// <summary>
    /// How much sanity a player has and what empty sanity does to health and
    /// stamina. Loaded from Resources, or left at these defaults when there is
    /// no asset.
    /// </summary>
    [CreateAssetMenu(menuName = "HUSK/Sanity Tuning", fileName = "SanityTuning")]
    public class SanityTuning : ScriptableObject
    {
        [Tooltip("How much sanity a player has when full.")]
        [Min(1f)]
        public float maxSanity = 100f;

        /// <summary>
        /// 1 means empty sanity has no effect on health or stamina. 0 holds both at nothing.
        /// </summary>
        [Tooltip("While sanity is empty, health and stamina are held at this share of full (0.5 = half). Owner, 2026-11-19: they drop to 50% and cannot go higher until sanity starts filling again.")]
        [Range(0f, 1f)]
        public float capWhenEmpty = 0.5f;

        private static SanityTuning loaded;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            loaded = null;
        }

        /// <summary>
        /// The result is cached for the session. When no asset is found, a default instance is
        /// cached instead, so this never returns null.
        /// </summary>
        public static SanityTuning Load()
        {
            if (loaded == null)
            {
                loaded = Resources.Load<SanityTuning>("SanityTuning");
            }

            if (loaded == null)
            {
                loaded = CreateInstance<SanityTuning>();
            }

            return loaded;
        }
    }
}
