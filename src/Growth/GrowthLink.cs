using System;
using Husk.World;

namespace Husk.Growth
{
    /// <summary>
    /// A connection between two cells, through a <see cref="door"/> where there is one.
    /// </summary>
    [Serializable]
    public struct GrowthLink
    {
        /// <summary>
        /// A default link has a and b both zero.
        /// </summary>
        public int a, b;
        public Door door;
    }
}
