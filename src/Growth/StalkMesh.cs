using System;
using System.Collections.Generic;
using UnityEngine;

namespace Husk.Growth
{
    /// <summary>
    /// The generated corn plant.
    ///
    /// Every plant in the patch uses this same mesh: a stem, arching leaves (the lowest more often dead),
    /// one ear on the stem with a few glume blades on its skin, and a tassel on top. What makes plants read
    /// as different plants is how each one is placed, not this mesh.
    ///
    /// CornAtlas paints it and the UVs say where to sample, per <see cref="CornAtlas"/>.
    ///
    /// Everything is in one unit per metre. Height is a scale on the object, nothing else.
    /// </summary>
    public static class StalkMesh
    {
        /// <summary>Height of the standing stem, in metres, before the plant is scaled: up to the head.</summary>
        public const float StemTop = 0.9f;

        private const float Deg = Mathf.Deg2Rad;
        private const float EarLength = 0.095f;
        private const float EarRadius = 0.0145f;

        public static Mesh Build() => Build(StalkDetail.Plain);

        /// <summary>One plant, at the requested detail.</summary>
        public static Mesh Build(StalkDetail detail)
        {
            var parts = new Parts();
            // Only Leaves draws from this generator, so adding draws there or reordering its calls
            // changes every leaf on every plant.
            var random = new System.Random(11); // fixed: the mesh is the same on every build

            // Each part records its first index from the vertex count, so parts can be added in
            // any order without breaking triangle indices.
            Stem(parts, detail);
            Leaves(parts, detail, random);
            Ear(parts, detail);
            Tassel(parts, detail);

            var mesh = new Mesh { name = "Corn Stalk (generated, " + detail + ")" };
            mesh.SetVertices(parts.Vertices);
            mesh.SetNormals(parts.Normals);
            mesh.SetUVs(0, parts.Uvs);
            mesh.SetTriangles(parts.Triangles, 0);
            // The box is set by hand, not recalculated. It spans y from -0.1 to 1.2 and 0.55 each
            // way across. Anything built outside it can be culled while still on screen.
            mesh.bounds = new Bounds(new Vector3(0f, 0.55f, 0f), new Vector3(1.1f, 1.3f, 1.1f));
            return mesh;
        }

        /// =====================================================================
        /// STEM -- the cylinder, thicker at the root than at the head.
        /// CornAtlas.Part.Stem.
        ///
        /// `detail` controls how round the cylinder is: Plain uses 3 rings of 3 sides, Rich uses 9 rings
        /// of 6 sides, with its middle rings a little fatter.
        /// =====================================================================
        /// <summary>The curve of a stalk's centre line: a small lean that grows with height, so nothing is a
        /// straight stick.</summary>
        private static Vector3 StemPoint(float y)
        {
            // Clamped so points above StemTop keep the top's lean. At the root t is 0, so the lean
            // is zero and the stem starts exactly on the origin.
            float t = Mathf.Clamp01(y / StemTop);
            var lean = new Vector3(Mathf.Sin(t * 2.3f + 0.7f), 0f, Mathf.Cos(t * 1.7f)) * (0.011f * t);
            return new Vector3(0f, y, 0f) + lean;
        }

        private static void Stem(Parts p, StalkDetail detail)
        {
            bool rich = detail == StalkDetail.Rich;
            int sides = rich ? 6 : 3, slices = rich ? 9 : 3;
            int offset = p.Vertices.Count;
            for (int i = 0; i < slices; i++)
            {
                // Needs at least two slices, or this divides by zero.
                float t = (float)i / (slices - 1);
                // Thicker at the root, and at Rich the middle rings a little fatter still.
                float radius = Mathf.Lerp(0.017f, 0.0065f, t) * (rich && i > 0 && i < slices - 1 ? 1.14f : 1f);
                Vector3 center = StemPoint(t * StemTop);
                // Runs to j == sides, so the seam vertex is duplicated and u can go 0 to 1 without
                // wrapping. Each ring holds sides + 1 vertices.
                for (int j = 0; j <= sides; j++)
                {
                    float angle = (float)j / sides * Mathf.PI * 2f;
                    var outward = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                    p.Add(center + outward * radius, outward,
                          CornAtlas.Point(CornAtlas.Part.Stem, (float)j / sides, t));
                }
            }

            for (int i = 0; i < slices - 1; i++)
            {
                for (int j = 0; j < sides; j++)
                {
                    // Ring i starts at offset + i * (sides + 1). At Plain that is 4 vertices per
                    // ring.
                    int a = offset + i * (sides + 1) + j, b = a + 1, c = a + (sides + 1), d = c + 1;
                    // The vertex order sets which way the faces point; swapping it turns the stem
                    // inside out.
                    p.Triangle(a, c, b); p.Triangle(b, c, d);
                }
            }
        }

