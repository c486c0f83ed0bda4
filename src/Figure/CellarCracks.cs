using System;
using System.Collections.Generic;
using UnityEngine;

namespace Husk.Figure
{
    /// <summary>
    /// The crack in the cellar wall: a dark run up the wall, wide at the foot where it goes into the
    /// ground and narrowing towards the top, with finer branches off to either side.
    ///
    /// It is a few bare lines a centimetre off the wall, with no texture, drawn with `HUSK/Body` in
    /// near-black.
    ///
    /// Everything is in one unit per metre, and no vertex is lower than the wall foot, since a crack that
    /// read as an impossible pit in the ground would say the wrong thing.
    /// </summary>
    public static class CellarCracks
    {
        /// <summary>The foot of the crack, where the wall meets the cellar floor.</summary>
        public static readonly Vector3 WallFoot = new Vector3(11.9f, -3.2f, 6.4f);

        /// <summary>Out of the wall.</summary>
        public static readonly Vector3 OutOfTheWall = Vector3.left;

        private const string ObjectName = "Cellar Cracks";
        private static Mesh mesh;
        private static Material material;

        /// <summary>A point in front of the wall at the foot of the crack, for callers that want to
        /// know where to look.</summary>
        public static Vector3 FloorInFront => WallFoot + OutOfTheWall * 0.9f;

        /// <summary>The foot of the crack moved 1.1 m along x, at the given floor height.</summary>
        public static Vector3 InsideTheWall(float floorY)
            => new Vector3(WallFoot.x + 1.1f, floorY, WallFoot.z);

        /// <summary>The crack, placed on every room load. Does nothing when one is already there.</summary>
        public static GameObject Build()
        {
            // Any object with this name counts as the crack, so a second crack is never built.
            var existing = GameObject.Find(ObjectName);
            if (existing != null) return existing;

            // 1.2 cm out from the wall, so the lines do not fight the wall surface for depth.
            var holder = new GameObject(ObjectName) { transform = { position = WallFoot + OutOfTheWall * 0.012f } };
            // Built once and kept in a static field, so every room load shares the same mesh.
            if (mesh == null) mesh = MakeMesh();
            holder.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = holder.AddComponent<MeshRenderer>();
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; // flat lines on the wall

            var litShader = Shader.Find("HUSK/Body");
            // The material is made once. If the shader is not found, the renderer keeps Unity's
            // default material.
            if (litShader != null && material == null)
            {
                material = new Material(litShader) { name = "Cellar Crack" };
                material.SetColor("_BaseColor", new Color(0.012f, 0.01f, 0.009f));
                material.SetFloat("_Smoothness", 0f);
            }
            if (material != null) renderer.sharedMaterial = material;
            return holder;
        }

        /// <summary>
        /// The lines, in the wall's own frame: local z runs along the wall, local y up it, and local x is
        /// out of it. The one vertical crack is a ladder of cross-pieces running up with the width
        /// wandering, and a few short branches wander off it the way real cracks do.
        /// </summary>
        private static Mesh MakeMesh()
        {
            // A fixed seed gives the same crack every run. Every draw below comes from it in
            // order, so adding or moving a draw reshapes the whole crack.
            var random = new System.Random(1973);
            var vertices = new List<Vector3>();
            var triangles = new List<int>();

            void Quad(int a, int b, int c, int d)
            {
                triangles.AddRange(new[] { a, c, b, b, c, d });
                // And the other side, so it is not culled from behind.
                triangles.AddRange(new[] { a, b, c, b, d, c });
            }

            void Segment(Vector2 from, Vector2 to, float width)
            {
                var along = (to - from).normalized;
                var across = new Vector2(-along.y, along.x) * width * 0.5f;
                int first = vertices.Count;
                // 2D x maps to local z along the wall and 2D y to local y. Local x stays 0, so the
                // crack lies flat in the wall plane.
                vertices.Add(new Vector3(0f, from.y - across.y, from.x - across.x));
                vertices.Add(new Vector3(0f, from.y + across.y, from.x + across.x));
                vertices.Add(new Vector3(0f, to.y - across.y, to.x - across.x));
                vertices.Add(new Vector3(0f, to.y + across.y, to.x + across.x));
                Quad(first, first + 1, first + 2, first + 3);
            }

            const float up = 1.7f;
            float x = 0f;
            for (int i = 0; i <= 14; i++)
            {
                float t = i / 14f;
                float height = t * up;
                // Wide at the foot, where it runs into the ground, and narrowing to a hairline at the top.
                float width = Mathf.Lerp(0.55f, 0.015f, Mathf.Pow(t, 0.8f));
                x += ((float)random.NextDouble() - 0.5f) * 0.12f;
                // Each end sits 0.75 to 1.25 widths from the centre, so at the foot a rung spans
                // up to about 1.4 m.
                float leftEnd = x - width * (0.75f + (float)random.NextDouble() * 0.5f);
                float rightEnd = x + width * (0.75f + (float)random.NextDouble() * 0.5f);
                vertices.Add(new Vector3(0f, height, leftEnd));
                vertices.Add(new Vector3(0f, height, rightEnd));
                // Joins the two rung ends just added to the previous pair.
                if (i > 0) Quad(vertices.Count - 4, vertices.Count - 3, vertices.Count - 2, vertices.Count - 1);
            }

            // Small branches off the run, some level and some a little downhill, each getting finer as it
            // goes. Each is a little walk rather than a straight reach.
            for (int b = 0; b < 7; b++)
            {
                float startHeight = 0.25f + (float)random.NextDouble() * (up - 0.4f);
                float side = random.NextDouble() < 0.5 ? -1f : 1f;
                // Branches start 0.15 m either side of x = 0, not at the run's wandered centre.
                float startX = side * 0.15f;
                var point = new Vector2(startX, startHeight);
                // Right branches head -20 to 50 degrees. Left ones are mirrored to 130 to 200.
                float angle = side > 0f ? Random01() * 70f - 20f : 180f - (Random01() * 70f - 20f);
                float width = 0.02f + Random01() * 0.015f;
                int pieces = 4 + random.Next(4);
                for (int p = 0; p < pieces; p++)
                {
                    angle += (Random01() - 0.5f) * 50f;
                    float length = 0.08f + Random01() * 0.12f;
                    var next = point + new Vector2(Mathf.Cos(angle * Mathf.Deg2Rad), Mathf.Sin(angle * Mathf.Deg2Rad)) * length;
                    if (next.y < 0.02f) next.y = 0.02f; // never below the wall foot, which is the floor edge
                    if (next.y > up + 0.4f) next.y = up + 0.4f;
                    Segment(point, next, width);
                    point = next;
                    width *= 0.8f;
                }
            }

            float Random01() => (float)random.NextDouble();

            var built = new Mesh { name = "Cellar Crack" };
            built.SetVertices(vertices);
            built.SetTriangles(triangles, 0);
            var normals = new Vector3[vertices.Count];
            // Both faces share the one out-of-the-wall normal.
            for (int i = 0; i < normals.Length; i++) normals[i] = OutOfTheWall;
            built.normals = normals;
            built.RecalculateBounds();
            return built;
        }
    }
}
