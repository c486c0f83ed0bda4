using UnityEngine;

namespace Husk.Audio
{
    /// <summary>
    /// One shot of a burst: when it fires, which clip, its pitch, how loud, and where it comes from.
    /// </summary>
    public struct GunfireShot
    {
        /// <summary>
        /// A default shot has every field at zero, pitch and volume included.
        /// </summary>
        public float delay;
        public int clip;
        public float pitch;
        public float volume;
        public Vector3 offset;
    }
}