        /// =====================================================================
        /// LEAVES -- long ribbons arching outwards and drooping towards the tip,
        /// in a broken-up spiral round the stem. The lowest ones are more likely
        /// to be dead. CornAtlas.Part.LeafA (plain) / LeafB (shredded) / LeafC (dead).
        /// =====================================================================
        private static void Leaves(Parts p, StalkDetail detail, System.Random random)
        {
            bool rich = detail == StalkDetail.Rich;
            int count = rich ? 10 : 7;
            for (int i = 0; i < count; i++)
            {
                // Needs count of at least 2, or this divides by zero.
                float along = (float)i / (count - 1);
                float attach = Mathf.Lerp(0.15f, 0.78f, along);
                // A golden spiral round the stem, a little broken up so they do not look turned out.
                float azimuth = i * 137.5f + (float)random.NextDouble() * 24f;
                // The lowest leaf is 0.46 × (0.9..1.1), so 0.414 to 0.506 m long.
                float length = Mathf.Lerp(0.46f, 0.25f, along) * (0.9f + 0.2f * (float)random.NextDouble());
                float arch = Mathf.Lerp(16f, 46f, along) + (float)random.NextDouble() * 8f;
                float droop = Mathf.Lerp(80f, 58f, along) + (float)random.NextDouble() * 8f;
                float width = Mathf.Lerp(0.058f, 0.04f, along);
                float twist = ((float)random.NextDouble() * 2f - 1f) * 28f;
                double roll = random.NextDouble();
                // One roll serves both tests. The lowest three leaves are dead 80% of the time and
                // shredded 20%, never plain. The others are plain 50%, shredded 30% and dead 20%.
                CornAtlas.Part part = i < 3 && roll < 0.6 ? CornAtlas.Part.LeafC
                    : roll < 0.5 ? CornAtlas.Part.LeafA
                    : roll < 0.8 ? CornAtlas.Part.LeafB : CornAtlas.Part.LeafC;

                Ribbon(p, StemPoint(attach), azimuth, length, arch, droop, width, twist, part,
                       rich ? 5 : 3, rich ? 0.13f : 0f);
            }
        }

        /// <summary>One ribbon: a strip whose centre runs along a curve and which can twist a little.
        /// It opens out from three quarters of its width at the root to the full width over the first
        /// third. `fold` is how far the middle of the strip is pushed out along its normal: 0 leaves it
        /// flat.</summary>
        private static void Ribbon(Parts p, Vector3 root, float azimuth, float length, float elevation,
                                   float droop, float width, float twist, CornAtlas.Part part,
                                   int segments, float fold)
        {
            var horizontal = new Vector3(Mathf.Sin(azimuth * Deg), 0f, Mathf.Cos(azimuth * Deg));
            bool corrugated = fold > 0f;
            // The number of vertices per row: three when folded, two when flat.
            int span = corrugated ? 3 : 2;
            int offset = p.Vertices.Count;
            var point = root;
            float step = length / segments;

            for (int i = 0; i <= segments; i++)
            {
                float t = (float)i / segments;
                // The angle goes from elevation at the root to elevation minus droop at the tip.
                // It is clamped at -85 degrees so outward never points straight down, where the
                // cross product with up below would be zero. The lowest leaf tips sit at about -64
                // to -72 degrees.
                float angle = Mathf.Max(elevation - droop * Mathf.Pow(t, 1.4f), -85f) * Deg;
                var outward = horizontal * Mathf.Cos(angle) + Vector3.up * Mathf.Sin(angle);
                var across = Vector3.Cross(Vector3.up, outward).normalized;
                var normal = Vector3.Cross(outward, across);
                // The twist grows with t squared, so the root stays square to the stem.
                var spin = Quaternion.AngleAxis(twist * t * t, outward);
                across = spin * across;
                normal = spin * normal;

                // The blade opens out over the first third from the clasp.
                float w = width * (0.75f + 0.25f * Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t / 0.3f)));
                var left = point - across * (w * 0.5f);
                var right = point + across * (w * 0.5f);

