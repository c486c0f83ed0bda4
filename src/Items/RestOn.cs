using UnityEngine;

namespace Husk.Items
{
    /// <summary>
    /// Where things rest, working out where a thing stands from what it draws: its lowest visible point.
    /// Particles, trails, lines, the glint and hidden parts do not count.
    /// </summary>
    public static class RestOn
    {
        /// <summary>Moves the thing up or down so that its lowest drawn point rests on the surface; returns
        /// how far it moved.</summary>
        public static float Surface(GameObject thing, float surfaceY)
        {
            if (thing == null || !Bottom(thing.transform, out float standing))
            {
                return 0f;
            }
            float lift = surfaceY - standing;
            // Within half a millimetre counts as already resting. More than 1 m away is left
            // alone. Example: a surface at 1.00 and a bottom at 0.98 lift the thing by 0.02.
            if (Mathf.Abs(lift) < 0.0005f || Mathf.Abs(lift) > 1f)
            {
                // Already on the surface, or so far off that moving it would be wrong: nothing to do.
                return 0f;
            }
            // Only the height changes. The thing's sideways place and turn are kept.
            thing.transform.position += new Vector3(0f, lift, 0f);
            return lift;
        }

        /// <summary>The world height of the lowest drawn point below this transform.</summary>
        public static bool Bottom(Transform root, out float bottom)
        {
            // If nothing counts, this stays at MaxValue and the method returns false. Surface then
            // leaves the thing where it is.
            bottom = float.MaxValue;
            bool found = false;
            // Passing true includes renderers on inactive children. Only the renderer's own
            // enabled flag filters them below.
            foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                // Effects do not stand: particles, trails, lines and the glint.
                if (renderer is ParticleSystemRenderer || renderer is TrailRenderer
                    || renderer is LineRenderer || renderer.name == "Glint")
                {
                    continue;
                }
                if (!renderer.enabled)
                {
                    continue;
                }
                if (renderer.sharedMaterial != null && renderer.sharedMaterial.name == "PH_Hidden")
                {
                    continue;
                }
                // Bounds are world-axis boxes, so on a turned object this is the lowest corner of
                // its box.
                bottom = Mathf.Min(bottom, renderer.bounds.min.y);
                found = true;
            }
            return found;
        }
    }
}
