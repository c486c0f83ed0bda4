using UnityEngine;

namespace Husk.Creatures
{
    /// <summary>One player: where their feet stand, how fast they're moving, and whether they are up,
    /// shaded and seen.</summary>
    public struct WilliePlayer
    {
        /// <summary>
        /// A default entry stands at the origin, not moving, with all flags false.
        /// </summary>
        public ulong id;
        public Vector3 feet;
        public Vector3 velocity;
        public bool up;
        public bool shaded;
        public bool seen;
    }
}
