using System;
using UnityEngine;

namespace Husk.Growth
{
    /// <summary>One patch of ground the corn is allowed to take.</summary>
    [Serializable]
    public struct GrowthCell
    {
        /// <summary>Middle of the patch, at floor height.</summary>
        [Tooltip("Middle of the patch, at floor height.")]
        public Vector3 centre;

        /// <summary>Half its size along x (east-west) and z (north-south), in metres.</summary>
        [Tooltip("Half its size along x (east-west) and z (north-south), in metres.")]
        public float halfX, halfZ;

        /// <summary>-1 cellar, 0 ground, 1 upstairs, 2 attic. A staircase counts as the floor it leads up to.</summary>
        [Tooltip("-1 cellar, 0 ground, 1 upstairs, 2 attic. A staircase counts as the floor it leads up to.")]
        public int floor;

        /// <summary>
        /// Public in a Serializable struct, so Unity saves and shows it like the fields above; a
        /// default-constructed cell leaves it null.
        /// </summary>
        public string room;

        /// <summary>True for the cells that run up a staircase (their floor slopes).</summary>
        [Tooltip("True for the cells that run up a staircase (their floor slopes).")]
        public bool onStairs;
    }
}
