using System.Collections.Generic;
using UnityEngine;

namespace Husk.Items
{
    /// <summary>
    /// The parts of a plane as objects in the world. Each part is drawn from boxes and lathed shapes, or taken from a model if the project holds one.
    /// </summary>
    public static class PlanePartLooks
    {
        /// <summary>The parts, in the order anything asks after them.</summary>
        public static readonly string[] Ids =
        {
            "Battery", "FuelPump", "SparkPlugs", "Windshield", "Tyres", "Propeller", "FuelLine",
            "ControlCables", "OilFilter", "Magneto", "Carburettor", "Seat"
        };

        #region Materials

        private static readonly Color Black = new Color(0.07f, 0.07f, 0.065f);
        private static readonly Color Lead = new Color(0.45f, 0.45f, 0.47f);
        private static readonly Color Steel = new Color(0.55f, 0.55f, 0.55f);
        private static readonly Color Brass = new Color(0.62f, 0.48f, 0.2f);
        private static readonly Color Engine = new Color(0.30f, 0.31f, 0.32f);
        private static readonly Color Rubber = new Color(0.05f, 0.05f, 0.05f);
        private static readonly Color Cardboard = new Color(0.62f, 0.52f, 0.36f);
        private static readonly Color Ceramic = new Color(0.82f, 0.80f, 0.72f);
        private static readonly Color RedPaint = new Color(0.50f, 0.10f, 0.07f);
        private static readonly Color FilterBlue = new Color(0.12f, 0.28f, 0.45f);
        private static readonly Color GlassTint = new Color(0.45f, 0.58f, 0.64f);
        private static readonly Color Fabric = new Color(0.45f, 0.32f, 0.20f);
        private static readonly Color Label = new Color(0.80f, 0.74f, 0.55f);
        #endregion

        /// <summary>
        /// Builds the look of the given part under parent, rests it on the floor, and gives it a box collider if asked.
        ///
        /// If a model stands in Resources/PlaneParts/&lt;Id&gt; it is used instead of the drawn look.
        /// </summary>
        public static GameObject Make(string id, Transform parent, bool withCollider)
        {
            GameObject root = new GameObject(id);
            root.transform.SetParent(parent, false);
            // Build, Rest and AddBox run in this order. Rest measures the built meshes, and the
            // box must be measured after the lift, or it would sit below them.
            Build(id, root.transform);
            Rest(root.transform);
            if (withCollider)
            {
                AddBox(root);
            }
            root.AddComponent<Husk.World.BodyLighting>();
            return root;
        }

        // One point of a lathe profile, in metres up and out from the axis.
        private static Vector2 V(float radius, float height)
        {
            return new Vector2(radius, height);
        }

        // A profile as an array.
        private static Vector2[] Profile(params Vector2[] points)
        {
            return points;
        }

        // A ring thrown round an axis - a tyre, a coil of hose or cable.
        private static Vector2[] Torus(float R, float r)
        {
            const int steps = 12;
            // steps + 1 points, because the last angle is 2π and repeats the first point, which
            // closes the ring. Torus(0.27, 0.075) runs 0.195 to 0.345 out from the axis and -0.075
            // to 0.075 in height.
            Vector2[] ring = new Vector2[steps + 1];
            for (int i = 0; i <= steps; i++)
            {
                float a = i * Mathf.PI * 2f / steps;
                ring[i] = new Vector2(R + r * Mathf.Cos(a), r * Mathf.Sin(a));
            }
            return ring;
        }

        // Parts are lathed once, however many of them are about.
        private static readonly Dictionary<string, Mesh> meshes = new Dictionary<string, Mesh>();

        private static Mesh Lathe(string name, params Vector2[] profile)
        {
            return Lathe(name, profile, 18);
        }

        private static Mesh Lathe(string name, Vector2[] profile, int sides)
        {
            // The key holds the name, the point count, the side count and the second and last
            // points. For "Post lead" that is "Post lead|4|18|" followed by its second and last
            // points. Same-named pieces with the same profile ("Tyre", "Fitting") share one mesh,
            // while "Post lead" and "Post red" each get their own.
            string key = name + "|" + profile.Length + "|" + sides + "|" + (profile.Length > 1 ? profile[1].ToString() + profile[profile.Length - 1] : "");
            Mesh made;
            // A cached mesh that has been destroyed compares equal to null under Unity's equality,
            // so it is lathed again and the entry replaced.
            if (meshes.TryGetValue(key, out made) && made != null)
            {
                return made;
            }
            made = ThingLooks.Lathe(key, profile, sides);
            meshes[key] = made;
            return made;
        }

