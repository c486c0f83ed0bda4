// Stand-in for UnityEngine.PrimitiveType and GameObject.CreatePrimitive: an object with its collider, a MeshFilter
// with the primitive's real mesh and a MeshRenderer.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum PrimitiveType { Sphere = 0, Capsule = 1, Cylinder = 2, Cube = 3, Plane = 4, Quad = 5 }

    public partial class GameObject
    {
        static readonly Dictionary<PrimitiveType, Mesh> primitiveMeshes = new Dictionary<PrimitiveType, Mesh>();

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            Mesh mesh = PrimitiveMesh(type);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Sphere: { var c = go.AddComponent<SphereCollider>(); c.radius = 0.5f; break; }
                case PrimitiveType.Capsule: { var c = go.AddComponent<CapsuleCollider>(); c.radius = 0.5f; c.height = 2f; c.direction = 1; break; }
                // The engine gives a cylinder a capsule collider too.
                case PrimitiveType.Cylinder: { var c = go.AddComponent<CapsuleCollider>(); c.radius = 0.5f; c.height = 2f; c.direction = 1; break; }
                case PrimitiveType.Cube: { var c = go.AddComponent<BoxCollider>(); c.size = Vector3.one; break; }
                default: go.AddComponent<MeshCollider>().sharedMesh = mesh; break;
            }
            return go;
        }

        static Mesh PrimitiveMesh(PrimitiveType type)
        {
            if (primitiveMeshes.TryGetValue(type, out var m) && m != null) return m;
            m = new Mesh { name = type.ToString() };
            var v = new List<Vector3>(); var t = new List<int>(); var uv = new List<Vector2>();
            switch (type)
            {
                case PrimitiveType.Cube:
                    Vector3[] axes = { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back };
                    foreach (var n in axes)
                    {
                        Vector3 a = Math.Abs(n.y) > 0.5f ? Vector3.forward : Vector3.up, b = Vector3.Cross(n, a);
                        Quad(v, t, uv, n * 0.5f, a * 0.5f, b * 0.5f);
                    }
                    break;
                case PrimitiveType.Quad: Quad(v, t, uv, Vector3.zero, Vector3.up * 0.5f, Vector3.right * 0.5f); break;
                // A single four-vertex quad here, while Unity's plane of the same 10 by 10 size is
                // split into a grid of 121 vertices.
                case PrimitiveType.Plane: Quad(v, t, uv, Vector3.zero, Vector3.forward * 5f, Vector3.right * 5f); break;
                default:
                    // Rings round the y axis: a sphere (radius 0.5), a capsule or a cylinder (height 2).
                    const int seg = 24, rings = 12;
                    for (int r = 0; r <= rings; r++)
                    {
                        // The cylinder built here is an open tube from y = -1 to 1 with no end
                        // caps, unlike Unity's, which closes both ends. This sphere and capsule
                        // use a 25 by 13 grid of 325 vertices, so their vertex counts differ from
                        // Unity's meshes.
                        float f = (float)r / rings, y, rad;
                        if (type == PrimitiveType.Sphere) { float a = Mathf.PI * (f - 0.5f); y = 0.5f * Mathf.Sin(a); rad = 0.5f * Mathf.Cos(a); }
                        else if (type == PrimitiveType.Cylinder) { y = f * 2f - 1f; rad = 0.5f; }
                        else { float a = Mathf.PI * (f - 0.5f); y = 0.5f * Mathf.Sin(a) + Math.Sign(f - 0.5f) * 0.5f; rad = 0.5f * Mathf.Cos(a); }
                        for (int s = 0; s <= seg; s++)
                        {
                            float a = 2f * Mathf.PI * s / seg;
                            v.Add(new Vector3(rad * Mathf.Cos(a), y, rad * Mathf.Sin(a)));
                            uv.Add(new Vector2((float)s / seg, f));
                            if (r > 0 && s > 0)
                            {
                                int i = r * (seg + 1) + s, p = i - seg - 1;
                                t.AddRange(new[] { p - 1, i - 1, i, p - 1, i, p });
                            }
                        }
                    }
                    break;
            }
            m.SetVertices(v); m.SetUVs(0, uv); m.SetTriangles(t, 0); m.RecalculateNormals();
            primitiveMeshes[type] = m;
            return m;
        }

        // Two triangles facing along the cross of a and b, centred on c.
        static void Quad(List<Vector3> v, List<int> t, List<Vector2> uv, Vector3 c, Vector3 a, Vector3 b)
        {
            int i = v.Count;
            v.Add(c - a - b); v.Add(c + a - b); v.Add(c + a + b); v.Add(c - a + b);
            uv.Add(new Vector2(0, 0)); uv.Add(new Vector2(0, 1)); uv.Add(new Vector2(1, 1)); uv.Add(new Vector2(1, 0));
            t.AddRange(new[] { i, i + 1, i + 2, i, i + 2, i + 3 });
        }
    }
}