                if (corrugated)
                {
                    // Three columns: side 0, the ridge pushed out along the normal, side 1.
                    p.Add(left, (normal - across * 0.45f).normalized,
                          CornAtlas.Point(part, 0f, t));
                    p.Add(point + normal * (w * fold), normal,
                          CornAtlas.Point(part, 0.5f, t));
                    p.Add(right, (normal + across * 0.45f).normalized,
                          CornAtlas.Point(part, 1f, t));
                }
                else
                {
                    p.Add(left, normal, CornAtlas.Point(part, 0f, t));
                    p.Add(right, normal, CornAtlas.Point(part, 1f, t));
                }

                // The point moves after the row is added, so row 0 sits at the root and the ribbon
                // has segments + 1 rows.
                point += outward * step;
            }

            for (int i = 0; i < segments; i++)
            {
                int row = offset + i * span, next = row + span;
                if (corrugated)
                {
                    p.Triangle(row, next, row + 1); p.Triangle(row + 1, next, next + 1);
                    p.Triangle(row + 1, next + 1, row + 2); p.Triangle(row + 2, next + 1, next + 2);
                }
                else
                {
                    p.Triangle(row, next, row + 1); p.Triangle(row + 1, next, next + 1);
                }
            }
        }

        /// =====================================================================
        /// THE EAR -- a cone of husks on the stem, angled up and out, with a few
        /// glume blades lying on its skin and, at Rich, three silks out of the tip.
        /// CornAtlas.Part.Ear.
        /// =====================================================================
        private static void Ear(Parts p, StalkDetail detail)
        {
            bool rich = detail == StalkDetail.Rich;
            int across = rich ? 8 : 5; // round the cone
            int sizeAlong = rich ? 7 : 4;
            float angle = 25f * Deg;

            var x = new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle));
            var y = (x * 0.46f + Vector3.up * 0.89f).normalized;
            var point = StemPoint(0.5f) + x * 0.01f;

            // A local frame with Y along the cone, so the ring turns the right way.
            var ringX = (x - y * Vector3.Dot(x, y)).normalized;
            var ringY = Vector3.Cross(y, ringX);

            int offset = p.Vertices.Count;
            for (int i = 0; i < sizeAlong; i++)
            {
                float along = (float)i / (sizeAlong - 1);
                float r = EarRadiusAt(along);
                // How fast the cross-section shrinks towards the tip: changes the normals, so the rim
                // still has a little depth to it.
                float dRad = (EarRadiusAt(Mathf.Min(1f, along + 0.02f)) - EarRadiusAt(Mathf.Max(0f, along - 0.02f)))
                           / (0.0019f * 2f);

                for (int j = 0; j <= across; j++)
                {
                    float a = (float)j / across * Mathf.PI * 2f;
                    var outward = ringX * Mathf.Cos(a) + ringY * Mathf.Sin(a);
                    p.Add(point + y * (along * EarLength) + outward * r,
                          (outward - y * dRad).normalized,
                          CornAtlas.Point(CornAtlas.Part.Ear, (float)j / across, along));
                }
            }

            for (int i = 0; i < sizeAlong - 1; i++)
            {
                for (int j = 0; j < across; j++)
                {
                    int c = offset + i * (across + 1) + j, d = c + 1;
                    int c2 = c + across + 1, d2 = d + across + 1;
                    p.Triangle(c, d, c2);
                    p.Triangle(d, d2, c2);
                }
            }

            // The blades use the same base point and frame as the cone, so they follow the ear if
            // its angle changes.
            GlumeBundle(p, point, y, ringX, ringY, rich);

            // Three silks out of the tip.
            if (rich)
            {
                // 1.18 × EarLength puts the silks a little past the closed tip rather than inside
                // it.
                var tip = point + y * (EarLength * 1.18f);
                for (int i = 0; i < 3; i++)
                {
                    Ribbon(p, tip, 25f + i * 120f, 0.045f, -10f, 45f, 0.014f, 0f, CornAtlas.Part.Silk, 2, 0f);
                }
            }
        }

        /// <summary>Narrow blades lying on the skin of the cone (three at Rich, two at Plain), each along its
        /// own bearing and widening a little towards the tip. One outward normal for the whole blade is close
        /// enough at this size.</summary>
        private static void GlumeBundle(Parts p, Vector3 point, Vector3 y,
                                        Vector3 ringX, Vector3 ringY, bool rich)
        {
            int blades = rich ? 3 : 2;
            int lengthSegments = rich ? 4 : 2;
            for (int i = 0; i < blades; i++)
            {
                float a = (i + 0.3f) / blades * Mathf.PI * 2f; // round the compass, off the husk marks
                var bearing = ringX * Mathf.Cos(a) + ringY * Mathf.Sin(a);
                var side = Vector3.Cross(bearing, y).normalized;
                var blade = i % 2 == 0 ? CornAtlas.Part.HuskA : CornAtlas.Part.HuskB;
                int row = p.Vertices.Count;

                for (int j = 0; j <= lengthSegments; j++)
                {
                    float t = (float)j / lengthSegments;
                    // A blade reaches 1.28 of the ear's length, past its tip. Beyond 0.8 it lifts
                    // off. At t = 1 the lift is 0.48^1.5 × 0.55 × 0.095 ≈ 0.017 m.
                    float along = t * 1.28f;
                    float bulge = Mathf.Pow(Mathf.Max(0f, along - 0.8f), 1.5f) * 0.55f * EarLength;
                    // Sit just off the skin of the ear.
                    float height = EarRadiusAt(Mathf.Min(1f, along)) * 1.12f + bulge + 0.004f;
                    var centre = point + y * (along * EarLength) + bearing * height;
                    float bladeWidth = 0.034f * (0.8f + 0.2f * t);
                    p.Add(centre - side * (bladeWidth * 0.5f), bearing, CornAtlas.Point(blade, 0f, t));
                    p.Add(centre + side * (bladeWidth * 0.5f), bearing, CornAtlas.Point(blade, 1f, t));
                }

                for (int j = 0; j < lengthSegments; j++)
                {
                    int c = row + j * 2, d = c + 2;
                    p.Triangle(c, d, c + 1); p.Triangle(c + 1, d, d + 1);
                }
            }
        }

        /// <summary>Half-width of the ear at a length 0..1 along it: an elliptical profile, widest a little
        /// under halfway and closing to a point at the tip.</summary>
        private static float EarRadiusAt(float t)
        {
            // u is 0 at t = 0.45, where the radius is widest (0.0145). At t = 0 it is about 0.575
            // × EarRadius ≈ 0.0083, and at t = 1 it is 0.
            float u = (t - 0.45f) / 0.55f;
            return EarRadius * Mathf.Sqrt(Mathf.Clamp01(1f - u * u));
        }

        /// =====================================================================
        /// THE TASSEL -- a few short ribbons at the top of the plant, one upright
        /// and the rest drooping. CornAtlas.Part.Tassel.
        /// =====================================================================
        private static void Tassel(Parts p, StalkDetail detail)
        {
            bool rich = detail == StalkDetail.Rich;
            int stems = rich ? 5 : 2;
            var top = StemPoint(StemTop);
            for (int i = 0; i < stems; i++)
            {
                bool upright = i == 0;
                float azimuth = 20f + i * (rich ? 90f : 180f);
                float length = upright ? 0.17f : 0.15f;
                float elevation = upright ? 84f : 58f;
                float droop = upright ? 20f : 42f;
                float width = 0.05f;
                Ribbon(p, top, azimuth, length, elevation, droop, width, 0f, CornAtlas.Part.Tassel,
                       rich ? 3 : 2, 0f);
            }
        }

        /// <summary>
        /// Add keeps the four lists the same length, and Triangle indices refer to positions in
        /// Vertices.
        /// </summary>
        private sealed class Parts
        {
            public readonly List<Vector3> Vertices = new List<Vector3>();
            public readonly List<Vector3> Normals = new List<Vector3>();
            public readonly List<Vector2> Uvs = new List<Vector2>();
            public readonly List<int> Triangles = new List<int>();

            public void Add(Vector3 position, Vector3 normal, Vector2 uv)
            {
                Vertices.Add(position);
                Normals.Add(normal);
                Uvs.Add(uv);
            }

            public void Triangle(int a, int b, int c) { Triangles.Add(a); Triangles.Add(b); Triangles.Add(c); }
        }
    }
}