        /// <summary>
        /// A four-point profile followed by an int lands here, as the six-sided hex pieces do. A
        /// five-point profile has no such overload, so it keeps the 18 sides of the params form.
        /// </summary>
        private static Mesh Lathe(string name, Vector2 a, Vector2 b, Vector2 c, Vector2 d, int sides)
        {
            return Lathe(name, new[] { a, b, c, d }, sides);
        }

        // A unit cube made once, for the boxes of the parts.
        private static Mesh Cube()
        {
            if (cube != null)
            {
                return cube;
            }
            GameObject primitive = GameObject.CreatePrimitive(PrimitiveType.Cube);
            // The mesh is copied before the primitive is destroyed, so the cube outlives it.
            // DestroyImmediate also takes the primitive's own collider with it, and works outside
            // play mode.
            cube = Object.Instantiate(primitive.GetComponent<MeshFilter>().sharedMesh);
            cube.name = "Part box";
            Object.DestroyImmediate(primitive);
            return cube;
        }

        // A turned parent for pieces that are drawn lying on their side.
        private static Transform Holder(Transform parent, Vector3 at, Quaternion turn)
        {
            Transform holder = new GameObject("Part").transform;
            holder.SetParent(parent, false);
            holder.localPosition = at;
            holder.localRotation = turn;
            return holder;
        }

        // One piece of the part. A picture on it goes on the base map, and the colour is then left white.
        private static void Part(Transform parent, Mesh mesh, Vector3 at, Color colour, float shine, Vector3? size = null, Texture2D picture = null)
        {
            GameObject part = new GameObject(mesh.name);
            part.transform.SetParent(parent, false);
            part.transform.localPosition = at;
            if (size.HasValue)
            {
                part.transform.localScale = size.Value;
            }
            part.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer meshRenderer = part.AddComponent<MeshRenderer>();
            meshRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            // One shared material for every part.
            if (baseMaterial == null)
            {
                // While the shader is not found, baseMaterial stays null, so the lookup runs again
                // on every piece and the renderer is left with no material.
                Shader body = Shader.Find("HUSK/Body");
                baseMaterial = body != null ? new Material(body) { name = "Plane part (HUSK/Body)" } : null;
            }
            if (baseMaterial != null)
            {
                meshRenderer.sharedMaterial = baseMaterial;
            }
            // Colour and smoothness go in a property block, so every piece keeps the one shared
            // material rather than each getting its own copy.
            MaterialPropertyBlock paint = new MaterialPropertyBlock();
            if (picture != null)
            {
                paint.SetTexture("_BaseMap", picture);
            }
            paint.SetColor("_BaseColor", picture != null ? Color.white : colour);
            paint.SetFloat("_Smoothness", shine);
            meshRenderer.SetPropertyBlock(paint);
        }

        private static Material baseMaterial;
        private static Mesh cube;

        /// <summary>The scale that brings the look's largest extent down to limit; 1 if it already fits.</summary>
        public static float ScaleToFit(GameObject look, float limit)
        {
            Bounds bounds = Measure(look.transform);
            float size = Mathf.Max(bounds.size.x, bounds.size.y, bounds.size.z);
            // The size > 0 test keeps an empty look from dividing by zero. A largest extent of 0.8
            // with a limit of 0.5 gives 0.625.
            return size > limit && size > 0f ? limit / size : 1f;
        }

        /// <summary>How big the look of the part comes out - measured rather than remembered.</summary>
        public static Vector3 SizeOf(string id)
        {
            GameObject measure = new GameObject("measure");
            // The part is built under a parentless object at the origin and is not rested. Resting
            // only shifts it, so the size is unchanged.
            Build(id, measure.transform);
            Vector3 size = Measure(measure.transform).size;
            Object.DestroyImmediate(measure);
            return size;
        }

        #region Drawing the parts

