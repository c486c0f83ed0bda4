using Husk.Core;
using UnityEngine;

namespace Husk.Items
{
    /// <summary>
    /// How many cigarettes and bottles of comfort there are to be found, and what
    /// they are like.
    ///
    /// These start in the house and on the farm as ordinary items — found by
    /// walking about — rather than being carried in.
    ///
    /// Sanity is what each restores.
    /// </summary>
    [CreateAssetMenu(menuName = "HUSK/Comfort Tuning", fileName = "ComfortTuning")]
    public class ComfortTuning : ScriptableObject
    {
        [Header("How many are put out each run")]
        [Min(0)] public int packsInHouse = 2;
        [Min(0)] public int bottlesInHouse = 2;
        [Min(0)] public int packsOnFarm = 4;
        [Min(0)] public int bottlesOnFarm = 3;

        [Header("What is in them (owner: \"anywhere between 1 to 20 cigs in a pack\", bottles \"quarter half or full\")")]
        [Min(1)] public int fewestInPack = 1;
        /// <summary>
        /// Must not be below fewestInPack: Random.Next throws when its lower bound is above its
        /// upper.
        /// </summary>
        [Min(1)] public int mostInPack = 20;

        /// <summary>How much of a bottle one drink takes — a quarter, so a bottle
        /// lasts four.</summary>
        [Range(0.05f, 1f), Tooltip("One drink takes this much of a full bottle (owner: 25 %).")]
        public float drinkFraction = 0.25f;

        [Header("Sanity (owner: a cigarette restores half, a drink all of it)")]
        [Range(0f, 1f)] public float cigaretteRestores = 0.5f;
        [Range(0f, 1f)] public float drinkRestores = 1f;

        /// <summary>How long a cigarette or a drink takes; the sanity comes back at the
        /// end of it.</summary>
        [Min(0.1f), Tooltip("How long a cigarette or a drink takes (owner: 2 seconds). The sanity comes back at the end.")]
        public float useSeconds = 2f;

        static ComfortTuning loaded;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() => loaded = null;

        // The asset from Resources, or the class defaults where there is none.
        public static ComfortTuning Load()
        {
            if (loaded == null) loaded = Resources.Load<ComfortTuning>("ComfortTuning");
            // With no asset, a fresh instance carries the class defaults and is cached like the
            // asset until the statics are reset.
            if (loaded == null) loaded = CreateInstance<ComfortTuning>();
            return loaded;
        }
    }
}
