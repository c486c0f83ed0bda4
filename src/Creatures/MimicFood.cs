using UnityEngine;

namespace Husk.Creatures
{
    /// <summary>
    /// One patch of food a mimic can go to.
    /// </summary>
    public struct MimicFood
    {
        /// <summary>
        /// A default entry has id zero and sits at the world origin.
        /// </summary>
        public int id;
        public Vector3 position;
    }
}
