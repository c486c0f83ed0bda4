using UnityEngine;

namespace Husk.Creatures
{
    /// <summary>
    /// The skunk's body resource, its animation states, and its speeds and timings.
    /// </summary>
    public static class SkunkRiverClips
    {
        public const string BodyResource = "Creatures/SkunkRiverBody";

        /// <summary>
        /// Animation state numbers: zero on land, one swimming.
        /// </summary>
        public const int OnLand = 0, Swimming = 1;

        public const float WalkSpeed = 1.2f;
        public const float ChargeSpeed = 4.5f;
        /// <summary>
        /// Hunting at 6 is a third faster than charging at 4.5, and five times walking at 1.2.
        /// </summary>
        public const float HuntSpeed = 6f;
        public const float SwimSpeed = 2f;

        public const float BiteSeconds = 0.6f;
        public const float SwimWater = 0.45f;
        public const float ClimbForward = 1.15f, ClimbUp = 0.7f;
        public const float ClimbSeconds = 2.1f;
    }
}
