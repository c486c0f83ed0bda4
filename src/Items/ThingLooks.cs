/*
 * Builds the visible model of a carried thing, either borrowed from elsewhere (a stock house
 * prefab, a plane part, a comfort pickup) or assembled here from lathed profiles and scaled cubes.
 * Make picks the source by kind and falls back to Build when that source yields null, then names,
 * parents and zeroes the result; when no collider is wanted it strips colliders and "Glint"
 * children. MakeForBody wraps such a model in a holder that cancels the grip's world scale and
 * turns the model so its lip end points up. It then uses TopOf to shift the meshes so their
 * highest point lands at the height LipsTip gives. Lathed meshes, the cube mesh, the one material
 * and the label textures are cached in static fields, and per-part colour and shine go through
 * property blocks.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Husk.Items
{
    public static class ThingLooks
    {
        /// <summary>
        /// Name of the empty child MakeForBody places at the lip end under the holder, so it can be
        /// found by name.
        /// </summary>
        public const string LipsEndName = "Lips end";
        public const float HandSize = 0.2f;

        /// <summary>
        /// Any kind whose case yields null, including a house item with no prefab, falls to Build;
        /// a house item then gets Build's default 0.08 cube because Build has no case for it.
        /// </summary>
        public static GameObject Make(BagThing thing, Transform parent, bool withCollider)
        {
            GameObject go = null;
            switch (thing.kind)
            {
                case ThingKind.HouseItem: go = HouseItem((ItemId)thing.sub); break;
                case ThingKind.PlaneSeat:
                // Seats pass the fixed id "Seat"; other plane parts turn sub into an id through
                // PlaneParts.PartId.
                case ThingKind.PlanePart: go = PlanePartLooks.Make(thing.kind == ThingKind.PlaneSeat ? "Seat" : Husk.World.PlaneParts.PartId(thing.sub), null, withCollider); break;
                // Comfort goods carry the stock's dress straight from the thing.
                case ThingKind.Cigarettes: go = ComfortPickup.MakeLook(false, Mathf.RoundToInt(thing.amount), BottleKind.Whisky, 1f); break;
                // Bottles take their bottle kind from sub and pass the raw amount; cigarettes pass
                // the amount rounded to an int with a fixed whisky kind and 1f.
                case ThingKind.Bottle: go = ComfortPickup.MakeLook(true, 0, (BottleKind)thing.sub, thing.amount); break;
            }
            // Only the procedural path adds its own box collider and BodyLighting here; borrowed
            // models arrive with whatever they already carry.
            if (go == null)
            {
                go = new GameObject(ThingNames.ShortEnglish(thing.kind));
                Build(thing.kind, go.transform, thing.sub);
                if (withCollider) Box(go);
                go.AddComponent<Husk.World.BodyLighting>();
            }
            // The name is reset for every source, replacing for example the "(Clone)" name
            // Instantiate gives a house prefab.
            go.name = ThingNames.ShortEnglish(thing.kind);
            // Parenting with worldPositionStays false and then zeroing position and rotation puts
            // the model exactly on the parent's origin; a null parent leaves it at the scene root.
            go.transform.SetParent(parent, false);
            go.transform.localPosition = Vector3.zero;
            go.transform.localRotation = Quaternion.identity;
            if (!withCollider)
            {
                // Destroy is deferred to the end of the frame, so these colliders still exist
                // until then.
                foreach (Collider col in go.GetComponentsInChildren<Collider>(true)) Object.Destroy(col);
                // Glints go with DestroyImmediate so they no longer count in a mesh walk later in
                // the same frame, such as TopOf; the null check skips entries already destroyed
                // along with a Glint parent earlier in the array.
                foreach (Transform t in go.GetComponentsInChildren<Transform>(true))
                    if (t != null && t != go.transform && t.name == "Glint") Object.DestroyImmediate(t.gameObject);
            }
            return go;
        }

        /// <summary>
        /// The cigarette when it is being smoked: filter, paper and glowing ember as three lathes
        /// on one pivot, parented at the end.
        /// </summary>
        public static GameObject Cigarette(Transform parent)
        {
            GameObject go = new GameObject("Cigarette");
            // The pivot turns lathe +y onto +z, and the -0.042 offset roughly centres the
            // 0.085-long stick on the origin, filter towards -z and ember towards +z.
            Transform top = Holder(go.transform, new Vector3(0f, 0f, -0.042f), Quaternion.Euler(90f, 0f, 0f));
            Part(top, Lathe("Cigarette filter", new Vector2[] { V(0f, 0f), V(0.0039f, 0f), V(0.0039f, 0.022f) }),
                Vector3.zero, new Color(0.72f, 0.52f, 0.30f), 0.2f);
            Part(top, Lathe("Cigarette paper", new Vector2[] { V(0.0039f, 0.022f), V(0.0039f, 0.080f) }),
                Vector3.zero, new Color(0.86f, 0.84f, 0.78f), 0.15f);
            // The ember's profile closes to radius 0, capping the end.
            Part(top, Lathe("Cigarette ember", new Vector2[] { V(0.0039f, 0.080f), V(0.0036f, 0.084f), V(0f, 0.085f) }),
                Vector3.zero, new Color(1f, 0.38f, 0.10f), 0.6f);
            // Find works by this name because Part names each child after its mesh.
            Renderer ember = top.Find("Cigarette ember")?.GetComponent<Renderer>();
            if (ember != null)
            {
                // The block is read first so the colour and smoothness Part set stay, and the glow
                // is added on top with channel values above 1.
                MaterialPropertyBlock mpb = new MaterialPropertyBlock();
                ember.GetPropertyBlock(mpb);
                mpb.SetColor("_GlowColor", new Color(2.2f, 2.2f, 2.2f));
                mpb.SetFloat("_Glow", 1f);
                ember.SetPropertyBlock(mpb);
            }
            go.AddComponent<Husk.World.BodyLighting>();
            go.transform.SetParent(parent, false);
            return go;
        }

        // How far along its own +y the lip end sits.
        public static float LipsTip(ThingKind kind, bool smoking)
        {
            switch (kind)
            {
                // An unlit cigarette reports 0, so MakeForBody centres it on the grip instead of
                // lifting it to the lips.
                case ThingKind.Cigarettes: return smoking ? 0.07f : 0f;
                case ThingKind.Bottle: return 0.16f;
                case ThingKind.Food: return 0.07f;
                case ThingKind.Water: return 0.11f;
                case ThingKind.Inhaler: return 0.05f;
                case ThingKind.Carbide: return 0.12f;
                default: return 0f;
            }
        }

        // A copy of the thing held to the lips, turned so its lip end is up; a named point marks that end.
        public static GameObject MakeForBody(BagThing thing, bool smoking, Transform grip)
        {
            // The holder gets the grip's transform and sits between the grip and the model.
            GameObject holder = new GameObject("Held on body: " + (smoking && thing.kind == ThingKind.Cigarettes ? "a cigarette" : ThingNames.ShortEnglish(thing.kind)));
            holder.transform.SetParent(grip, false);
            holder.transform.localPosition = Vector3.zero;
            holder.transform.localRotation = Quaternion.identity;
            Vector3 gs = grip.lossyScale;
            // Dividing by the grip's lossy scale lets the model keep its own world size however
            // the body is scaled; a grip scaled (2, 2, 2) gives the holder (0.5, 0.5, 0.5).
            holder.transform.localScale = new Vector3(1f / NotZero(gs.x), 1f / NotZero(gs.y), 1f / NotZero(gs.z));

            bool cigarette = smoking && thing.kind == ThingKind.Cigarettes;
            // Make is called without a collider, so its colliders and glints are stripped.
            GameObject look = cigarette ? Cigarette(holder.transform) : Make(thing, holder.transform, false);
            look.transform.localPosition = Vector3.zero;
            look.transform.localRotation = UpForLips(thing.kind, cigarette);
            // Resetting the scale overrides any scale the model came with, such as an instantiated
            // prefab's root scale.
            look.transform.localScale = Vector3.one;
            // Colliders are gone already; the shadow is dropped too.
            foreach (Renderer r in look.GetComponentsInChildren<Renderer>(true)) r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

            // Only cigarettes read the smoking flag; every other kind returns the same tip either
            // way.
            float tip = LipsTip(thing.kind, smoking);
            Transform sp = holder.transform;
            // Build puts the torch axis 0.028 above its root; with the identity turn UpForLips
            // gives a flashlight, the position becomes (0, -0.028, 0), bringing that axis through
            // the grip.
            if (thing.kind == ThingKind.Flashlight)
            {
                // Let the head stand out of the mouth, the torch end at the grip.
                look.transform.localPosition = -(look.transform.localRotation * new Vector3(0f, 0.028f, 0f));
                return holder;
            }
            // When TopOf finds no mesh at all, the model stays at the holder origin with no named
            // point.
            if (!TopOf(look.transform, sp, out Vector3 top, out Vector3 middle)) return holder;
            // Example: a top found at (0.01, 0.20, 0) with a tip of 0.11 moves the model by
            // (-0.01, -0.09, 0), putting the top right on the axis at height 0.11.
            if (tip > 0f)
            {
                // The top of the look is moved onto the lip end, and the named point set there.
                look.transform.localPosition += new Vector3(-top.x, tip - top.y, -top.z);
                // The named point exists only when the tip is above zero, so callers find it only
                // for kinds that reach the lips.
                Transform lips = new GameObject(LipsEndName).transform;
                lips.SetParent(holder.transform, false);
                lips.localPosition = new Vector3(0f, tip, 0f);
            }
            else
            {
                // Nothing reaches the lips: the middle of the mass sits at the grip.
                look.transform.localPosition -= middle;
            }
            return holder;
        }

        /// <summary>
        /// Keeps the sign but raises any magnitude under 0.0001 to 0.0001; exactly 0 becomes
        /// +0.0001, so 1/v at most gives 10000.
        /// </summary>
        private static float NotZero(float v) { return Mathf.Abs(v) < 0.0001f ? (v < 0 ? -0.0001f : 0.0001f) : v; }

        private static Quaternion UpForLips(ThingKind kind, bool cigarette)
        {
            // The cigarette's own pivot sent the stick along +z, and this turn sends +z to -y, so
            // the ember hangs down and the filter end is on top.
            if (cigarette) return Quaternion.Euler(90f, 0f, 0f);
            // Turning -90 about x sends +z to +y, so the mouthpiece Build puts towards +z ends up
            // on top.
            if (kind == ThingKind.Inhaler) return Quaternion.Euler(-90f, 0f, 0f);
            return Quaternion.identity;
        }

        // The highest point of the look in the given space (the lip end), the middle of its mass too.
        // Taken from the meshes themselves, per vertex; when no mesh is readable, the corners of their bounds
        // are the fallback.
        private static bool TopOf(Transform look, Transform space, out Vector3 top, out Vector3 middle)
        {
            // All points are gathered in the holder's space, so top and middle come back in that
            // space and can be subtracted straight from the model's local position.
            top = middle = Vector3.zero;
            List<Vector3> pts = new List<Vector3>();
            foreach (MeshFilter f in look.GetComponentsInChildren<MeshFilter>(true))
            {
                if (f.sharedMesh == null || !f.sharedMesh.isReadable) continue;
                foreach (Vector3 v in f.sharedMesh.vertices) pts.Add(space.InverseTransformPoint(f.transform.TransformPoint(v)));
            }
            // Unreadable meshes only give their bounds; a rotated box's corners can stand higher
            // than the real surface, so the top found this way may be slightly high.
            if (pts.Count == 0)
            {
                foreach (MeshFilter f in look.GetComponentsInChildren<MeshFilter>(true))
                {
                    if (f.sharedMesh == null) continue;
                    foreach (Vector3 corner in Corners(f.sharedMesh.bounds)) pts.Add(space.InverseTransformPoint(f.transform.TransformPoint(corner)));
                }
                // False only when the model has no mesh at all, not even unreadable ones.
                if (pts.Count == 0) return false;
            }
            float yMax = float.MinValue;
            Bounds all = new Bounds(pts[0], Vector3.zero);
            foreach (Vector3 p in pts) { yMax = Mathf.Max(yMax, p.y); all.Encapsulate(p); }
            Vector3 ring = Vector3.zero;
            int ringAt = 0;
            // Every point within 0.015 of the highest is averaged, so a round rim gives a point
            // near its axis rather than one rim vertex; the seam's duplicated vertex tips the
            // average very slightly towards the seam.
            foreach (Vector3 p in pts)
                if (p.y >= yMax - 0.015f) { ring += p; ringAt++; }
            top = ring / Mathf.Max(1, ringAt);
            // The height is then set to the exact maximum, not the lower average of the band.
            top.y = yMax;
            // The middle is the centre of the points' bounding box, not an average weighted by
            // vertex count.
            middle = all.center;
            return true;
        }

        // A stock item brought out of the house: its dressed copy minus its pick-up
        // trigger, so what the body carries behaves like every other held thing.
        private static GameObject HouseItem(ItemId id)
        {
            GameObject src = ItemSpawner.PrefabFor(id);
            if (src == null) return null;
            GameObject go = Object.Instantiate(src);
            // DestroyImmediate removes the pickup scripts at once, before anything else touches
            // the copy in this frame.
            foreach (ItemPickup pick in go.GetComponentsInChildren<ItemPickup>(true)) Object.DestroyImmediate(pick);
            return go;
        }

        private static void Box(GameObject go)
        {
            // One box round the whole piece (every mesh's corners in the piece's space), padded a little and given a least size.
            Bounds b = default(Bounds);
            // The first corner seeds the bounds; with no meshes b stays default and the collider
            // gets the least size centred on the origin.
            bool first = false;
            foreach (MeshFilter mf in go.GetComponentsInChildren<MeshFilter>())
            {
                foreach (Vector3 corner in Corners(mf.sharedMesh.bounds))
                {
                    Vector3 p = go.transform.InverseTransformPoint(mf.transform.TransformPoint(corner));
                    if (!first) { b = new Bounds(p, Vector3.zero); first = true; }
                    else b.Encapsulate(p);
                }
            }
            BoxCollider c = go.AddComponent<BoxCollider>();
            c.center = b.center;
            // The padding is added first and then each axis is raised to its least size: a key
            // ring about 0.005 tall pads to about 0.025 and is raised to 0.05, while a medkit at
            // about 0.225 by 0.075 by 0.157 only gains the padding.
            c.size = Vector3.Max(b.size + new Vector3(0.03f, 0.02f, 0.03f), new Vector3(0.08f, 0.05f, 0.08f));
        }

        private static IEnumerable<Vector3> Corners(Bounds b)
        {
            // Bits 0, 1 and 2 of i pick the sign on x, y and z, so i = 0 gives the min corner and
            // i = 7 the max.
            for (int i = 0; i < 8; i++)
                yield return b.center + Vector3.Scale(b.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
        }

        /// <summary>
        /// Models are built to stand on y = 0 around the root; sub matters only for food, and
        /// unknown kinds get an 0.08 tin-coloured cube resting on the ground.
        /// </summary>
        private static void Build(ThingKind kind, Transform root, int sub = 0)
        {
            switch (kind)
            {
                case ThingKind.Flashlight:
                {
                    // The torch: a ringed body, the head widening towards the lens, a chrome tail and a rubber switch on top.
                    Transform body = Holder(root, new Vector3(0f, 0.028f, -0.095f), Quaternion.Euler(90f, 0f, 0f));
                    Part(body, Lathe("Flashlight body", new Vector2[]
                    {
                        V(0f, 0f), V(0.015f, 0f), V(0.017f, 0.004f), V(0.017f, 0.012f), V(0.0155f, 0.014f),
                        V(0.0155f, 0.15f), V(0.0155f, 0.15f), V(0.017f, 0.154f), V(0.027f, 0.180f), V(0.028f, 0.192f), V(0.0265f, 0.196f), V(0.0265f, 0.196f), V(0f, 0.196f)
                    }), Vector3.zero, RedEnamel, 0.55f);
                    // The chrome head is a slightly wider shell laid over the body's own flare, so
                    // it hides that part of the red body.
                    Part(body, Lathe("Flashlight head", new Vector2[]
                    {
                        V(0.0157f, 0.148f), V(0.0175f, 0.154f), V(0.0275f, 0.180f), V(0.0285f, 0.192f), V(0.0285f, 0.196f)
                    }), Vector3.zero, Chrome, 0.8f);
                    // A two-point profile ending at radius 0 makes a flat disc, placed 0.0005
                    // beyond the body's end so the two surfaces do not coincide.
                    Part(body, Lathe("Flashlight lens", new Vector2[]
                    {
                        V(0.024f, 0.1965f), V(0f, 0.1965f)
                    }), Vector3.zero, Lens, 0.9f);
                    Part(body, Lathe("Flashlight tail", new Vector2[]
                    {
                        V(0f, -0.001f), V(0.0165f, -0.001f), V(0.0172f, 0.012f)
                    }), Vector3.zero, Chrome, 0.8f);
                    Part(root, Cube(), new Vector3(0, 0.0445f, -0.030f), Rubber, 0.2f, new Vector3(0.008f, 0.005f, 0.018f));
                    break;
                }
                case ThingKind.Battery:
                {
                    // Two cells side by side, each with a printed wrap (or a plain band) and a copper button at one end.
                    for (int i = 0; i < 2; i++)
                    {
                        // Cells of radius 0.017 at x = ±0.018 leave a 0.002 gap between them, and
                        // the 0.017 height rests them on the ground.
                        Transform tube = Holder(root, new Vector3(i == 0 ? -0.018f : 0.018f, 0.017f, -0.030f), Quaternion.Euler(90f, 0f, 0f));
                        Part(tube, Lathe("Cell", new Vector2[]
                        {
                            V(0f, 0f), V(0.016f, 0f), V(0.017f, 0.002f), V(0.017f, 0.058f), V(0.016f, 0.060f), V(0f, 0.060f)
                        }), Vector3.zero, CellBlack, 0.45f);
                        // Label caches its result, including null, so the second cell reuses the
                        // first cell's lookup.
                        Texture2D cellLabel = Label("battery_cell");
                        if (cellLabel != null)
                            Part(tube, Lathe("Cell wrap", new Vector2[] { V(0.0172f, 0.002f), V(0.0172f, 0.058f) }), Vector3.zero, CellGold, 0.45f, null, cellLabel);
                        else
                            Part(tube, Lathe("Cell band", new Vector2[] { V(0.0172f, 0.036f), V(0.0172f, 0.052f) }), Vector3.zero, CellGold, 0.6f);
                        Part(tube, Lathe("Cell button", new Vector2[]
                        {
                            V(0.006f, 0.060f), V(0.005f, 0.0635f), V(0f, 0.0635f)
                        }), Vector3.zero, Copper, 0.7f);
                    }
                    break;
                }
                case ThingKind.MedKit:
                {
                    // The first-aid box: a box with a printed lid, a red cross on top and a gold catch at the front.
                    Part(root, Cube(), new Vector3(0, 0.032f, 0), FirstAidWhite, 0.45f, new Vector3(0.22f, 0.064f, 0.15f));
                    // Label may return null, in which case Part falls back to the plain colour.
                    Part(root, Cube(), new Vector3(0, 0.068f, 0), FirstAidWhite, 0.5f, new Vector3(0.225f, 0.010f, 0.155f), Label("medkit_lid"));
                    // Two crossed flat bars at the same height make the cross.
                    Part(root, Cube(), new Vector3(0, 0.0735f, 0), CrossRed, 0.3f, new Vector3(0.09f, 0.002f, 0.028f));
                    Part(root, Cube(), new Vector3(0, 0.0735f, 0), CrossRed, 0.3f, new Vector3(0.028f, 0.002f, 0.09f));
                    Part(root, Cube(), new Vector3(0, 0.058f, 0.0775f), CellGold, 0.6f, new Vector3(0.024f, 0.016f, 0.004f));
                    break;
                }
                case ThingKind.Food:
                {
                    // One tin, its printed label per kind of food, or a coloured label with a band when none is found.
                    Part(root, Lathe("Can", new Vector2[] { V(0f, 0f), V(0.036f, 0f), V(0.038f, 0.003f), V(0.0375f, 0.006f), V(0.0375f, 0.104f), V(0.038f, 0.107f), V(0.036f, 0.110f), V(0f, 0.110f) }),
                        Vector3.zero, Tin, 0.6f);
                    string[] names = { "food_beans", "food_peaches", "food_cornedbeef", "food_soup" };
                    // Any sub outside 0 to 3 falls back to the first label name; the plain colours
                    // below use the same clamp.
                    Texture2D canLabel = Label(names[sub >= 0 && sub < names.Length ? sub : 0]);
                    if (canLabel != null)
                        Part(root, Lathe("Can label", new Vector2[] { V(0.0383f, 0.012f), V(0.0383f, 0.098f) }), Vector3.zero, Color.white, 0.15f, null, canLabel);
                    else
                    {
                        Part(root, Lathe("Can label", new Vector2[] { V(0.0383f, 0.012f), V(0.0383f, 0.098f) }),
                            Vector3.zero, FoodLabels[sub >= 0 && sub < FoodLabels.Length ? sub : 0], 0.15f);
                        Part(root, Lathe("Can label band", new Vector2[] { V(0.0386f, 0.045f), V(0.0386f, 0.066f) }),
                            Vector3.zero, sub == 3 ? LabelWhite : LabelCream, 0.15f);
                    }
                    break;
                }
                case ThingKind.Water:
                {
                    // The canteen: a flat round flask on its side, a screw cap on top.
                    Part(Holder(root, new Vector3(0f, 0.095f, -0.030f), Quaternion.Euler(90f, 0f, 0f)), Lathe("Canteen", new Vector2[]
                    {
                        V(0f, 0f), V(0.070f, 0f), V(0.085f, 0.012f), V(0.090f, 0.030f), V(0.085f, 0.048f), V(0.070f, 0.060f), V(0f, 0.060f)
                    }), Vector3.zero, OliveDrab, 0.1f);
                    // The cap is built straight on the root from 0.180 to 0.200, sinking a little
                    // into the flask's upper rim.
                    Part(root, Lathe("Canteen cap", new Vector2[]
                    {
                        V(0.012f, 0.180f), V(0.016f, 0.182f), V(0.016f, 0.200f), V(0f, 0.200f)
                    }), new Vector3(0, 0.000f, 0.000f), CapBlack, 0.35f);
                    break;
                }
                case ThingKind.Inhaler:
                {
                    // The inhaler: a grey body with its mouthpiece, the round silver canister standing up out of it.
                    Part(root, Cube(), new Vector3(0, 0.035f, 0), InhalerGrey, 0.5f, new Vector3(0.028f, 0.070f, 0.034f));
                    Part(root, Cube(), new Vector3(0, 0.010f, 0.030f), InhalerGrey, 0.5f, new Vector3(0.024f, 0.018f, 0.030f));
                    // The canister runs from 0.060 to 0.098, standing 0.010 inside the 0.070-tall
                    // body.
                    Part(root, Lathe("Canister", new Vector2[]
                    {
                        V(0f, 0.060f), V(0.011f, 0.060f), V(0.011f, 0.094f), V(0.009f, 0.098f), V(0f, 0.098f)
                    }), Vector3.zero, CanisterSilver, 0.75f);
                    break;
                }
                case ThingKind.Carbide:
                {
                    // The carbide tin: a grey tin tapering to a spout, with a printed label or a plain red one with a band.
                    Part(root, Lathe("Carbide tin", new Vector2[]
                    {
                        V(0f, 0f), V(0.034f, 0f), V(0.036f, 0.003f), V(0.0355f, 0.006f), V(0.0355f, 0.094f), V(0.036f, 0.097f), V(0.033f, 0.100f), V(0.012f, 0.104f), V(0.012f, 0.104f), V(0f, 0.104f)
                    }), Vector3.zero, new Color(0.46f, 0.47f, 0.46f), 0.55f);
                    // The second call to Label reads the cache rather than loading again.
                    if (Label("carbide") != null)
                        Part(root, Lathe("Carbide label", new Vector2[] { V(0.0359f, 0.030f), V(0.0359f, 0.070f) }), Vector3.zero, Color.white, 0.2f, null, Label("carbide"));
                    else
                    {
                        Part(root, Lathe("Carbide label", new Vector2[] { V(0.0359f, 0.030f), V(0.0359f, 0.070f) }), Vector3.zero, new Color(0.55f, 0.12f, 0.08f), 0.2f);
                        Part(root, Lathe("Carbide label band", new Vector2[] { V(0.0362f, 0.045f), V(0.0362f, 0.055f) }), Vector3.zero, new Color(0.84f, 0.78f, 0.60f), 0.2f);
                    }
                    Part(root, Lathe("Carbide spout", new Vector2[]
                    {
                        V(0.012f, 0.104f), V(0.0075f, 0.106f), V(0.0075f, 0.124f), V(0.0065f, 0.126f), V(0f, 0.126f)
                    }), Vector3.zero, new Color(0.30f, 0.28f, 0.24f), 0.5f);
                    break;
                }
                case ThingKind.PlaneKeys:
                {
                    // A key ring with two keys fanned out on it and a flat red fob alongside.
                    Part(root, Lathe("Key ring", new Vector2[] { V(0.0140f, 0f), V(0.0170f, 0f), V(0.0170f, 0.003f), V(0.0140f, 0.003f), V(0.0140f, 0f) }),
                        new Vector3(0, 0.001f, 0), Chrome, 0.8f);
                    for (int i = 0; i < 2; i++)
                    {
                        float spin = i == 0 ? -18f : 22f;
                        // Each key sits 0.0025 higher than the one before and is spun about y, so
                        // the two fan out without overlapping.
                        Transform key = Holder(root, new Vector3(0, 0.002f + i * 0.0025f, 0), Quaternion.Euler(0f, spin, 0f));
                        Part(key, Lathe("Key bow", new Vector2[] { V(0f, 0f), V(0.011f, 0f), V(0.011f, 0.002f), V(0f, 0.002f) }),
                            new Vector3(0, 0f, 0.026f), CellGold, 0.6f);
                        Part(key, Cube(), new Vector3(0, 0.001f, 0.055f), CellGold, 0.6f, new Vector3(0.007f, 0.002f, 0.042f));
                        Part(key, Cube(), new Vector3(0.004f, 0.001f, 0.062f), CellGold, 0.6f, new Vector3(0.003f, 0.002f, 0.022f));
                    }
                    Transform remote = Holder(root, new Vector3(0, 0.002f, 0), Quaternion.Euler(0f, 160f, 0f));
                    Part(remote, Cube(), new Vector3(0, 0f, 0.045f), RedEnamel, 0.1f, new Vector3(0.030f, 0.0015f, 0.050f));
                    break;
                }
                case ThingKind.WalkieTalkie:
                {
                    // The walkie-talkie: a dark case in a chrome rim, a speaker grille, a label, a red light, a side
                    // button, two knobs and the aerial on top.
                    Color caseGrey = new Color(0.10f, 0.10f, 0.09f);
                    Color grille = new Color(0.30f, 0.30f, 0.28f);
                    // Case, chrome rim and front panel are layered at slightly rising z so their
                    // faces never coincide.
                    Part(root, Cube(), new Vector3(0, 0.085f, 0), caseGrey, 0.35f, new Vector3(0.068f, 0.170f, 0.038f));
                    Part(root, Cube(), new Vector3(0, 0.085f, 0.0192f), Chrome, 0.8f, new Vector3(0.071f, 0.172f, 0.002f));
                    Part(root, Cube(), new Vector3(0, 0.085f, 0.0204f), caseGrey, 0.4f, new Vector3(0.062f, 0.162f, 0.002f));
                    // Nine grille slats, 0.0055 apart, from 0.105 to 0.149 in height.
                    for (int i = 0; i < 9; i++)
                        Part(root, Cube(), new Vector3(0, 0.105f + i * 0.0055f, 0.0218f), grille, 0.5f, new Vector3(0.046f, 0.0022f, 0.0012f));
                    Part(root, Cube(), new Vector3(0, 0.045f, 0.0218f), LabelCream, 0.2f, new Vector3(0.040f, 0.012f, 0.001f));
                    Part(root, Cube(), new Vector3(0.022f, 0.072f, 0.0222f), new Color(0.8f, 0.12f, 0.08f), 0.7f, new Vector3(0.006f, 0.006f, 0.002f));
                    Part(root, Cube(), new Vector3(-0.0355f, 0.11f, 0), Rubber, 0.2f, new Vector3(0.005f, 0.06f, 0.022f));
                    // Twelve sides are enough for these small parts, but because Lathe caches by
                    // name, the side count only counts the first time a name is built.
                    Part(root, Lathe("Walkie knob", new Vector2[] { V(0, 0), V(0.007f, 0), V(0.007f, 0.009f), V(0.006f, 0.011f), V(0f, 0.011f) }, 12),
                        new Vector3(0.018f, 0.170f, 0.004f), Chrome, 0.7f);
                    Part(root, Lathe("Walkie channel knob", new Vector2[] { V(0, 0), V(0.0055f, 0), V(0.0055f, 0.007f), V(0f, 0.007f) }, 12),
                        new Vector3(0.002f, 0.170f, 0.004f), caseGrey, 0.4f);
                    Part(root, Lathe("Walkie aerial", new Vector2[]
                    {
                        V(0,     0.000f), V(0.0045f, 0.000f), V(0.0045f, 0.060f), V(0.0035f, 0.062f),
                        V(0.0035f, 0.115f), V(0.0026f, 0.117f), V(0.0026f, 0.160f), V(0.0055f, 0.163f),
                        V(0.0055f, 0.168f), V(0,      0.171f)
                    }, 12), new Vector3(-0.022f, 0.170f, -0.006f), Chrome, 0.85f);
                    break;
                }
                default: Part(root, Cube(), new Vector3(0, 0.04f, 0), Tin, 0.3f, new Vector3(0.08f, 0.08f, 0.08f)); break;
            }
        }

        private static Vector2 V(float radius, float height) { return new Vector2(radius, height); }

        /// <summary>
        /// An empty pivot named "Part" that lets a piece be offset and turned as one before its
        /// meshes are added.
        /// </summary>
        private static Transform Holder(Transform parent, Vector3 at, Quaternion turn)
        {
            Transform t = new GameObject("Part").transform;
            t.SetParent(parent, false);
            t.localPosition = at;
            t.localRotation = turn;
            return t;
        }

        // A printed label from Resources/ItemLabels; a missing one is cached as null so callers fall back to a plain colour.
        internal static Texture2D Label(string name)
        {
            // A cached null counts as found, so a missing label is looked up only once per name.
            if (labels.TryGetValue(name, out Texture2D cached)) return cached;
            Texture2D tex = Resources.Load<Texture2D>("ItemLabels/" + name);
            labels[name] = tex;
            return tex;
        }

        /// <summary>
        /// Cubes come as a unit mesh scaled by size; lathes keep their built-in dimensions since
        /// size is left null for them.
        /// </summary>
        private static void Part(Transform parent, Mesh mesh, Vector3 at, Color colour, float shine, Vector3? size = null, Texture2D picture = null)
        {
            GameObject go = new GameObject(mesh.name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = at;
            if (size.HasValue) go.transform.localScale = size.Value;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer mr = go.AddComponent<MeshRenderer>();
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            // One shared material is made on first use; if the shader is not found nothing is
            // assigned, and the next call tries again.
            if (baseMaterial == null)
            {
                Shader sh = Shader.Find("HUSK/Body");
                baseMaterial = sh != null ? new Material(sh) { name = "Thing (HUSK/Body)" } : null;
            }
            if (baseMaterial != null) mr.sharedMaterial = baseMaterial;
            MaterialPropertyBlock mpb = new MaterialPropertyBlock();
            if (picture != null) mpb.SetTexture("_BaseMap", picture);
            // With a picture the base colour is white, so the texture shows unchanged.
            mpb.SetColor("_BaseColor", picture != null ? Color.white : colour);
            mpb.SetFloat("_Smoothness", shine);
            mr.SetPropertyBlock(mpb);
        }

        private static Material baseMaterial;
        private static Mesh cube;

        private static Mesh Cube()
        {
            if (cube != null) return cube;
            // The primitive is created only to borrow its mesh; the mesh is copied first, so
            // destroying the primitive does not affect the cached mesh.
            GameObject p = GameObject.CreatePrimitive(PrimitiveType.Cube);
            cube = Object.Instantiate(p.GetComponent<MeshFilter>().sharedMesh);
            cube.name = "Box";
            // Destroy is not allowed outside play mode, hence DestroyImmediate there.
            if (Application.isPlaying) Object.Destroy(p); else Object.DestroyImmediate(p);
            return cube;
        }

        /// <summary>
        /// Keyed by name alone: a second call with the same name but a different profile gets the
        /// first mesh.
        /// </summary>
        private static readonly Dictionary<string, Mesh> made = new Dictionary<string, Mesh>();
        private static readonly Dictionary<string, Texture2D> labels = new Dictionary<string, Texture2D>();

        // A solid of revolution about local +y: the profile's (radius, height) pairs swept round the given number of sides.
        public static Mesh Lathe(string name, Vector2[] profile, int sides = 24)
        {
            // The null check rebuilds a mesh whose cached entry was destroyed.
            if (made.TryGetValue(name, out Mesh cached) && cached != null) return cached;
            List<Vector3> verts = new List<Vector3>();
            List<Vector2> uvs = new List<Vector2>();
            List<int> tris = new List<int>();
            // The ring count sets the v step of the UVs and still includes skipped stretches; the
            // Max keeps a one-point profile from dividing by zero, and such a profile yields an
            // empty mesh.
            int rings = Mathf.Max(1, profile.Length - 1);
            for (int ring = 0; ring < profile.Length - 1; ring++)
            {
                Vector2 a = profile[ring], b = profile[ring + 1];
                if ((a - b).sqrMagnitude < 1e-10f) continue; // a zero-length stretch would duplicate its rim
                // Each stretch gets its own vertices, so RecalculateNormals shades a hard crease
                // between stretches rather than smoothing across them.
                int baseAt = verts.Count;
                // Running s up to and including sides repeats the seam vertex, so u can go from 0
                // to 1 without wrapping; a 24-sided stretch adds 50 vertices.
                for (int s = 0; s <= sides; s++)
                {
                    float th = s * Mathf.PI * 2f / sides;
                    float cx = Mathf.Cos(th), sz = Mathf.Sin(th);
                    verts.Add(new Vector3(a.x * cx, a.y, a.x * sz));
                    verts.Add(new Vector3(b.x * cx, b.y, b.x * sz));
                    uvs.Add(new Vector2((float)s / sides, (float)ring / rings));
                    uvs.Add(new Vector2((float)s / sides, (float)(ring + 1) / rings));
                }
                for (int s = 0; s < sides; s++)
                {
                    // Vertices come in pairs (lower, upper) per step, so each side is the quad at,
                    // at+1, at+2, at+3 split into two triangles.
                    int at = baseAt + s * 2;
                    tris.Add(at); tris.Add(at + 1); tris.Add(at + 2);
                    tris.Add(at + 1); tris.Add(at + 3); tris.Add(at + 2);
                }
            }
            Mesh mesh = new Mesh { name = name };
            mesh.SetVertices(verts);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            made[name] = mesh;
            return mesh;
        }

        private static readonly Color Chrome = new Color(0.72f, 0.70f, 0.66f);
        private static readonly Color RedEnamel = new Color(0.42f, 0.07f, 0.06f);
        private static readonly Color Rubber = new Color(0.07f, 0.065f, 0.06f);
        private static readonly Color Lens = new Color(0.86f, 0.84f, 0.70f);
        private static readonly Color Copper = new Color(0.62f, 0.38f, 0.2f);
        private static readonly Color Tin = new Color(0.58f, 0.57f, 0.53f);
        private static readonly Color CellBlack = new Color(0.09f, 0.085f, 0.08f);
        private static readonly Color CellGold = new Color(0.66f, 0.50f, 0.18f);
        private static readonly Color FirstAidWhite = new Color(0.8f, 0.78f, 0.72f);
        private static readonly Color CrossRed = new Color(0.55f, 0.08f, 0.07f);
        private static readonly Color LabelOrange = new Color(0.6f, 0.30f, 0.12f);
        private static readonly Color LabelCream = new Color(0.82f, 0.76f, 0.58f);
        private static readonly Color LabelWhite = new Color(0.86f, 0.84f, 0.78f);
        // Plain label colours per kind of food, for when no printed label is found.
        private static readonly Color[] FoodLabels = { LabelOrange, new Color(0.78f, 0.58f, 0.16f), new Color(0.12f, 0.18f, 0.36f), new Color(0.58f, 0.10f, 0.08f) };
        private static readonly Color OliveDrab = new Color(0.25f, 0.26f, 0.15f);
        private static readonly Color CapBlack = new Color(0.12f, 0.12f, 0.10f);
        private static readonly Color InhalerGrey = new Color(0.62f, 0.64f, 0.66f);
        private static readonly Color CanisterSilver = new Color(0.70f, 0.70f, 0.70f);
    }
}
