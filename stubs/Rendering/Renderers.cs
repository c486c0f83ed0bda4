// Stand-ins for UnityEngine.Renderer and its kinds (MeshRenderer, SkinnedMeshRenderer, LineRenderer, TrailRenderer)
// and MeshFilter: they hold their materials and settings, give world bounds, and draw nothing.
using System;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public partial class Renderer : Component
    {
        Material[] shared = new Material[0];
        bool[] instanced = new bool[0];
        MaterialPropertyBlock block;

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public bool forceRenderingOff { get; set; }
        public uint renderingLayerMask { get; set; } = 1;
        public int sortingOrder { get; set; }
        public bool allowOcclusionWhenDynamic { get; set; } = true;
        /// <summary>
        /// Always false here, since nothing draws; in Unity it becomes true while any camera
        /// renders the renderer.
        /// </summary>
        public bool isVisible => false;

        public Material sharedMaterial
        {
            get => shared.Length > 0 ? shared[0] : null;
            set { if (shared.Length == 0) sharedMaterials = new[] { value }; else { shared[0] = value; instanced[0] = false; } }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])shared.Clone();
            set { shared = value != null ? (Material[])value.Clone() : new Material[0]; instanced = new bool[shared.Length]; }
        }

        // Unity gives each renderer its own copy of a material the first time it is asked for.
        public Material material
        {
            get { Own(0); return sharedMaterial; }
            set => sharedMaterial = value;
        }

        public Material[] materials
        {
            get { for (int i = 0; i < shared.Length; i++) Own(i); return sharedMaterials; }
            set => sharedMaterials = value;
        }

        void Own(int i)
        {
            if (i >= shared.Length || instanced[i] || shared[i] == null) return;
            shared[i] = new Material(shared[i]) { name = shared[i].name + " (Instance)" };
            instanced[i] = true;
        }

        public bool HasPropertyBlock() => block != null && !block.isEmpty;
        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null) { block = null; return; }
            block = new MaterialPropertyBlock();   // a fresh block: a copied renderer must not share it
            block.CopyFrom(properties);
        }
        /// <summary>
        /// The material index is ignored, so this replaces the one block used for every material;
        /// Unity keeps a separate block for each material index.
        /// </summary>
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex) => SetPropertyBlock(properties);
        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            if (dest == null) throw new ArgumentNullException(nameof(dest));
            dest.Clear();
            if (block != null) dest.CopyFrom(block);
        }
        /// <summary>
        /// This also ignores the index and reads the one renderer-wide block.
        /// </summary>
        public void GetPropertyBlock(MaterialPropertyBlock dest, int materialIndex) => GetPropertyBlock(dest);

        // The bounds of the drawn shape in local space, or null when it has none.
        internal virtual Bounds? LocalShape => null;

        public Bounds localBounds => LocalShape ?? new Bounds(Vector3.zero, Vector3.zero);

        // World bounds: the local shape's corners through the transform.
        public Bounds bounds
        {
            get
            {
                var local = LocalShape;
                if (local == null) return new Bounds(transform.position, Vector3.zero);
                return RenderMath.ToWorld(transform, local.Value);
            }
        }
    }

    static class RenderMath
    {
        public static Bounds ToWorld(Transform t, Bounds local)
        {
            Vector3 min = local.min, max = local.max;
            var b = new Bounds(t.TransformPoint(min), Vector3.zero);
            for (int i = 1; i < 8; i++)
                b.Encapsulate(t.TransformPoint(new Vector3((i & 1) != 0 ? max.x : min.x, (i & 2) != 0 ? max.y : min.y, (i & 4) != 0 ? max.z : min.z)));
            return b;
        }
    }

    public partial class MeshFilter : Component
    {
        Mesh meshValue;
        bool owned;

        public Mesh sharedMesh { get => meshValue; set { meshValue = value; owned = false; } }

        // Like Renderer.material: the first read gives this filter its own copy.
        public Mesh mesh
        {
            get
            {
                if (meshValue != null && !owned) { var copy = new Mesh(); copy.CopyFrom(meshValue); copy.name = meshValue.name + " Instance"; meshValue = copy; owned = true; }
                return meshValue;
            }
            set { meshValue = value; owned = true; }
        }
    }

    public partial class MeshRenderer : Renderer
    {
        internal override Bounds? LocalShape
        {
            get
            {
                var filter = GetComponent<MeshFilter>();
                return filter != null && filter.sharedMesh != null ? filter.sharedMesh.bounds : (Bounds?)null;
            }
        }
    }

    public enum SkinQuality { Auto = 0, Bone1 = 1, Bone2 = 2, Bone4 = 4 }

    public partial class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public bool updateWhenOffscreen { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }
        public SkinQuality quality { get; set; }

        internal override Bounds? LocalShape => sharedMesh != null ? sharedMesh.bounds : (Bounds?)null;

        // Nothing animates the skin here, so the baked mesh is the mesh in its bind pose.
        public void BakeMesh(Mesh mesh) => BakeMesh(mesh, false);
        /// <summary>
        /// useScale is ignored here; in Unity, setting it true applies the renderer's Transform
        /// scale to the baked vertices.
        /// </summary>
        public void BakeMesh(Mesh mesh, bool useScale)
        {
            if (mesh == null) throw new ArgumentNullException(nameof(mesh));
            mesh.Clear();
            if (sharedMesh != null) mesh.CopyFrom(sharedMesh);
        }
    }

    public enum LineTextureMode { Stretch, Tile, DistributePerSegment, RepeatPerSegment }

    public partial class LineRenderer : Renderer
    {
        Vector3[] points = new Vector3[0];

        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public LineTextureMode textureMode { get; set; }
        public int positionCount { get => points.Length; set => Array.Resize(ref points, Math.Max(0, value)); }
        public void SetPosition(int index, Vector3 position) => points[index] = position;
        public Vector3 GetPosition(int index) => points[index];
        public void SetPositions(Vector3[] positions) { positionCount = positions.Length; positions.CopyTo(points, 0); }
        public int GetPositions(Vector3[] positions) { int n = Math.Min(positions.Length, points.Length); Array.Copy(points, positions, n); return n; }
    }

    public partial class TrailRenderer : Renderer
    {
        public float time { get; set; } = 5f;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public bool emitting { get; set; } = true;
        public float minVertexDistance { get; set; } = 0.1f;
        /// <summary>
        /// No points are ever recorded here, so positionCount stays 0 and Clear has nothing to
        /// remove; Unity records trail points as the object moves.
        /// </summary>
        public int positionCount => 0;
        public void Clear() { }
    }
}
