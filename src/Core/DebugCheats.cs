using UnityEngine;
namespace Husk.Core
{
    /// <summary>
    /// Toggle switches for debugging. NEVER enabled by default.
    /// </summary>
    public static class DebugCheats
    {
        /// <summary>Whether the player is invincible.</summary>
        public static bool Invincible = false;

        // Every switch back to its default.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        public static void Reset() { Invincible = false; SpeedMultiplier = 1f; }

        /// <summary>Multiplier applied to player move speed (1.0 = normal).</summary>
        public static float SpeedMultiplier = 1f;
    }
}
