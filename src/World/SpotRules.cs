using UnityEngine;
using UnityEngine.AI;

namespace Husk.World
{
    /// <summary>
    /// Whether a spot is somewhere a body can stand: on walkable ground,
    /// clear of its edge, of obstacles, of doors and out of plain view of a
    /// road.
    /// </summary>
    public static class SpotRules
    {
        /// <summary>
        /// The size of a standing body.
        /// </summary>
        public const float Radius = 0.35f;
        /// <summary>
        /// The capsule spans 0.45 to Height - Radius in sphere centres, so it reaches 0.1 to 1.9 m
        /// and leaves a small step under the feet.
        /// </summary>
        public const float Height = 1.9f;

        /// <summary>
        /// The margin a spot is held back from walkable edges by.
        /// </summary>
        public const float EdgeClear = 0.3f;

        /// <summary>How far a spot must be from a door.</summary>
        public const float DoorClear = 1.9f;

        /// <summary>How far an uncovered spot must be from a road.</summary>
        public const float RoadClear = 6f;

        // The roads, as runs of points on the ground plane (x, z).
        static readonly Vector2[][] Roads = new Vector2[][]
        {
            new[] { new Vector2(-388, -45), new Vector2(-95, -45), new Vector2(121, -45), new Vector2(404, -45) },
            new[] { new Vector2(66, 290), new Vector2(66, 407) },
            new[] { new Vector2(70, 70), new Vector2(70, 98), new Vector2(66, 108), new Vector2(66, 238) },
            new[] { new Vector2(9.7f, -48), new Vector2(9.7f, -389) },
            new[] { new Vector2(-95, 8), new Vector2(-170, 14), new Vector2(-236, 28) },
        };

        /// <summary>
        /// Straight-line distance to the nearest road, skipping any segment
        /// at z = -45 that crosses x = 0.
        /// </summary>
        public static float DistanceToRoad(Vector3 p)
        {
            float best = float.MaxValue;
            var p2 = new Vector2(p.x, p.z);
            foreach (var run in Roads)
                for (int i = 0; i < run.Length - 1; i++)
                {
                    if (run[i].x < 0f && run[i + 1].x > 0f &&
                        Mathf.Approximately(run[i].y, -45f)) continue;
                    best = Mathf.Min(best, DistanceToSegment(p2, run[i], run[i + 1]));
                }
            return best;
        }

        static float DistanceToSegment(Vector2 p, Vector2 a, Vector2 b)
        {
            var ab = b - a;
            // t is clamped to the segment's ends; the Max guards a segment whose two points
            // coincide.
            float t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / Mathf.Max(1e-4f, ab.sqrMagnitude));
            return (p - (a + ab * t)).magnitude;
        }

        /// <summary>
        /// True when there is something overhead.
        /// </summary>
        public static bool IsCovered(Vector3 p)
        {
            // The ray starts 2 m up and reaches 11 m, so anything lower than 2 m overhead does not
            // count as cover.
            return Physics.Raycast(p + Vector3.up * 2f, Vector3.up, 9f, ~0, QueryTriggerInteraction.Ignore);
        }

        /// <summary>
        /// True when a body can stand at the spot; otherwise `why` says what
        /// is wrong: off walkable ground, too close to its edge, overlapping
        /// a collider, in the swing of a door, or plainly in a road's view.
        /// </summary>
        public static bool IsValid(Vector3 p, out string why)
        {
            why = "";
            if (!NavMesh.SamplePosition(p, out var hit, EdgeClear, NavMesh.AllAreas))
            {
                why = "not on the walkable ground";
                return false;
            }
            // The edge distance is measured from the sampled point on the mesh, not from p.
            if (NavMesh.FindClosestEdge(hit.position, out var edge, NavMesh.AllAreas) &&
                edge.distance < EdgeClear)
            {
                why = $"touching the edge of the walkable ground ({edge.distance:0.00} m)";
                return false;
            }
            var lo = p + Vector3.up * 0.45f;
            var hi = p + Vector3.up * (Height - Radius);
            foreach (var c in Physics.OverlapCapsule(lo, hi, Radius, ~0, QueryTriggerInteraction.Ignore))
            {
                // A thing you can pick up is meant to rest somewhere the body
                // is, so it does not count as an obstruction.
                if (c.GetComponentInParent<Husk.Items.ThingPickup>() != null) continue;
                why = $"inside or under {c.name}" +
                      (c.transform.parent != null ? $" ({c.transform.parent.name})" : "");
                return false;
            }
            // Doors are searched on every call, inactive ones too, and only horizontal distance
            // counts.
            foreach (var door in Object.FindObjectsByType<Door>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                var d = door.transform.position;
                if (new Vector2(d.x - p.x, d.z - p.z).magnitude < DoorClear)
                {
                    why = $"in the swing of a door ({door.name})";
                    return false;
                }
            }
            // A covered spot may be any distance from a road.
            if (!IsCovered(p) && DistanceToRoad(p) < RoadClear)
            {
                why = $"in plain view of a road ({DistanceToRoad(p):0.0} m)";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Search outward from a wished-for spot, ring by ring, for the first
        /// valid one. If none is found within `search`, `spot` is the wish
        /// unchanged and the result is false.
        /// </summary>
        public static bool Snap(Vector3 wish, float search, out Vector3 spot)
        {
            bool wasOnGround = NavMesh.SamplePosition(wish, out var here, 0.4f, NavMesh.AllAreas);
            // Rings step out by one body radius. Ring 0 is the wish itself, ring 0.35 has 8 points
            // and ring 2.1 has 15.
            for (float ringRadius = 0f; ringRadius <= search; ringRadius += Radius)
            {
                float count = ringRadius < 0.01f ? 1 : Mathf.Max(8, Mathf.CeilToInt(ringRadius * 7f));
                for (int i = 0; i < (int)count; i++)
                {
                    float angle = i / count * Mathf.PI * 2f;
                    var q = wish + new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle)) * ringRadius;
                    if (!NavMesh.SamplePosition(q, out var hit, EdgeClear, NavMesh.AllAreas)) continue;
                    // The horizontal place is kept and the height is taken from the walkable
                    // ground.
                    q = new Vector3(q.x, hit.position.y, q.z);
                    if (!IsValid(q, out _)) continue;
                    // When the wish was on walkable ground, the spot must be
                    // reachable from it in a straight line over the NavMesh,
                    // which rejects the far side of a wall.
                    if (wasOnGround && NavMesh.Raycast(here.position, hit.position, out _, NavMesh.AllAreas))
                        continue;
                    spot = q;
                    return true;
                }
            }
            // On failure the caller gets the wish back and must check the result.
            spot = wish;
            return false;
        }
    }
}
