// Stand-in for UnityEngine.Physics, RaycastHit and QueryTriggerInteraction: rays and sweeps tested
// against every live collider's world box (slab test), by layer mask and trigger rule, nearest first.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    public partial struct RaycastHit
    {
        internal Collider m_Collider;
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider => m_Collider;
        public Transform transform => m_Collider != null ? m_Collider.transform : null;
        public Rigidbody rigidbody => m_Collider != null ? m_Collider.attachedRigidbody : null;
    }

    public static partial class Physics
    {
        public const int IgnoreRaycastLayer = 1 << 2;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;
        public const int AllLayers = ~0;

        /// <summary>Whether queries with UseGlobal hit triggers (Unity's default: yes).</summary>
        public static bool queriesHitTriggers { get; set; } = true;

        /// <summary>Colliders read their transforms when asked, so there is nothing to push.</summary>
        public static void SyncTransforms() { }

        // ---- rays ----

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Nearest(origin, direction, Vector3.zero, false, maxDistance, layerMask, queryTriggerInteraction, out _);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Nearest(origin, direction, Vector3.zero, false, maxDistance, layerMask, queryTriggerInteraction, out hitInfo);

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Sweep(origin, direction, Vector3.zero, false, maxDistance, layerMask, queryTriggerInteraction).ToArray();

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(Sweep(origin, direction, Vector3.zero, false, maxDistance, layerMask, queryTriggerInteraction), results);

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var d = end - start;
            return Nearest(start, d, Vector3.zero, false, d.magnitude, layerMask, queryTriggerInteraction, out hitInfo);
        }

        // ---- sweeps: the swept shape's box grows each collider's box ----

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo,
            float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Nearest(origin, direction, Cube(radius), false, maxDistance, layerMask, queryTriggerInteraction, out hitInfo);

        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results,
            float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(Sweep(origin, direction, Cube(radius), true, maxDistance, layerMask, queryTriggerInteraction), results);

        public static bool CapsuleCast(Vector3 point1, Vector3 point2, float radius, Vector3 direction,
            float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => CapsuleCast(point1, point2, radius, direction, out _, maxDistance, layerMask, queryTriggerInteraction);

        public static bool CapsuleCast(Vector3 point1, Vector3 point2, float radius, Vector3 direction, out RaycastHit hitInfo,
            float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            CapsuleBox(point1, point2, radius, out var min, out var max);
            // Unity sweeps the capsule's own shape, while this stub sweeps the axis-aligned box
            // around both end spheres, so it can report hits where the rounded ends would pass by.
            return Nearest((min + max) * 0.5f, direction, (max - min) * 0.5f, false, maxDistance, layerMask, queryTriggerInteraction, out hitInfo);
        }

        // ---- overlaps: box against box ----

        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            // Unity tests the capsule's shape against each collider's shape, while this stub tests
            // the capsule's axis-aligned box against each collider's axis-aligned box, so its
            // corners can report overlaps that Unity would not.
            CapsuleBox(start, end, radius, out var min, out var max);
            return Overlap(min, max, layerMask, queryTriggerInteraction).Count > 0;
        }

        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            CapsuleBox(point0, point1, radius, out var min, out var max);
            return Overlap(min, max, layerMask, queryTriggerInteraction).ToArray();
        }

        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation,
            int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            // The turned box's own axis-aligned box.
            Vector3 ax = orientation * Vector3.right, ay = orientation * Vector3.up, az = orientation * Vector3.forward;
            var h = new Vector3(Mathf.Abs(halfExtents.x), Mathf.Abs(halfExtents.y), Mathf.Abs(halfExtents.z));
            var e = new Vector3(
                Mathf.Abs(ax.x) * h.x + Mathf.Abs(ay.x) * h.y + Mathf.Abs(az.x) * h.z,
                Mathf.Abs(ax.y) * h.x + Mathf.Abs(ay.y) * h.y + Mathf.Abs(az.y) * h.z,
                Mathf.Abs(ax.z) * h.x + Mathf.Abs(ay.z) * h.y + Mathf.Abs(az.z) * h.z);
            // Unity tests the turned box itself, while here its axis-aligned box is tested, so a
            // rotated query covers more space than it does in Unity.
            var found = Overlap(center - e, center + e, layerMask, queryTriggerInteraction);
            int n = Math.Min(found.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = found[i];
            return n;
        }

        // ---- the tests ----

        static Vector3 Cube(float r) { r = Mathf.Abs(r); return new Vector3(r, r, r); }

        static void CapsuleBox(Vector3 a, Vector3 b, float radius, out Vector3 min, out Vector3 max)
        {
            var r = Cube(radius);
            min = new Vector3(Mathf.Min(a.x, b.x), Mathf.Min(a.y, b.y), Mathf.Min(a.z, b.z)) - r;
            max = new Vector3(Mathf.Max(a.x, b.x), Mathf.Max(a.y, b.y), Mathf.Max(a.z, b.z)) + r;
        }

        /// <summary>The live colliders a query may see: on a layer in the mask, triggers by the rule.</summary>
        static List<Collider> Candidates(int layerMask, QueryTriggerInteraction q)
        {
            bool triggers = q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            var list = Collider.All;
            var seen = new List<Collider>();
            for (int i = list.Count - 1; i >= 0; i--)
            {
                var c = list[i];
                if (c == null) { list.RemoveAt(i); continue; }   // destroyed
                if (!c.Live) continue;
                if ((layerMask & (1 << c.gameObject.layer)) == 0) continue;
                if (c.isTrigger && !triggers) continue;
                seen.Add(c);
            }
            seen.Reverse();
            return seen;
        }

        static List<Collider> Overlap(Vector3 min, Vector3 max, int layerMask, QueryTriggerInteraction q)
        {
            var found = new List<Collider>();
            foreach (var c in Candidates(layerMask, q))
            {
                c.WorldBox(out var cmin, out var cmax);
                if (min.x < cmax.x && max.x > cmin.x && min.y < cmax.y && max.y > cmin.y && min.z < cmax.z && max.z > cmin.z)
                    found.Add(c);
            }
            return found;
        }

        static bool Nearest(Vector3 origin, Vector3 direction, Vector3 grow, bool startInside, float maxDistance, int layerMask,
            QueryTriggerInteraction q, out RaycastHit hit)
        {
            var hits = Sweep(origin, direction, grow, startInside, maxDistance, layerMask, q);
            hit = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }

        static int Fill(List<RaycastHit> hits, RaycastHit[] results)
        {
            int n = Math.Min(hits.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = hits[i];
            return n;
        }

        /// <summary>
        /// Every collider whose box, grown by the swept shape's half size, the ray from origin meets within
        /// maxDistance, sorted by distance. A ray that starts inside a box misses it; with startInside
        /// (the sweeps' All/NonAlloc forms) it is a hit at distance 0, point zero, normal against the sweep.
        /// </summary>
        static List<RaycastHit> Sweep(Vector3 origin, Vector3 direction, Vector3 grow, bool startInside, float maxDistance,
            int layerMask, QueryTriggerInteraction q)
        {
            var hits = new List<RaycastHit>();
            float length = direction.magnitude;
            if (length < 1e-12f || float.IsNaN(length) || maxDistance < 0f) return hits;
            var dir = direction / length;
            foreach (var c in Candidates(layerMask, q))
            {
                // Each collider counts as its axis-aligned world box rather than its shape, as it
                // would in Unity, and a sphere sweep grows that box by a cube, so corners are hit
                // where Unity's sphere would pass by.
                c.WorldBox(out var bmin, out var bmax);
                var min = bmin - grow;
                var max = bmax + grow;
                float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
                int axis = -1;
                bool miss = false;
                for (int k = 0; k < 3 && !miss; k++)
                {
                    float o = origin[k], d = dir[k];
                    if (Mathf.Abs(d) < 1e-12f)
                    {
                        if (o < min[k] || o > max[k]) miss = true;
                        continue;
                    }
                    float t1 = (min[k] - o) / d, t2 = (max[k] - o) / d;
                    if (t1 > t2) { var s = t1; t1 = t2; t2 = s; }
                    if (t1 > enter) { enter = t1; axis = k; }
                    if (t2 < exit) exit = t2;
                    if (enter > exit) miss = true;
                }
                if (miss || exit < 0f) continue;
                var hit = new RaycastHit { m_Collider = c };
                if (enter < 0f)
                {
                    // The start lies inside (or on) the box.
                    if (!startInside) continue;
                    hit.distance = 0f;
                    hit.point = Vector3.zero;
                    hit.normal = -dir;
                }
                else
                {
                    if (enter > maxDistance) continue;
                    var at = origin + dir * enter;
                    var normal = Vector3.zero;
                    // The normal here is a face normal of that box along one axis, where Unity
                    // gives the surface normal of the shape that was hit.
                    normal[axis] = dir[axis] > 0f ? -1f : 1f;
                    hit.distance = enter;
                    hit.normal = normal;
                    // The touching point on the collider's own box.
                    hit.point = new Vector3(Mathf.Clamp(at.x, bmin.x, bmax.x), Mathf.Clamp(at.y, bmin.y, bmax.y), Mathf.Clamp(at.z, bmin.z, bmax.z));
                }
                hits.Add(hit);
            }
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }
    }
}
