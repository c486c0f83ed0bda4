// Stand-in for UnityEngine.Collider and its kinds (box, sphere, capsule, mesh) and Rigidbody:
// each collider has an axis-aligned world box of its shape, which the Physics queries test.
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Collider : Component
    {
        // Every collider made, so the queries can find them; dead ones are dropped as they are met.
        internal static readonly List<Collider> All = new List<Collider>();
        static bool hooked;

        public Collider()
        {
            if (!hooked) { hooked = true; StandIn.Engine.OnReset += () => All.Clear(); }
            All.Add(this);
        }

        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }

        /// <summary>The rigidbody on this object or the nearest parent that has one.</summary>
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

        /// <summary>World box of the shape; empty when the collider is off, as Unity gives.</summary>
        public Bounds bounds
        {
            get
            {
                if (!Live) return new Bounds();
                WorldBox(out var min, out var max);
                return new Bounds((min + max) * 0.5f, max - min);
            }
        }

        /// <summary>The point of the collider's box nearest to the position (the position itself when inside).</summary>
        public Vector3 ClosestPoint(Vector3 position)
        {
            WorldBox(out var min, out var max);
            return new Vector3(Mathf.Clamp(position.x, min.x, max.x), Mathf.Clamp(position.y, min.y, max.y),
                Mathf.Clamp(position.z, min.z, max.z));
        }

        /// <summary>Enabled, not destroyed and on an active object.</summary>
        internal bool Live => this != null && enabled && gameObject != null && gameObject.activeInHierarchy;

        /// <summary>The highest top of a solid collider over the x-z box min..max whose height lies from low to high;
        /// negative infinity where there is none. Colliders under `skip` are passed over.</summary>
        internal static float HighestTop(Vector3 min, Vector3 max, float low, float high, Transform skip)
        {
            float top = float.NegativeInfinity;
            foreach (var c in All)
            {
                if (!c.Live || c.isTrigger || (skip != null && c.transform.IsChildOf(skip))) continue;
                c.WorldBox(out Vector3 cmin, out Vector3 cmax);
                if (cmax.x <= min.x || cmin.x >= max.x || cmax.z <= min.z || cmin.z >= max.z) continue;
                if (cmax.y >= low && cmax.y <= high && cmax.y > top) top = cmax.y;
            }
            return top;
        }

        /// <summary>The shape's box in its own space (before the transform).</summary>
        internal virtual void LocalBox(out Vector3 center, out Vector3 size) { center = Vector3.zero; size = Vector3.one; }

        internal virtual void WorldBox(out Vector3 min, out Vector3 max)
        {
            LocalBox(out var center, out var size);
            var t = transform;
            var scale = t.lossyScale;
            var half = Vector3.Scale(size * 0.5f, scale);
            Place(t, Vector3.Scale(center, scale), new Vector3(Mathf.Abs(half.x), Mathf.Abs(half.y), Mathf.Abs(half.z)), out min, out max);
        }

        /// <summary>World box of a local box whose offset and half size are already scaled: turned by the rotation.</summary>
        internal static void Place(Transform t, Vector3 offset, Vector3 half, out Vector3 min, out Vector3 max)
        {
            var rotation = t.rotation;
            var c = t.position + rotation * offset;
            Vector3 ax = rotation * Vector3.right, ay = rotation * Vector3.up, az = rotation * Vector3.forward;
            var e = new Vector3(
                Mathf.Abs(ax.x) * half.x + Mathf.Abs(ay.x) * half.y + Mathf.Abs(az.x) * half.z,
                Mathf.Abs(ax.y) * half.x + Mathf.Abs(ay.y) * half.y + Mathf.Abs(az.y) * half.z,
                Mathf.Abs(ax.z) * half.x + Mathf.Abs(ay.z) * half.y + Mathf.Abs(az.z) * half.z);
            min = c - e;
            max = c + e;
        }

        /// <summary>World box of a capsule along a local axis (0 x, 1 y, 2 z), scaled as Unity scales one.</summary>
        internal void CapsuleBox(Vector3 center, float radius, float height, int direction, out Vector3 min, out Vector3 max)
        {
            var t = transform;
            var s = t.lossyScale;
            s = new Vector3(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z));
            int a = direction < 0 || direction > 2 ? 1 : direction;
            float r = radius * Mathf.Max(s[(a + 1) % 3], s[(a + 2) % 3]);
            float h = Mathf.Max(height * s[a], 2f * r);
            var half = new Vector3(r, r, r);
            half[a] = h * 0.5f;
            Place(t, Vector3.Scale(center, t.lossyScale), half, out min, out max);
        }
    }

    public partial class BoxCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public Vector3 size { get; set; } = Vector3.one;
        internal override void LocalBox(out Vector3 c, out Vector3 s) { c = center; s = size; }
    }

    public partial class SphereCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public float radius { get; set; } = 0.5f;

        internal override void WorldBox(out Vector3 min, out Vector3 max)
        {
            var t = transform;
            var s = t.lossyScale;
            float r = Mathf.Abs(radius) * Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z)));
            var c = t.position + t.rotation * Vector3.Scale(center, s);
            var e = new Vector3(r, r, r);
            min = c - e;
            max = c + e;
        }
    }

    public partial class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        /// <summary>The axis the capsule runs along: 0 x, 1 y, 2 z.</summary>
        public int direction { get; set; } = 1;
        internal override void WorldBox(out Vector3 min, out Vector3 max) => CapsuleBox(center, radius, height, direction, out min, out max);
    }

    public partial class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }

        /// <summary>The mesh's box; with no mesh the renderer's world box; else a unit box.</summary>
        internal override void WorldBox(out Vector3 min, out Vector3 max)
        {
            if (sharedMesh == null)
            {
                var r = GetComponent<Renderer>();
                if (r != null) { var b = r.bounds; min = b.min; max = b.max; return; }
            }
            base.WorldBox(out min, out max);
        }

        internal override void LocalBox(out Vector3 c, out Vector3 s)
        {
            if (sharedMesh != null) { var b = sharedMesh.bounds; c = b.center; s = b.size; }
            else base.LocalBox(out c, out s);
        }
    }

    /// <summary>Holds its settings only: nothing is simulated.</summary>
    public partial class Rigidbody : Component
    {
        public bool isKinematic { get; set; }
    }
}
