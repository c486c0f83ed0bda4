using System.Collections.Generic;
using UnityEngine;

namespace Husk.Creatures
{
    /// <summary>Where one player has been, as a dog would follow the scent: points a
    /// few paces apart, oldest first; points the dog has passed are dropped as he
    /// walks.</summary>
    public class VDogTrail
    {
        readonly List<Vector3> points = new List<Vector3>();

        /// <summary>A gap longer than this from the last recorded place (metres) is
        /// taken as a stair or a teleport: the trail starts again from the new place
        /// instead of running the length of the gap in a straight line.</summary>
        public float JumpDistance = 6f;

        public int Count => points.Count;
        public System.Collections.Generic.IReadOnlyList<Vector3> Points => points;

        /// <summary>How far from the last recorded place a new one must be to be kept (metres).</summary>
        public float Spacing = 0.25f;

        /// <summary>Notices where she is; says whether the place is across a gap too big to run.</summary>
        public bool Record(Vector3 where)
        {
            // The first place is always kept and is never a jump.
            if (points.Count == 0) { points.Add(where); return false; }
            float gap = Vector3.Distance(points[points.Count - 1], where);
            // Example: with JumpDistance 6, a 7 m gap drops the whole trail and keeps only the new
            // place. True tells the caller the dog should not run the gap.
            if (gap > JumpDistance) { points.Clear(); points.Add(where); return true; }
            // Gaps are measured from the last kept point. Standing still adds nothing, and slow
            // creeping is kept once it adds up to Spacing.
            if (gap >= Spacing) points.Add(where);
            return false;
        }

        /// <summary>The way from <paramref name="dog"/> to her head (metres): straight
        /// there if there is no scent, otherwise to the point <paramref name="from"/>,
        /// along the scent, and on to her head.</summary>
        public float LengthFrom(int from, Vector3 dog, Vector3 head)
        {
            if (points.Count == 0) return Vector3.Distance(dog, head);
            // Clamped so a stale index left over after Clear or trimming cannot read outside the
            // list.
            from = Mathf.Clamp(from, 0, points.Count - 1);
            float total = Vector3.Distance(dog, points[from]);
            for (int i = from; i < points.Count - 1; i++)
                total += Vector3.Distance(points[i], points[i + 1]);
            // Example: dog 1 m from points[from], 2 m of trail beyond it, and her head 0.5 m past
            // the last point give 3.5 m.
            return total + Vector3.Distance(points[points.Count - 1], head);
        }

        /// <summary>Goes <paramref name="step"/> metres from <paramref name="dog"/>
        /// along the points from <paramref name="next"/>, never past the last one;
        /// returns the place and which point is next, dropping the points he has
        /// left behind.</summary>
        public Vector3 Walk(Vector3 dog, ref int next, float step)
        {
            // next belongs to the caller and is rewritten here. It must be carried from call to
            // call, because the points before it are removed.
            while (step > 0f && next < points.Count)
            {
                Vector3 to = points[next];
                float ahead = Vector3.Distance(dog, to);
                // Reaching a point carries the step left over on towards the next one.
                if (ahead <= step) { dog = to; step -= ahead; next++; }
                else { dog = Vector3.MoveTowards(dog, to, step); step = 0f; }
            }
            // Keep the point he is on the way to and the one before, so the scent he
            // is following is never thrown away under him.
            if (next > 1) { points.RemoveRange(0, next - 1); next = 1; }
            // Example: with next at 4, three points are removed and next becomes 1.
            return dog;
        }

        public void Clear() => points.Clear();
    }
}
