using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

namespace Husk.World
{
    /// <summary>
    /// Where the dense forest is, in metres along the world's x and z axes,
    /// and route finding over the NavMesh.
    /// </summary>
    public static class DenseForest
    {
        public static IReadOnlyList<Rect> Regions
        {
            get
            {
                // The load is tried only once. A missing asset is remembered as tried, so later
                // reads return an empty list without asking Resources again.
                if (!tried)
                {
                    cached = Resources.Load<DenseForestRegions>("DenseForest");
                    tried = true;
                }
                return cached != null ? cached.rects : System.Array.Empty<Rect>();
            }
        }

        private static DenseForestRegions cached;
        private static bool tried;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Reset()
        {
            // Runs before scene load even with domain reload off, so a play session never starts
            // with the previous session's asset.
            cached = null; tried = false;
        }   // the asset is a static; domain reload off must not keep the old one

        /// <summary>Test hook: replaces the loaded regions with these rectangles;
        /// null goes back to loading the asset.</summary>
        public static void OverrideForTests(Rect[] rects)
        {
            if (rects == null) { cached = null; tried = false; return; }
            // A fresh instance is made so the test rectangles never write into the asset loaded
            // from Resources.
            cached = ScriptableObject.CreateInstance<DenseForestRegions>();
            cached.rects = rects;
            tried = true;
        }

        public static bool IsInDenseForest(Vector3 position)
            => IsInDenseForest(new Vector2(position.x, position.z));

        public static bool IsInDenseForest(Vector2 point)
            => DepthInside(point) > 0f;

        public static float DepthInside(Vector3 position)
            => DepthInside(new Vector2(position.x, position.z));

        /// <summary>
        /// How far inside the dense forest the point is, in metres: 0 outside, and
        /// the smallest distance to the rectangle's own edge inside. The patch is a
        /// union of rectangles, and a point near the boundary of one rectangle can be
        /// deep inside another, so this takes the deepest of them.
        /// </summary>
        public static float DepthInside(Vector2 point)
        {
            var best = 0f;
            foreach (var r in Regions)
            {
                // Rect.Contains takes the xMin and yMin edges but not xMax and yMax. Either way a
                // point on an edge has depth 0, so it never counts as inside.
                if (!r.Contains(point)) continue;
                // Rect.y holds world z here. Example: rectangle x 0..10, z 0..4, point (3, 1)
                // gives min(3, 7, 1, 3) = 1 m.
                var depth = Mathf.Min(Mathf.Min(point.x - r.xMin, r.xMax - point.x),
                                      Mathf.Min(point.y - r.yMin, r.yMax - point.y));
                if (depth > best) best = depth;
            }
            return best;
        }

        /// <summary>The centre of the nearest dense-forest rectangle, on the floor.
        /// False if there is no dense forest.</summary>
        public static bool TryNearestCentre(Vector3 position, out Vector3 centre)
        {
            centre = default;
            var best = float.MaxValue;
            var found = false;
            foreach (var r in Regions)
            {
                // This compares squared distances to centres, not to edges. A large rectangle
                // whose edge is close can lose to a small one whose centre is closer.
                var d = (new Vector2(position.x, position.z) - r.center).sqrMagnitude;
                if (d < best) { best = d; centre = new Vector3(r.center.x, 0f, r.center.y); found = true; }
            }
            return found;
        }

        /// <summary>A random point inside one of the dense-forest rectangles,
        /// picking the rectangle first (so a random rectangle, not a random point in
        /// the bounding box) and then the point uniformly within it, on the floor. False if
        /// there are no regions.</summary>
        public static bool TryRandomPoint(System.Random random, out Vector3 point)
        {
            point = default;
            var r = Regions;
            if (r.Count == 0) return false;
            // Every rectangle is equally likely whatever its size, so points crowd more thickly
            // into small rectangles.
            var region = r[random.Next(r.Count)];
            point = new Vector3(region.xMin + (float)random.NextDouble() * region.width,
                                0f,
                                region.yMin + (float)random.NextDouble() * region.height);
            return true;
        }

        /// <summary>
        /// Why the last FindPath failed, with the NavMesh status, for logging;
        /// empty after a full path.
        /// </summary>
        public static string LastProblem { get; private set; } = "";

        /// <summary>
        /// The way from one place to another over the NavMesh. Start and goal are
        /// first snapped to the mesh within 8 m; the corner list starts at the
        /// snapped start and ends at the snapped goal. False when there is no
        /// complete route, with the reason in LastProblem.
        /// </summary>
        public static bool FindPath(Vector3 from, Vector3 to, List<Vector3> corners,
                                    int asks = 10, int areaMask = -1)
        {
            // The list is emptied only here. A failure after the first ask leaves the corners
            // gathered so far in it.
            corners.Clear();
            LastProblem = "";
            // An areaMask of -1 has every bit set: all NavMesh areas.
            if (!NavMesh.SamplePosition(from, out var a, 8f, areaMask))
            {
                LastProblem = "no NavMesh within 8 m of the start";
                return false;
            }
            if (!NavMesh.SamplePosition(to, out var b, 8f, areaMask))
            {
                LastProblem = "no NavMesh within 8 m of the goal";
                return false;
            }
            var path = new NavMeshPath();
            var at = a.position;
            // A partial path is followed to its end and asked again from there,
            // until it is complete, stops getting anywhere, or the asks run out.
            for (var ask = 0; ask < asks; ask++)
            {
                if (!NavMesh.CalculatePath(at, b.position, areaMask, path)
                    || path.corners.Length == 0)
                {
                    LastProblem = "ask " + ask + ": no path from " + at + " (status "
                              + path.status + ")";
                    return false;
                }
                // Each later ask starts where the last one ended, so its first corner would repeat
                // the previous last corner.
                for (var k = corners.Count == 0 ? 0 : 1; k < path.corners.Length; k++)
                    corners.Add(path.corners[k]);
                if (path.status == NavMeshPathStatus.PathComplete) return true;
                var last = path.corners[path.corners.Length - 1];
                // 0.25 is 0.5 m squared. A partial path that ends within half a metre of where it
                // started counts as stuck.
                if ((last - at).sqrMagnitude < 0.25f)
                {
                    LastProblem = "ask " + ask + ": no progress at " + at
                                + " towards " + b.position + " (status "
                                + path.status + ")";
                    return false;
                }
                at = last;
            }
            LastProblem = "still partial after " + asks + " asks, at " + at
                        + " towards " + b.position;
            return false;
        }
    }

    /// <summary>
    /// The dense-forest rectangles, loaded from Resources by DenseForest.
    /// </summary>
    [CreateAssetMenu(menuName = "HUSK/Dense forest regions")]
    public class DenseForestRegions : ScriptableObject
    {
        [Tooltip("The dense-forest rectangles: x, z of one corner, then width and depth, in world metres.")]
        public Rect[] rects = new Rect[0];
    }
}
