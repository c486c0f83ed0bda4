using UnityEngine;

namespace Husk.Creatures
{
    /// <summary>
    /// One player as the mimic sees them.
    /// </summary>
    public struct MimicPlayer
    {
        public ulong id;
        public Vector3 position;
        /// <summary>
        /// Each flag is set on its own; a default entry has all of them false.
        /// </summary>
        public bool up;
        public bool downed;
        public bool shaded;
        public bool crouching;
        public bool lit;
        public bool worn;
    }
}