        private static void Build(string id, Transform root)
        {
            // A model, if one stands in Resources, is used as it is.
            GameObject model = Resources.Load<GameObject>("PlaneParts/" + id);
            if (model != null)
            {
                Object.Instantiate(model, root, false).name = id + " (model)";
                return;
            }
            switch (id)
            {
                case "Battery":
                    // The black case, the vent strip over it, the two posts (lead, and red for positive) and the label on the front.
                    Part(root, Cube(), new Vector3(0f, 0.100f, 0f), Black, 0.25f, new Vector3(0.26f, 0.20f, 0.18f));
                    // The case top is at 0.2, so the 0.012 strip spans 0.199 to 0.211 and the
                    // posts stand on its top.
                    Part(root, Cube(), new Vector3(0f, 0.205f, 0f), Engine, 0.2f, new Vector3(0.24f, 0.012f, 0.16f));
                    Part(root, Lathe("Post lead", V(0f, 0f), V(0.016f, 0f), V(0.014f, 0.035f), V(0f, 0.035f)), new Vector3(-0.080f, 0.211f, 0f), Lead, 0.6f);
                    Part(root, Lathe("Post red", V(0f, 0f), V(0.016f, 0f), V(0.014f, 0.035f), V(0f, 0.035f)), new Vector3(0.080f, 0.211f, 0f), RedPaint, 0.4f);
                    // The case's front face is at z 0.09, and the 0.004 label spans 0.090 to
                    // 0.094.
                    Part(root, Cube(), new Vector3(0f, 0.110f, 0.092f), Label, 0.1f, new Vector3(0.18f, 0.09f, 0.004f), ThingLooks.Label("part_battery"));
                    break;
                case "FuelPump":
                    // The pump body lying on its side with its cap, and the two fittings on top.
                    Transform pump = Holder(root, new Vector3(0f, 0.065f, 0f), Quaternion.Euler(0f, 0f, 90f));
                    Part(pump, Lathe("Pump body", V(0f, 0f), V(0.055f, 0f), V(0.058f, 0.02f), V(0.058f, 0.100f), V(0.045f, 0.120f), V(0f, 0.120f)), new Vector3(0f, -0.06f, 0f), Engine, 0.35f);
                    Part(pump, Lathe("Pump cap", V(0f, 0f), V(0.040f, 0f), V(0.040f, 0.03f), V(0f, 0.03f)), new Vector3(0f, 0.06f, 0f), Steel, 0.55f);
                    Part(root, Lathe("Fitting", V(0f, 0f), V(0.014f, 0f), V(0.012f, 0.050f), V(0f, 0.050f)), new Vector3(-0.020f, 0.110f, 0f), Brass, 0.6f);
                    Part(root, Lathe("Fitting", V(0f, 0f), V(0.014f, 0f), V(0.012f, 0.050f), V(0f, 0.050f)), new Vector3(0.040f, 0.110f, 0f), Brass, 0.6f);
                    // A rod over the top, and the data plate on the front.
                    Part(root, Cube(), new Vector3(0f, 0.125f, 0.05f), Steel, 0.5f, new Vector3(0.012f, 0.012f, 0.100f));
                    Part(root, Cube(), new Vector3(0f, 0.065f, 0.0605f), Steel, 0.4f, new Vector3(0.060f, 0.027f, 0.002f), ThingLooks.Label("part_plate"));
                    break;
                case "SparkPlugs":
                    // The printed card box with six plugs standing in it, in two rows of three.
                    Part(root, Cube(), new Vector3(0f, 0.012f, 0f), Cardboard, 0.05f, new Vector3(0.24f, 0.024f, 0.14f), ThingLooks.Label("part_sparkplugs"));
                    for (int i = 0; i < 6; i++)
                    {
                        // Columns fall at x -0.085, -0.034 and 0.017, and i / 3 puts plugs 0 to 2
                        // in the back row. They stand on the box top at 0.024.
                        Vector3 at = new Vector3(-0.085f + 0.034f * (i % 3) * 1.5f, 0.024f, i / 3 == 0 ? -0.035f : 0.035f);
                        Part(root, Lathe("Plug hex", V(0f, 0f), V(0.0125f, 0f), V(0.0125f, 0.02f), V(0f, 0.02f), 6), at, Steel, 0.6f);
                        Part(root, Lathe("Plug ceramic", V(0f, 0f), V(0.009f, 0f), V(0.009f, 0.05f), V(0.005f, 0.054f), V(0f, 0.054f)), at + new Vector3(0f, 0.02f, 0f), Ceramic, 0.5f);
                        // The hex is 0.02 tall and the ceramic sits on it for 0.054 more, so the
                        // terminal starts at 0.074.
                        Part(root, Lathe("Plug terminal", V(0f, 0f), V(0.005f, 0f), V(0.005f, 0.012f), V(0f, 0.012f)), at + new Vector3(0f, 0.074f, 0f), Steel, 0.6f);
                    }
                    break;
                case "Windshield":
                    // The rubber frame lying flat, two panes of glass on it.
                    Part(root, Cube(), new Vector3(0f, 0.008f, 0f), Rubber, 0.1f, new Vector3(0.56f, 0.016f, 0.46f));
                    Part(root, Cube(), new Vector3(-0.135f, 0.024f, 0f), GlassTint, 0.9f, new Vector3(0.25f, 0.012f, 0.42f));
                    Part(root, Cube(), new Vector3(0.135f, 0.024f, 0f), GlassTint, 0.9f, new Vector3(0.25f, 0.012f, 0.42f));
                    break;
                case "Tyres":
                    // Two tyres, one lying on the floor and the other stacked on it.
                    Part(root, Lathe("Tyre", Torus(0.27f, 0.075f)), new Vector3(0f, 0.075f, 0f), Rubber, 0.15f);
                    Part(root, Lathe("Tyre", Torus(0.27f, 0.075f)), new Vector3(0.02f, 0.225f, 0.01f), Rubber, 0.15f);
                    break;
                case "Propeller":
                    // The hub and two blades, each with a brass tip.
                    Part(root, Lathe("Prop hub", V(0f, 0f), V(0.09f, 0f), V(0.09f, 0.05f), V(0f, 0.05f)), new Vector3(0f, 0f, 0f), Black, 0.4f);
                    for (int blade = -1; blade <= 1; blade += 2)
                    {
                        // The second holder is turned 180° about y, so the same blade offset lands
                        // on the opposite side, with its x offset mirrored as well.
                        Transform holder = Holder(root, new Vector3(0f, 0.026f, 0f), Quaternion.Euler(0f, blade > 0 ? 0f : 180f, 0f));
                        Part(holder, Cube(), new Vector3(0.02f, 0f, 0.40f), Black, 0.45f, new Vector3(0.10f, 0.016f, 0.70f));
                        Part(holder, Cube(), new Vector3(0.02f, 0.001f, 0.74f), Brass, 0.55f, new Vector3(0.09f, 0.018f, 0.12f));
                    }
                    break;
                case "FuelLine":
                    // A coil of hose, with a fitting at each end.
                    for (int turn = 0; turn < 4; turn++)
                    {
                        // Turns are 0.022 apart against a hose 0.023 thick, so each turn touches
                        // the one below.
                        Part(root, Lathe("Hose", Torus(0.100f, 0.0115f)), new Vector3(0f, 0.012f + 0.022f * turn, 0f), Steel, 0.7f);
                    }
                    Part(root, Lathe("Hose fitting", V(0f, 0f), V(0.018f, 0f), V(0.018f, 0.03f), V(0f, 0.03f), 6), new Vector3(0.115f, 0f, 0f), Brass, 0.6f);
                    Part(root, Lathe("Hose fitting", V(0f, 0f), V(0.018f, 0f), V(0.018f, 0.03f), V(0f, 0.03f), 6), new Vector3(0.090f, 0.075f, 0.060f), Brass, 0.6f);
                    break;
                case "ControlCables":
                    // A hank of five loops of cable, with an eye at each end.
                    for (int lie = 0; lie < 5; lie++)
                    {
                        Part(root, Lathe("Cable", Torus(0.09f, 0.006f)), new Vector3(0f, 0.006f + 0.011f * lie, 0f), Black, 0.3f);
                    }
                    Part(root, Lathe("Cable eye", Torus(0.012f, 0.004f)), new Vector3(0.09f, 0.030f, 0f), Steel, 0.7f);
                    Part(root, Lathe("Cable eye", Torus(0.012f, 0.004f)), new Vector3(-0.090f, 0.040f, 0f), Steel, 0.7f);
                    break;
                case "OilFilter":
                    // The canister on its seal, with the label wrapped round it; without a label picture a plain card stands on the front.
                    Part(root, Lathe("Filter", V(0f, 0f), V(0.05f, 0f), V(0.050f, 0.02f), V(0.052f, 0.04f), V(0.052f, 0.130f), V(0.045f, 0.150f), V(0f, 0.150f)), Vector3.zero, FilterBlue, 0.45f);
                    Part(root, Lathe("Filter seal", V(0f, 0f), V(0.04f, 0f), V(0.04f, 0.006f), V(0f, 0.006f)), new Vector3(0f, -0.004f, 0f), Rubber, 0.2f);
                    if (ThingLooks.Label("part_oilfilter") != null)
                    {
                        // A two-point profile lathes an open band at radius 0.0525, just outside
                        // the 0.052 can, from height 0.04 to 0.115.
                        Part(root, Lathe("Filter label", V(0.0525f, 0.04f), V(0.0525f, 0.115f)), Vector3.zero, Label, 0.1f, null, ThingLooks.Label("part_oilfilter"));
                    }
                    else
                    {
                        Part(root, Cube(), new Vector3(0f, 0.08f, 0.053f), Label, 0.1f, new Vector3(0.05f, 0.05f, 0.004f));
                    }
                    break;
                case "Magneto":
                    // The body and cap lying on their side, six lead nuts round the cap, a bracket beside it and the data plate on the front.
                    Transform magneto = Holder(root, new Vector3(0f, 0.055f, 0f), Quaternion.Euler(0f, 0f, 90f));
                    Part(magneto, Lathe("Magneto body", V(0f, 0f), V(0.052f, 0f), V(0.052f, 0.100f), V(0f, 0.100f)), new Vector3(0f, -0.050f, 0f), Engine, 0.4f);
                    Part(magneto, Lathe("Magneto cap", V(0f, 0f), V(0.050f, 0f), V(0.050f, 0.03f), V(0.035f, 0.05f), V(0f, 0.05f)), new Vector3(0f, 0.050f, 0f), Black, 0.3f);
                    Part(root, Cube(), new Vector3(-0.06f, 0.055f, 0f), Steel, 0.5f, new Vector3(0.05f, 0.012f, 0.100f));
                    for (int nut = 0; nut < 6; nut++)
                    {
                        float a = nut * Mathf.PI / 3f;
                        // The nuts go round the axis every 60° at radius 0.036. Starting at 0.095
                        // they stand 0.025 past the cap, whose end is at 0.10.
                        Part(magneto, Lathe("Lead nut", V(0f, 0f), V(0.007f, 0f), V(0.007f, 0.025f), V(0f, 0.025f), 6), new Vector3(0.036f * Mathf.Cos(a), 0.095f, 0.036f * Mathf.Sin(a)), Brass, 0.6f);
                    }
                    Part(root, Cube(), new Vector3(0f, 0.055f, 0.0525f), Steel, 0.4f, new Vector3(0.050f, 0.022f, 0.002f), ThingLooks.Label("part_plate"));
                    break;
                case "Carburettor":
                    // The body on its base plate, the float bowl on top, the air horn below, a lever out of the side and a brass screw on the front.
                    Part(root, Cube(), new Vector3(0f, 0.095f, 0f), Engine, 0.4f, new Vector3(0.17f, 0.060f, 0.120f));
                    Part(root, Cube(), new Vector3(0f, 0.040f, 0f), Steel, 0.45f, new Vector3(0.140f, 0.050f, 0.100f));
                    Part(root, Lathe("Float bowl", V(0f, 0f), V(0.05f, 0f), V(0.055f, 0.06f), V(0.04f, 0.085f), V(0f, 0.085f)), new Vector3(0f, 0.125f, 0f), Engine, 0.4f);
                    Part(root, Lathe("Air horn", V(0.05f, 0f), V(0.065f, 0f), V(0.055f, 0.1f), V(0.050f, 0.1f)), new Vector3(0f, 0f, 0f), Black, 0.3f);
                    Part(root, Cube(), new Vector3(0.115f, 0.095f, 0f), Steel, 0.6f, new Vector3(0.070f, 0.010f, 0.012f));
                    Part(root, Cube(), new Vector3(0f, 0.130f, 0.07f), Brass, 0.6f, new Vector3(0.025f, 0.025f, 0.030f));
                    // The data plate, on the body's front.
                    Part(root, Cube(), new Vector3(0f, 0.095f, 0.061f), Steel, 0.4f, new Vector3(0.060f, 0.027f, 0.002f), ThingLooks.Label("part_plate"));
                    break;
                case "Seat":
                    // Four legs, the cushion, the back and the headrest.
                    float[] frames = { -0.190f, 0.190f };
                    for (int i = 0; i < frames.Length; i++)
                    {
                        float side = frames[i];
                        foreach (float end in new[] { -0.180f, 0.180f })
                        {
                            Part(root, Lathe("Seat leg", V(0f, 0f), V(0.012f, 0f), V(0.012f, 0.300f), V(0f, 0.300f), 6), new Vector3(side, 0f, end), Steel, 0.6f);
                        }
                    }
                    // The cushion spans 0.295 to 0.365, so it overlaps the tops of the 0.3 legs.
                    // The back runs from 0.35 to 0.85, and the headrest from 0.85 up.
                    Part(root, Cube(), new Vector3(0f, 0.330f, 0f), Fabric, 0.1f, new Vector3(0.42f, 0.07f, 0.42f));
                    Part(root, Cube(), new Vector3(0f, 0.600f, -0.200f), Fabric, 0.1f, new Vector3(0.42f, 0.50f, 0.07f));
                    Part(root, Cube(), new Vector3(0f, 0.920f, -0.220f), Fabric, 0.1f, new Vector3(0.24f, 0.14f, 0.07f));
                    break;
                default:
                    // Any id not listed gets a plain 0.2 card cube.
                    Part(root, Cube(), new Vector3(0, 0.10f, 0), Cardboard, 0.05f, new Vector3(0.20f, 0.20f, 0.20f));
                    break;
            }
        }

