using UnityEngine;

namespace Husk.World
{
    /// <summary>
    /// Whether a spot is under the moon's own light: not deep inside dense
    /// forest, nothing overhead, and nothing between the chest and the moon.
    /// </summary>
    public static class MoonCover
    {
        public const float RoofReach = 15f;
        public const float ShadowReach = 70f;
        public const float ChestHeight = 1.2f;

        // 150 degrees round, 35 degrees up.
        static readonly Vector3 DefaultMoon = new Vector3(
            Mathf.Sin(2.6179938f) * Mathf.Cos(0.61086524f),
            Mathf.Sin(0.61086524f),
            Mathf.Cos(2.6179938f) * Mathf.Cos(0.61086524f)).normalized;

        static readonly int MoonDirectionId = Shader.PropertyToID("_HuskMoonDirection");

        /// <summary>
        /// Shared by every call so no ray allocates; a ray meeting more than 16 colliders sees only
        /// 16 of them.
        /// </summary>
        static readonly RaycastHit[] hits = new RaycastHit[16];

        /// <summary>
        /// The direction towards the moon as the shaders have it, or a
        /// default when none is set or the moon sits too low.
        /// </summary>
        public static Vector3 MoonDirection
        {
            get
            {
                Vector4 v = Shader.GetGlobalVector(MoonDirectionId);
                Vector3 dir = new Vector3(v.x, v.y, v.z);
                // A vector no longer than 0.1, or a moon at or below 0.05 up, counts as unset.
                if (dir.sqrMagnitude > 0.01f && dir.y > 0.05f) return dir.normalized;
                return DefaultMoon;
            }
        }

        public static bool InMoonlight(Vector3 feet, float denseDepth = 6f)
        {
            if (DenseForest.DepthInside(feet) > denseDepth) return false;
            Vector3 chest = feet + Vector3.up * ChestHeight;
            // Both rays start at the chest, so anything lower than that around the feet does not
            // shade the spot.
            if (Blocked(chest, Vector3.up, RoofReach)) return false;
            if (Blocked(chest, MoonDirection, ShadowReach)) return false;
            return true;
        }

        /// <summary>
        /// Whether anything solid lies along the ray. Players and loose
        /// physics objects do not count.
        /// </summary>
        static bool Blocked(Vector3 from, Vector3 direction, float reach)
        {
            int count = Physics.RaycastNonAlloc(from, direction, hits, reach, ~0, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                Collider c = hits[i].collider;
                if (c == null || c is CharacterController) continue;
                if (c.GetComponentInParent<Husk.Player.PlayerController>() != null) continue;
                // Only colliders with no rigidbody, or with a kinematic one, block; dynamic
                // rigidbodies let the light through.
                if (c.attachedRigidbody == null || c.attachedRigidbody.isKinematic) return true;
            }
            return false;
        }
    }
}
