/*
 * Holds how many of each carried kind fit in one inventory space. Load returns one cached
 * instance, read from a Resources asset named StackTuning, or a new instance with these field
 * defaults when that asset is missing.
 */
using UnityEngine;

namespace Husk.Items
{
    /// <summary>
    /// How many of each kind of carried thing fit in one space.
    /// </summary>
    [CreateAssetMenu(menuName = "HUSK/Stack Tuning", fileName = "StackTuning")]
    public class StackTuning : ScriptableObject
    {
        /// <summary>
        /// Counts single smokes, so the default of 40 is two packs of 20.
        /// </summary>
        [Tooltip("Cigarettes: smokes in one space (packs of the same brand go together; a pack is 20).")]
        [Min(1)]
        public int cigarettes = 40;

        [Tooltip("Cans of beans in one space.")]
        [Min(1)]
        public int food = 4;

        [Tooltip("Canteens of water in one space.")]
        [Min(1)]
        public int water = 4;

        [Tooltip("Med kits in one space.")]
        [Min(1)]
        public int medKits = 2;

        [Tooltip("Inhalers in one space.")]
        [Min(1)]
        public int inhalers = 3;

        [Tooltip("Pairs of batteries in one space (only full ones stack).")]
        [Min(1)]
        public int batteries = 4;

        [Tooltip("Tins of carbide in one space (only full ones stack).")]
        [Min(1)]
        public int carbide = 4;

        /// <summary>
        /// Shared by every Load call. It is cleared at SubsystemRegistration, so a play session
        /// started without a domain reload reads the asset again.
        /// </summary>
        private static StackTuning loaded;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() => loaded = null;

        public static StackTuning Load()
        {
            // Checked on every call, so a null left by ResetStatics or OverrideForTests leads to a
            // fresh Resources lookup.
            if (loaded == null)
            {
                loaded = Resources.Load<StackTuning>("StackTuning");
            }
            if (loaded == null)
            {
                // Without the asset the defaults apply.
                loaded = CreateInstance<StackTuning>();
            }
            return loaded;
        }

        /// <summary>Lets tests use their own tuning instead of the Resources asset.</summary>
        public static void OverrideForTests(StackTuning tuning) => loaded = tuning;
    }
}
