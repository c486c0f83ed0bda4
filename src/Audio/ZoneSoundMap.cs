using UnityEngine;

namespace Husk.Audio
{
    /// <summary>
    /// The soundscape's ground plan on the x / z ground, one metre per unit. The zones fade into
    /// each other across their edges rather than switching.
    /// </summary>
    public static partial class ZoneSoundMap
    {
        /// <summary>The farm's own ground.</summary>
        public static readonly Rect FarmGround = new Rect(-95f, -70.5f, 216f, 172.5f);
        /// <summary>The airstrip.</summary>
        public static readonly Rect Airstrip = new Rect(-95f, 102f, 216f, 305f);
        /// <summary>The prairie.</summary>
        public static readonly Rect Prairie = new Rect(-95f, -393f, 216f, 322.5f);
        /// <summary>The forest, from the north edge to the south edge.</summary>
        public static readonly Rect Forest = new Rect(-392f, -393f, 297f, 800f);
        /// <summary>The creek, from the north edge to the south edge.</summary>
        public static readonly Rect Creek = new Rect(121f, -393f, 287f, 800f);
        /// <summary>The whole map.</summary>
        public static readonly Rect Map = new Rect(-392f, -393f, 800f, 800f);

        /// <summary>A zone's own rect; the farm's ground for any zone without one.</summary>
        public static Rect RectOf(SoundZone zone)
        {
            // The farm and any zone not listed fall through to the default.
            switch (zone)
            {
                case SoundZone.Airstrip: return Airstrip;
                case SoundZone.Forest: return Forest;
                case SoundZone.Creek: return Creek;
                case SoundZone.Prairie: return Prairie;
                default: return FarmGround;
            }
        }

        /// <summary>
        /// Where the listener stands on the ground: one of the named zones, or the farm (the
        /// default).
        /// </summary>
        public static SoundZone ZoneAt(Vector3 position)
        {
            // The Rect's y axis carries the world z here, so height plays no part in the ground
            // plan.
            Vector2 flat = new Vector2(position.x, position.z);
            // The checks run in this order, so where areas overlap the first match wins. A spot in
            // none of them counts as the farm.
            if (RectOf(SoundZone.Forest).Contains(flat)) { return SoundZone.Forest; }
            if (RectOf(SoundZone.Creek).Contains(flat)) { return SoundZone.Creek; }
            if (RectOf(SoundZone.Airstrip).Contains(flat)) { return SoundZone.Airstrip; }
            if (RectOf(SoundZone.Prairie).Contains(flat)) { return SoundZone.Prairie; }
            return SoundZone.Farm;
        }

        /// <summary>
        /// How deep a position is inside a zone's area: metres to the nearest edge, positive inside
        /// (0 on the edge itself), and minus the distance to the area once outside it.
        /// </summary>
        public static float Depth(SoundZone zone, Vector3 position)
        {
            Rect rect = RectOf(zone);
            // atX and atZ are metres to the nearer edge on each axis. Either is negative on a side
            // the position has passed.
            float atX = Mathf.Min(position.x - rect.xMin, rect.xMax - position.x);
            float atZ = Mathf.Min(position.z - rect.yMin, rect.yMax - position.z);
            if (atX >= 0f && atZ >= 0f)
            {
                return Mathf.Min(atX, atZ);
            }
            // Outside, the result is the distance to the nearest point of the rect. Past one edge
            // it is that gap; past a corner it is the diagonal, so 3 m beyond xMax and 4 m beyond
            // yMax gives -5.
            float beyondX = Mathf.Max(0f, -atX);
            float beyondZ = Mathf.Max(0f, -atZ);
            return -Mathf.Sqrt(beyondX * beyondX + beyondZ * beyondZ);
        }

        /// <summary>
        /// The volume share a zone's sound has where the listener stands: 1 deep in its own area,
        /// smoothly falling to 0 across a band of fadeMetres either side of its edge. The farm
        /// always has 0.
        /// </summary>
        public static float Weight(SoundZone zone, Vector3 position, float fadeMetres)
        {
            if (zone == SoundZone.Farm)
            {
                return 0f;
            }
            // Keeps the division below finite for a zero or negative fade.
            float band = Mathf.Max(0.01f, fadeMetres);
            float depth = Depth(zone, position);
            // Maps depth -band..+band onto 0..1. With fadeMetres 45, depth -45 gives 0, the edge
            // gives 0.5 and 45 m inside gives 1.
            float along = Mathf.Clamp01((depth + band) / (2f * band));
            return along * along * (3f - 2f * along); // smoothstep: zero slope at both ends of the band
        }

        /// <summary>
        /// A zone's weight through its square root, so two layers crossfading across an edge keep
        /// an even loudness between them.
        /// </summary>
        public static float Gain(SoundZone zone, Vector3 position, float fadeMetres)
        {
            // On an edge each of two layers has weight 0.5 and gain about 0.707, so their summed
            // power stays at 1 instead of dipping.
            return Mathf.Sqrt(Weight(zone, position, fadeMetres));
        }
    }
}
