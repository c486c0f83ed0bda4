using UnityEngine;

namespace Husk.Creatures
{
    /// <summary>
    /// One player, as the skunk sees them.
    /// </summary>
    public struct RiverPlayer
    {
        /// <summary>
        /// A default entry has id zero, feet at the origin, all flags false.
        /// </summary>
        public ulong id;
        public Vector3 feet;
        public bool up;
        public bool burning;
        public bool shaded;
    }
}
