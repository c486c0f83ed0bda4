using UnityEngine;

namespace Husk.Audio
{
    /// <summary>Mark one by hand when a thing under the feet is made of something its own name doesn't say. A footfall on this object, or on anything below it in the hierarchy, takes this surface before any name or place is asked.</summary>
    public class SurfaceMarker : MonoBehaviour
    {
        /// <summary>
        /// Found from the collider upward through its parents and used as is, before any name or
        /// area.
        /// </summary>
        public SurfaceType surface;

        /// <summary>A loose floorboard: stepping here sometimes, at random, adds a creak on top of the footfall.</summary>
        [Tooltip("Tick for a loose floorboard: stepping here sometimes adds a creak.")]
        public bool creaky;
    }
}
