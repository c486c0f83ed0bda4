// Stand-in for UnityEngine.CharacterController and CollisionFlags: a capsule collider whose Move
// moves the transform by the motion (it collides with nothing, but a fall stops on a solid top
// under it, so a floor holds) and is grounded when not rising.
using System;

namespace UnityEngine
{
    [Flags]
    public enum CollisionFlags { None = 0, Sides = 1, Above = 2, Below = 4, CollidedSides = 1, CollidedAbove = 2, CollidedBelow = 4 }

    public partial class CharacterController : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public float slopeLimit { get; set; } = 45f;
        public float stepOffset { get; set; } = 0.3f;
        public float skinWidth { get; set; } = 0.08f;
        public float minMoveDistance { get; set; } = 0.001f;
        public bool isGrounded { get; private set; }
        public Vector3 velocity { get; private set; }
        public CollisionFlags collisionFlags { get; private set; }

        /// <summary>Moves by the motion; a disabled controller or inactive object does not move, as in Unity.</summary>
        public CollisionFlags Move(Vector3 motion)
        {
            if (!Live) return CollisionFlags.None;
            transform.position += motion;
            if (motion.y < 0f) Land(-motion.y);
            float dt = Time.deltaTime;
            velocity = dt > 0f ? motion / dt : Vector3.zero;
            isGrounded = motion.y <= 0f;
            collisionFlags = isGrounded ? CollisionFlags.Below : CollisionFlags.None;
            return collisionFlags;
        }

        // Lifts the capsule onto the highest solid top that its feet passed in this move.
        void Land(float fall)
        {
            WorldBox(out Vector3 min, out Vector3 max);
            float top = HighestTop(min, max, min.y, min.y + fall + 1e-4f, transform);
            if (top > float.NegativeInfinity) transform.position += Vector3.up * (top - min.y);
        }

        internal override void WorldBox(out Vector3 min, out Vector3 max) => CapsuleBox(center, radius, height, 1, out min, out max);
    }
}
