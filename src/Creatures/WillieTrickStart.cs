using UnityEngine;

namespace Husk.Creatures
{
    /// <summary>
    /// The tell at the start of a set piece: which trick, and who or where it is aimed at.
    /// </summary>
    public struct WillieTrickStart
    {
        /// <summary>
        /// A default start is trick None, target zero, point at the origin.
        /// </summary>
        public WillieTrick trick;
        public ulong target;
        public Vector3 point;
        public float landsIn;
    }
}
