using System.Collections.Generic;
using UnityEngine;

namespace Husk.World
{
    /// <summary>
    /// Where the house is, as a box on the ground plane (x/z only).
    /// </summary>
    public static class HouseZone
    {
        // the house's footprint; only x and z are tested
        public const float MinX = -14f, MaxX = 30f;
        public const float MinZ = -6f, MaxZ = 20f;

        /// <summary>
        /// Edges are inclusive: a point exactly on MinX counts as inside.
        /// </summary>
        public static bool IsNear(Vector3 position) =>
            position.x >= MinX && position.x <= MaxX
         && position.z >= MinZ && position.z <= MaxZ;

        /// <summary>
        /// Whether the house should be awake: when any player is inside its
        /// footprint, or when there are no players at all.
        /// </summary>
        /// <param name="players">One position per connected player; none = empty lobby.</param>
        public static bool ShouldBeAwake(IEnumerable<Vector3> players)
        {
            bool any = false;
            // Returns at the first player inside. An empty list falls through to true.
            foreach (var p in players) { any = true; if (IsNear(p)) return true; }
            return !any;
        }
    }
}
