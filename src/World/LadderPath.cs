using UnityEngine;

namespace Husk.World
{
    /// <summary>
    /// The climb up a ladder, worked out along the line from its foot to its top.
    /// </summary>
    public static class LadderPath
    {
        public enum Result { Climbing, OffAtTop, OffAtBottom }

        /// <summary>
        /// Moves <c>along</c> by the push, or reports that the body has
        /// stepped off at the top or the bottom.
        /// </summary>
        public static Result Advance(ref float along, float length, float push, float speed, float dt)
        {
            // A ladder of no length cannot be climbed: a downward push gets off at the bottom, and
            // any other push, even none, gets off at the top.
            if (length <= 0f) return push < 0f ? Result.OffAtBottom : Result.OffAtTop;
            // Pushes within 0.2 either way do nothing. Getting off needs a push while already at
            // the end, so reaching the top and stepping off take two calls.
            if (push > 0.2f && along >= length - 0.001f) return Result.OffAtTop;
            if (push < -0.2f && along <= 0.001f) return Result.OffAtBottom;
            if (Mathf.Abs(push) > 0.2f)
                along = Mathf.Clamp(along + push * speed * dt, 0f, length);
            return Result.Climbing;
        }

        /// <summary>
        /// The point that far along the ladder from its foot.
        /// </summary>
        public static Vector3 PointAt(Vector3 foot, Vector3 top, float along)
        {
            float length = Vector3.Distance(foot, top);
            return length > 0f ? Vector3.Lerp(foot, top, Mathf.Clamp01(along / length)) : foot;
        }

        /// <summary>
        /// How far up the ladder a body is, measured along it from the height of its feet.
        /// </summary>
        public static float Nearest(Vector3 foot, Vector3 top, Vector3 feet)
        {
            float length = Vector3.Distance(foot, top), rise = top.y - foot.y;
            // Only the feet's height counts, scaled from the rise to the slanted length: foot y 0,
            // top y 4, length 5 and feet y 2 give 2.5. A ladder rising 0.01 or less gives 0.
            return length > 0f && rise > 0.01f ? Mathf.Clamp01((feet.y - foot.y) / rise) * length : 0f;
        }

        /// <summary>How far off the rails the body is at that point, sideways.</summary>
        public static float Gap(Vector3 foot, Vector3 top, Vector3 feet)
        {
            return new Vector2(feet.x - PointAt(foot, top, Nearest(foot, top, feet)).x,
                               feet.z - PointAt(foot, top, Nearest(foot, top, feet)).z).magnitude;
        }

        /// <summary>
        /// Whether a body walking into a ladder near its foot, close to the
        /// rails, facing them and pushing forward, takes hold of it.
        /// </summary>
        public static bool TakesHoldWalking(float along, float gap, float facing, float push)
        {
            return along <= 0.5f && gap <= 0.65f && facing >= 0.6f && push >= 0.5f;
        }

        /// <summary>
        /// Whether a body is near enough a ladder to be climbing it: within its
        /// height, a little below the foot to a little above the top, and no
        /// further sideways from it than the reach.
        /// </summary>
        public static bool InReach(Vector3 foot, Vector3 top, Vector3 feet, float reach = 1.3f)
        {
            if (feet.y < foot.y - 0.5f || feet.y > top.y + 0.8f) return false;
            return Gap(foot, top, feet) <= reach;
        }
    }
}
