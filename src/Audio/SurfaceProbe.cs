using System.Collections.Generic;
using Husk.World;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Husk.Audio
{
    /// <summary>Asks what is under someone's feet, and remembers what it takes to ask.</summary>
    public static class SurfaceProbe
    {
        /// <summary>How far below the feet the ground is looked for.</summary>
        public const float Reach = 1.6f;

        /// <summary>
        /// Keyed by collider instance id, and cleared on every scene load. The marker is looked for
        /// once, so one added after a collider's first footfall isn't seen until the next reset.
        /// </summary>
        private static readonly Dictionary<int, (bool known, SurfaceType surface, string reason, SurfaceMarker marker)> byCollider = new Dictionary<int, (bool, SurfaceType, string, SurfaceMarker)>();
        private static CornField[] cornFields;

        /// <summary>Forget every scene's answers: a material's name, or which field keeps clear of what where, is the scene it was read in - a title screen, then a game, is two worlds and not one.</summary>
        public static void ResetSceneCache()
        {
            byCollider.Clear();
            cornFields = null;
            painted = null;
        }

        private static bool hooked;
        private static void Hook()
        {
            if (hooked) return;
            hooked = true;
            // Subscribed once per play start; hooked is cleared at the same point ResetStatics
            // runs.
            SceneManager.sceneLoaded += (s, m) => ResetSceneCache();
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            ResetSceneCache();
            hooked = false;
        }

        //--- Answer 1: the ground below the foot ---
        public static SurfaceType Under(Vector3 feet, out SurfaceMarker marker) { return Under(feet, out marker, out _); }

        public static SurfaceType Under(Vector3 feet, out SurfaceMarker marker, out string why)
        {
            Hook();
            // Starting 0.35 above the feet and reaching 1.6 finds ground from 0.35 above to 1.25
            // below. Triggers are ignored; every layer counts.
            if (Physics.Raycast(feet + Vector3.up * 0.35f, Vector3.down, out var hit, Reach, ~0, QueryTriggerInteraction.Ignore))
                return Classify(hit, out why, out marker);
            marker = null;
            // Nothing hit: only the area at the feet decides, counted as on the floor.
            return SurfaceRules.FromArea(AreaAt(feet, 0f), out why);
        }

        /// <summary>What is under this point: a marker on the thing touched or above it, else what its names say, refined by where it is, else where it is alone. The names are read once per collider.</summary>
        public static SurfaceType Classify(RaycastHit hit, out string why) { return Classify(hit, out why, out _); }

        private static SurfaceType Classify(RaycastHit hit, out string why, out SurfaceMarker marker)
        {
            Hook();
            var collider = hit.collider;
            int id = collider.GetInstanceID();
            if (!byCollider.TryGetValue(id, out var entry))
            {
                var foundMarker = collider.GetComponentInParent<SurfaceMarker>();
                bool known = SurfaceRules.FromNames(NamesOf(collider), out var named, out string how);
                entry = (known, named, how, foundMarker);
                byCollider[id] = entry;
            }
            marker = entry.marker;
            if (marker != null) { why = "grain"; return marker.surface; }
            // A name that says anything but open ground is final; open ground can still be refined
            // by where it is.
            if (entry.known && !SurfaceRules.IsOpenGround(entry.surface)) { why = entry.reason; return entry.surface; }
            // Only reached when the name alone doesn't settle it, so the extra floor ray is spent
            // only then.
            var place = AreaAt(hit.point, HeightAboveFloorBelow(hit));
            if (entry.known)
            {
                if (SurfaceRules.PlaceRefines(place, out var refined, out string placeWhy))
                { why = placeWhy + " (over " + entry.reason + ")"; return refined; }
                why = entry.reason;
                return entry.surface;
            }
            return SurfaceRules.FromArea(place, out why);
        }

        private static SurfaceRules.Names NamesOf(Collider collider)
        {
            var t = collider.transform;
            var looks = new List<string>();
            var renderer = collider.GetComponent<Renderer>();
            if (renderer != null) AddLooks(renderer, looks);
            if (collider is MeshCollider m && m.sharedMesh != null) looks.Add(m.sharedMesh.name);
            return new SurfaceRules.Names
            {
                own = t.name,
                parent = t.parent?.name,
                grandparent = t.parent?.parent?.name,
                looks = looks.ToArray(),
            };
        }

        private static void AddLooks(Renderer renderer, List<string> looks)
        {
            foreach (var m in renderer.sharedMaterials)
            {
                if (m == null) continue;
                looks.Add(m.name);
                // _BaseMap is asked before _MainTex, and at most one texture per material is read.
                var tex = m.HasProperty("_BaseMap") ? m.GetTexture("_BaseMap") : m.HasProperty("_MainTex") ? m.GetTexture("_MainTex") : null;
                if (tex != null) looks.Add(tex.name);
            }
        }

        /// <summary>How far the point touched sits above the floor straight below it: the difference between standing on a step and standing on the ground. 0 over nothing, or when the floor below is steep.</summary>
        private static float HeightAboveFloorBelow(RaycastHit hit)
        {
            // Starts just under the hit so it doesn't strike the same surface again. The floor
            // must face up steeper than 0.5 in y. A hit at y 0.8 over a floor at 0.2 gives 0.6.
            if (Physics.Raycast(hit.point + Vector3.down * 0.05f, Vector3.down, out var floor, 30f, ~0, QueryTriggerInteraction.Ignore) && floor.normal.y > 0.5f)
                return hit.point.y - floor.point.y;
            return 0f;
        }

        /// <summary>The patch the ground at this point is: whether a field claims it, whether it is in the dense forest or the house, what painted surface covers it, and how far it lies above the floor below.</summary>
        public static SurfaceRules.Area AreaAt(Vector3 p, float aboveGround)
        {
            bool field = InCornPatch(p);
            return new SurfaceRules.Area
            {
                position = p,
                aboveGround = aboveGround,
                inCornPatch = field,
                inDenseForest = DenseForest.IsInDenseForest(p),
                inHouse = p.x > -10 && p.x < 26 && p.z > -2 && p.z < 16,
                painted = PaintedAt(p),
            };
        }

        /// <summary>Whether this point is over one of a field's patches and outside every area that field keeps clear.</summary>
        private static bool InCornPatch(Vector3 p)
        {
            // Fields are found once per scene; ones destroyed since are skipped.
            if (cornFields == null) cornFields = Object.FindObjectsByType<CornField>(FindObjectsSortMode.None);
            foreach (var f in cornFields)
            {
                if (f == null) continue;
                bool under = false;
                foreach (var r in f.patches)
                    if (p.x >= r.min.x && p.x <= r.max.x && p.z >= r.min.y && p.z <= r.max.y) { under = true; break; }
                if (!under) continue;
                foreach (var r in f.keepClear)
                    if (r.Contains(new Vector2(p.x, p.z))) { under = false; break; }
                if (under) return true;
            }
            return false;
        }

        //--- Answer 2: flat painted surfaces, gathered once per scene and indexed by cell ---

        /// <summary>Anything taller than this is not a painted surface.</summary>
        private const float PaintedMaxHeight = 0.6f;

        /// <summary>Side of a square of the index.</summary>
        private const float Cell = 8f;

        private struct Painted
        {
            public Vector2 a, b, c;
            public float y;
            public SurfaceType surface;
        }

        private static Dictionary<long, List<Painted>> painted;

        /// <summary>The surface painted under this point, or nothing when nothing painted covers it. The highest at the point, if several do.</summary>
        public static SurfaceType? PaintedAt(Vector3 p)
        {
            if (painted == null) GatherPainted();
            // Only the point's own cell is read: Add files each triangle in every cell its bounds
            // touch.
            if (!painted.TryGetValue(Key(Mathf.FloorToInt(p.x / Cell), Mathf.FloorToInt(p.z / Cell)), out var list)) return null;
            var at = new Vector2(p.x, p.z);
            float best = float.NegativeInfinity;
            SurfaceType? result = null;
            foreach (var t in list)
            {
                // Only within 0.4 up or down of the point. At equal heights the first found is
                // kept.
                if (Mathf.Abs(t.y - p.y) > 0.4f || t.y <= best || !InTriangle(at, t.a, t.b, t.c)) continue;
                best = t.y;
                result = t.surface;
            }
            return result;
        }

        private static bool InTriangle(Vector2 p, Vector2 a, Vector2 b, Vector2 c)
        {
            float d1 = Cross(p, a, b), d2 = Cross(p, b, c), d3 = Cross(p, c, a);
            // Mixed signs mean outside. A point on an edge counts as inside, and either winding
            // works.
            bool neg = d1 < 0 || d2 < 0 || d3 < 0, pos = d1 > 0 || d2 > 0 || d3 > 0;
            return !(neg && pos);
        }

        private static float Cross(Vector2 p, Vector2 a, Vector2 b) => (p.x - b.x) * (a.y - b.y) - (a.x - b.x) * (p.y - b.y);

        /// <summary>Triangles gathered this scene, kept as a measure that every painted surface was found.</summary>
        public static int PaintedTriangles { get; private set; }

        private static void GatherPainted()
        {
            painted = new Dictionary<long, List<Painted>>();
            PaintedTriangles = 0;
            foreach (var renderer in Object.FindObjectsByType<MeshRenderer>(FindObjectsSortMode.None))
            {
                var bounds = renderer.bounds;
                // Kept only if at most 0.6 tall, topping out at 1.5 or below, reaching no lower
                // than -4, and at least 0.5 across on one side.
                if (bounds.size.y > PaintedMaxHeight || bounds.max.y > 1.5f || bounds.min.y < -4) continue;
                if (bounds.size.x < 0.5f && bounds.size.z < 0.5f) continue;
                if (!PaintedSurface(renderer, out var surface)) continue;
                var mf = renderer.GetComponent<MeshFilter>();
                var mesh = mf != null ? mf.sharedMesh : null;
                // A mesh that can't be read is taken as its bounds' top face, split into two
                // triangles.
                if (mesh != null && mesh.isReadable) AddMesh(mesh, renderer.transform, surface);
                else AddBox(bounds, surface);
            }
        }

        /// <summary>The surface a painted thing says it is, read off the names of its materials and textures - the same way a named prop is.</summary>
        private static bool PaintedSurface(MeshRenderer renderer, out SurfaceType surface)
        {
            surface = SurfaceType.Dirt;
            var mat = renderer.sharedMaterial;
            if (mat == null) return false;
            // A "Grime" material counts only as Hay, and only when its name says Straw or Grain;
            // its other names are never asked.
            if (mat.name.StartsWith("Grime"))
            {
                if (mat.name.Contains("Straw") || mat.name.Contains("Grain")) { surface = SurfaceType.Hay; return true; }
                return false;
            }
            var looks = new List<string>();
            AddLooks(renderer, looks);
            return SurfaceRules.FromNames(new SurfaceRules.Names { looks = looks.ToArray() }, out surface, out _);
        }

        private static void AddMesh(Mesh mesh, Transform transform, SurfaceType surface)
        {
            var v = mesh.vertices;
            var tris = mesh.triangles;
            var m = transform.localToWorldMatrix;
            for (int i = 0; i + 2 < tris.Length; i += 3)
            {
                var a = m.MultiplyPoint3x4(v[tris[i]]); var b = m.MultiplyPoint3x4(v[tris[i + 1]]); var c = m.MultiplyPoint3x4(v[tris[i + 2]]);
                var up = Vector3.Cross(b - a, c - a);
                // Either winding is taken if it faces up steeper than 0.5 in y. The height kept is
                // the highest corner.
                if (up.normalized.y < 0.5f) { up = Vector3.Cross(c - a, b - a); if (up.normalized.y < 0.5f) continue; }
                Add(new Painted { a = new Vector2(a.x, a.z), b = new Vector2(b.x, b.z), c = new Vector2(c.x, c.z), y = Mathf.Max(a.y, Mathf.Max(b.y, c.y)), surface = surface });
            }
        }

        private static void AddBox(Bounds bounds, SurfaceType surface)
        {
            var p0 = new Vector2(bounds.min.x, bounds.min.z); var p1 = new Vector2(bounds.max.x, bounds.min.z);
            var p2 = new Vector2(bounds.max.x, bounds.max.z); var p3 = new Vector2(bounds.min.x, bounds.max.z);
            Add(new Painted { a = p0, b = p1, c = p2, y = bounds.max.y, surface = surface });
            Add(new Painted { a = p0, b = p2, c = p3, y = bounds.max.y, surface = surface });
        }

        private static void Add(Painted t)
        {
            PaintedTriangles++;
            float minX = Mathf.Min(t.a.x, Mathf.Min(t.b.x, t.c.x)), maxX = Mathf.Max(t.a.x, Mathf.Max(t.b.x, t.c.x));
            float minZ = Mathf.Min(t.a.y, Mathf.Min(t.b.y, t.c.y)), maxZ = Mathf.Max(t.a.y, Mathf.Max(t.b.y, t.c.y));
            int cx0 = Mathf.FloorToInt(minX / Cell), cx1 = Mathf.FloorToInt(maxX / Cell);
            int cz0 = Mathf.FloorToInt(minZ / Cell), cz1 = Mathf.FloorToInt(maxZ / Cell);
            // More than 400 cells (21 by 20 at 8 m, about 168 m by 160 m) and the triangle is
            // filed nowhere, though it was already counted above.
            if ((long)(cx1 - cx0 + 1) * (cz1 - cz0 + 1) > 400) return;
            for (int x = cx0; x <= cx1; x++)
                for (int z = cz0; z <= cz1; z++)
                {
                    long key = Key(x, z);
                    if (!painted.TryGetValue(key, out var list)) painted[key] = list = new List<Painted>();
                    list.Add(t);
                }
        }

        /// <summary>
        /// cx fills the high 32 bits, and cz goes through uint so a negative one can't spill into
        /// them: cx -1, cz 2 gives 0xFFFFFFFF00000002.
        /// </summary>
        private static long Key(int cx, int cz) => ((long)cx << 32) ^ (uint)cz;
    }
}