        #endregion

        /// <summary>The extent of every mesh under root, in root's own space.</summary>
        private static Bounds Measure(Transform root)
        {
            // A fresh Bounds sits at the origin. It is replaced by the first corner found, so the
            // origin is not pulled in. With no meshes the result is a zero box at the origin.
            Bounds bounds = new Bounds();
            bool any = false;
            foreach (MeshFilter filter in root.GetComponentsInChildren<MeshFilter>())
            {
                if (filter.sharedMesh == null)
                {
                    continue;
                }
                Bounds mesh = filter.sharedMesh.bounds;
                // A corner of the mesh's box at a time, carried into root's space, so a rotated or scaled piece is measured as it is.
                for (int corner = 0; corner < 8; corner++)
                {
                    // Bit 0 of corner picks the x sign, bit 1 the y sign and bit 2 the z sign.
                    // Corner 0 is (-,-,-) and corner 7 is (+,+,+).
                    Vector3 local = mesh.center + Vector3.Scale(mesh.extents,
                        new Vector3((corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1, (corner & 4) == 0 ? -1 : 1));
                    // Points end in root's own space, so root's own scale, rotation and position
                    // never count. ScaleToFit therefore gives a factor on top of whatever scale
                    // the look already has.
                    Vector3 point = root.InverseTransformPoint(filter.transform.TransformPoint(local));
                    if (!any)
                    {
                        bounds = new Bounds(point, Vector3.zero);
                        any = true;
                    }
                    else
                    {
                        bounds.Encapsulate(point);
                    }
                }
            }
            return bounds;
        }

        /// <summary>Lifted so the bottom meshes rest on the floor.</summary>
        private static void Rest(Transform root)
        {
            // Only the direct children move, so root stays where its parent put it. With the oil
            // filter's seal at -0.004 every child goes up 0.004; a part already starting at 0 does
            // not move.
            Bounds bounds = Measure(root);
            foreach (Transform child in root)
            {
                child.localPosition += new Vector3(0f, -bounds.min.y, 0f);
            }
        }

        /// <summary>The whole-part box the pickup collides with, centred over the meshes, with a small margin past them and never smaller than a set minimum so that small parts can still be aimed at.</summary>
        private static void AddBox(GameObject go)
        {
            Bounds bounds = Measure(go.transform);
            BoxCollider box = go.AddComponent<BoxCollider>();
            box.center = bounds.center;
            // Vector3.Max works per axis. A 0.26 wide battery gets a 0.29 wide box, while a piece
            // 0.04 across is held at the 0.08 minimum.
            box.size = Vector3.Max(bounds.size + new Vector3(0.03f, 0.020f, 0.03f), new Vector3(0.08f, 0.05f, 0.08f));
        }
    }
}
