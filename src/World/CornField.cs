using System.Collections.Generic;
using Husk.Core;
using Husk.Growth;
using UnityEngine;
using UnityEngine.Rendering;

namespace Husk.World
{
    /// <summary>
    /// The corn, in the playing world (0.13.15).
    ///
    /// Close to the house the plants are whole stalks (the richest shape nearest
    /// the windows), further out flat crossed cards. The same settings give back
    /// the same stalks.
    ///
    /// The TOP of a plant is moved by the wind. Sway amount and phase reach the
    /// shader per vertex through the mesh's second UV channel.
    /// </summary>
    [ExecuteAlways]
    public class CornField : MonoBehaviour
    {
        [Tooltip("Height of the ground the corn stands on.")]
        public float groundHeight = -0.3f;

        [Tooltip("The middle of the farmhouse. Distances below are measured from here.")]
        public Vector2 centre = new Vector2(8f, 7f);
        [Tooltip("The material for the corn (HUSK/Night Outside with Sway ticked).")]
        public Material material;
        // --- QUALITY: how many plants grow and how far each ring reaches can be traded for frames on a
        // device that needs it. The values are static, set through SetQuality, and every live field is
        // rebuilt when one of them changes. ---

        /// <summary>How MANY plants grow, as a multiplier dividing the spacing along a row (1 = as built; 0.75 = noticeably fewer).
        /// Changing it rebuilds every field at once.</summary>
        public static float Density { get; private set; } = 1f;

        /// <summary>How much of the richest (hero) ring grows as the richest stalk shape (1 = all of it). Changing it rebuilds every field at once.</summary>
        public static float RichShare { get; private set; } = 1f;

        /// <summary>How much of the NEAR ring grows as whole stalks rather than cards (1 = all of it; 0.5 = the outer half is cards too).
        /// Changing it rebuilds every field at once.</summary>
        public static float PlainShare { get; private set; } = 1f;

        /// <summary>How much of the FAR ring fills with cards (1 = out to farDistance; never less than the near ring).
        /// Changing it rebuilds every field at once.</summary>
        public static float CardShare { get; private set; } = 1f;

        private float HeroReach => heroDistance * RichShare;
        private float NearReach => nearDistance * PlainShare;
        /// <summary>
        /// The far ring never ends inside the near ring. For example, farDistance 95 with CardShare
        /// 0.3 gives 28.5, raised to NearReach if that is larger.
        /// </summary>
        private float FarReach => Mathf.Max(farDistance * CardShare, NearReach);

        [Tooltip("(0.32.0) Beyond farDistance, cards go on out to here, thinner (outerPlantSpacing), so a field does not stop in a circle round the house. 0: none.")]
        public float outerDistance;
        /// <summary>
        /// An outerDistance of 0, or one inside FarReach, collapses to FarReach, so there is no
        /// outer ring.
        /// </summary>
        private float OuterReach => Mathf.Max(outerDistance, FarReach);

        /// <summary>
        /// Density divides the gap: 0.75 turns 0.32 m into about 0.43 m, so fewer plants.
        /// </summary>
        private float OuterPlantGap => outerPlantSpacing / Density;
        private float PlantGap => plantSpacing / Density;
        private float FarPlantGap => farPlantSpacing / Density;

        [Tooltip("No corn is planted further away than this.")]
        public float farDistance = 95f;
        [Tooltip("No outer-ring corn outside this rectangle (x, z of one corner, then width and depth): the farm's own ground, so the ring grows into no zone. Zero size: no limit.")]
        public Rect bounds;
        [Tooltip("Metres between plants along a row in the outer ring.")]
        public float outerPlantSpacing = 0.7f;

        // --- The path (0.32.0): plants along a paved way stay whole stalks even
        // out where the rest are cards. ---
        [Tooltip("(0.32.0) Tracks a player walks through the corn (the gates' ways out): plants within pathMargin of one get a whole stalk even out where the rest are cards, so you never brush past a flat card.")]
        public Rect[] paths = System.Array.Empty<Rect>();
        [Tooltip("How far from a path the whole stalks reach, in metres.")]
        public float pathMargin = 2.5f;

        [Tooltip("Within this many metres of the middle of the house a plant gets the richest stalk shape (the corn seen through the windows).")]
        public float heroDistance = 30f;
        [Tooltip("Within this many metres plants get a full stalk shape (plainer than the richest); beyond it, flat cards.")]
        public float nearDistance = 40f;

        [Tooltip("Metres between rows (real Iowa corn: 0.76 m, 30 inches).")]
        public float rowSpacing = 0.76f;
        [Tooltip("Metres between plants along a row, close by.")]
        public float plantSpacing = 0.32f;
        [Tooltip("Metres between plants along a row, far away (fewer plants where you cannot count them).")]
        public float farPlantSpacing = 0.5f;

        [Tooltip("Shortest and tallest plant, in metres. Late-season corn stands 2 to 3 m.")]
        public Vector2 heightRange = new Vector2(2.0f, 2.9f);

        [Tooltip("Change this for a different but similar field.")]
        public int seed = 1977;
        [Tooltip("Size of one chunk, in metres.")]
        public float chunkSize = 16f;

        [Tooltip("Where the corn grows.")]
        public Patch[] patches = System.Array.Empty<Patch>();
        [Tooltip("Rectangles kept clear of corn (the yard, the road, the drive).")]
        public Rect[] keepClear = System.Array.Empty<Rect>();

        private const string ChunkName = "Corn chunk";

        // All live fields, and the mesh sets already built, keyed by everything that changes them
        // (density); see Plant() and FreeFieldsNotInUse().
        private static readonly Dictionary<int, (List<Mesh> meshes, int near, int far, int hero)> planted = new Dictionary<int, (List<Mesh>, int, int, int)>();
        private static readonly List<CornField> live = new List<CornField>();
        // Which settings this field's CURRENT chunks are for, so swapping quality back and forth neither rebuilds
        // a set that is already there NOR strands the ones it left behind.
        private int plantedKey;

        /// <summary>How many whole stalks there are right now (read-out for tests).</summary>
        public int NearPlants { get; private set; }
        /// <summary>How many flat far cards there are right now (read-out for tests).</summary>
        public int FarPlants { get; private set; }
        /// <summary>How many stalk shapes were given the richest kind, the windows' corn.</summary>
        public int HeroPlants { get; private set; }

        /// <summary>
        /// SubsystemRegistration runs before the first scene loads, so the statics are reset before
        /// any field's OnEnable.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetQuality()
        {
            // Corn-field quality is static, so it is put back to its defaults on every load; otherwise
            // one playmode test's quality would leak into the next.
            Density = 1f;
            RichShare = 1f;
            PlainShare = 1f;
            CardShare = 1f;
            // A field left in the list from before the reload would otherwise be walked by the next SetQuality.
            live.Clear();
        }

        /// <summary>All quality reads at once: density 1 = the built spacing, 0.75 = noticeably fewer plants; richShare scales the
        /// hero ring, plainShare the near ring of whole stalks, cardShare the far ring of cards. A call that changes nothing
        /// rebuilds nothing.</summary>
        public static void SetQuality(float density, float richShare, float plainShare, float cardShare)
        {
            // Density is held to 0.1 to 2. The shares below are only kept from going negative.
            density = Mathf.Clamp(density, 0.1f, 2f);
            // No change, no rebuild.
            if (Mathf.Approximately(density, Density) && Mathf.Approximately(richShare, RichShare) && Mathf.Approximately(plainShare, PlainShare) && Mathf.Approximately(cardShare, CardShare)) return;
            Density = density;
            RichShare = Mathf.Max(0f, richShare);
            PlainShare = Mathf.Max(0f, plainShare);
            CardShare = Mathf.Max(0f, cardShare);
            // A switched-off field is rebuilt when it is switched on again (OnEnable): rebuilding it now would
            // repeat exactly the work it exists to skip.
            for (int i = live.Count - 1; i >= 0; i--)
            {
                if (live[i] == null) { live.RemoveAt(i); continue; }  // a destroyed field is dropped instead of walked
                if (live[i].isActiveAndEnabled) live[i].Plant();
            }
        }

        private void OnEnable()
        {
            // The Contains check stops a field re-enabled without OnDisable from being listed
            // twice, which would plant it twice per SetQuality.
            if (!live.Contains(this)) live.Add(this);
            Plant();
        }

        private void OnDisable()
        {
            live.Remove(this);
            RemoveChunks();
        }

        /// <summary>Removes the old stalks and plants the new ones. Called when anything
        /// that changes the look does; safe to call in the Editor.</summary>
        // The whole plant is timed as one entry, so a long frame can name it.
        public void Plant()
        {
            using var _ = FrameSpikeLog.Timed("corn planted");
            PlantInner();
        }
        private void PlantInner()
        {
            // Old chunks go first, so every early return below leaves the field empty rather than
            // showing stale corn.
            RemoveChunks();
            if (material == null || patches.Length == 0) return;
            // A headless device cannot draw the corn, so it just does not plant.
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return;
            // A changed setting can leave a mesh set nothing uses any more: free it
            // before building rather than letting it last as long as the app.
            int key = SettingsKey();
            // plantedKey 0 means nothing has been planted yet.
            if (plantedKey != 0 && plantedKey != key && planted.TryGetValue(plantedKey, out var stale))
            {
                foreach (var m in stale.meshes) if (m != null) { if (Application.isPlaying) Destroy(m); else DestroyImmediate(m); }
                planted.Remove(plantedKey);
            }
            plantedKey = key;
            FreeFieldsNotInUse(key);
            // A cached set is rebuilt if any of its meshes has been destroyed, which Unity reports
            // as null.
            if (!planted.TryGetValue(key, out var built) || built.meshes.Exists(m => m == null))
            {
                built = Generate();
                planted[key] = built;
            }
            NearPlants = built.near;
            FarPlants = built.far;
            HeroPlants = built.hero;
            // Chunks are created here, not only on first build: a set restored from the cache needs its own container again.
            foreach (Mesh mesh in built.meshes)
            {
                // DontSave keeps the chunks out of the saved scene; they are regenerated on every
                // enable.
                var go = new GameObject(ChunkName) { hideFlags = HideFlags.DontSave };
                go.transform.SetParent(transform, false);
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                var r = go.AddComponent<MeshRenderer>();
                r.sharedMaterial = material;
                // Shadows, light probes and reflection probes are turned off for every chunk, for
                // the cost of thousands of plants.
                r.shadowCastingMode = ShadowCastingMode.Off;
                r.receiveShadows = false;
                r.lightProbeUsage = LightProbeUsage.Off;
                r.reflectionProbeUsage = ReflectionProbeUsage.Off;
            }
        }

        private void RemoveChunks()
        {
            // The loop runs backwards because DestroyImmediate removes the child at once and
            // shifts later indices.
            for (int i = transform.childCount - 1; i >= 0; i--)
            {
                var child = transform.GetChild(i).gameObject;
                // Removal is by the stamped name and nothing else: a child without it is never touched.
                if (child.name != ChunkName) continue;
                if (Application.isPlaying) Destroy(child);
                else DestroyImmediate(child);
            }
        }

        /// <summary>The position, height and turn of every plant, without building any meshes.</summary>
        public List<(Vector2 position, float height, float turnDeg, bool stalk)> PlantPositions()
            => PlantPositions(NearReach, FarReach, PlantGap, FarPlantGap, OuterReach, OuterPlantGap);

        /// <summary>The plant positions with the reads passed in: inside nearReach plants grow as whole stalks,
        /// inside farReach as flat cards, and out to outerReach as thinner cards.</summary>
        public List<(Vector2 position, float height, float turnDeg, bool stalk)> PlantPositions(
            float nearReach, float farReach, float plantGap, float farPlantGap,
            float outerReach = 0f, float outerPlantGap = 1f)
        {
            outerReach = Mathf.Max(outerReach, farReach);
            // (0.32.0) Plants by a path stay whole stalks beyond the near reach, but only when the near reach is large.
            bool pathEnabled = nearReach >= 50f && paths.Length > 0;
            bool confined = bounds.width > 0.01f && bounds.height > 0.01f;
            var result = new List<(Vector2, float, float, bool)>();
            // A fixed seed gives the same positions every build, so a field looks the same after
            // each rebuild.
            var random = new System.Random(seed);

            foreach (Patch patch in patches)
            {
                // In plan, the rows run along one axis and stand out along the other.
                bool ns = patch.rowsRunNorthSouth;
                float along0 = ns ? patch.min.x : patch.min.y;
                float along1 = ns ? patch.max.x : patch.max.y;
                float across0 = ns ? patch.min.y : patch.min.x;
                float across1 = ns ? patch.max.y : patch.max.x;

                for (float row = along0 + rowSpacing * 0.5f; row < along1; row += rowSpacing)
                {
                    // The first plant starts at a random point within one gap, so rows do not line
                    // up across the field.
                    for (float p = across0 + (float)random.NextDouble() * plantGap; p < across1; )
                    {
                        float jitter = ((float)random.NextDouble() - 0.5f) * 0.08f;
                        Vector2 pos = ns ? new Vector2(row + jitter, p) : new Vector2(p, row + jitter);
                        float dist = Vector2.Distance(pos, centre);
                        bool nearPath = pathEnabled && dist >= nearReach && BesideAPath(pos);
                        bool stalk = (dist < nearReach) || nearPath;
                        // (0.32.0) A plant by a path is a whole stalk, spaced a little thinner.
                        float step = nearPath ? farPlantGap * 1.2f : stalk ? plantGap : dist < farReach ? farPlantGap : outerPlantGap;
                        // p moves on before any skip below; otherwise a skipped plant would leave
                        // p unchanged and the loop would never end. The gap varies from 0.75 to
                        // 1.25 times the step.
                        p += step * (0.75f + (float)random.NextDouble() * 0.5f); // identical consumption across quality reads (only the spacing read differs)
                        if (dist > outerReach) continue;
                        if (IsKeptClear(pos)) continue;
                        // The bounds limit only applies beyond farReach, so near and far corn
                        // ignore it.
                        if (confined && dist > farReach && !bounds.Contains(pos)) continue; // the outer ring grows inside the farm's own ground
                        // Roughly one plant in 25 is dropped.
                        if (random.NextDouble() < 0.04) continue; // a gap now and then, so it is not a wall

                        float height = Mathf.Lerp(heightRange.x, heightRange.y, (float)random.NextDouble());
                        float turn = (float)random.NextDouble() * 360f;
                        result.Add((pos, height, turn, stalk));
                    }
                }
            }
            return result;
        }

        /// <summary>True if a plant here is within pathMargin of a path.</summary>
        public bool BesideAPath(Vector2 position)
        {
            foreach (var path in paths)
            {
                // This is the distance to the rectangle along each axis, 0 when inside. For
                // example, a path with xMax 10 and a point at x 12 within its y range gives dx 2;
                // 4 < 6.25 at margin 2.5 m, so the point is beside the path.
                float dx = Mathf.Max(path.xMin - position.x, 0f, position.x - path.xMax);
                float dz = Mathf.Max(path.yMin - position.y, 0f, position.y - path.yMax);
                if (dx * dx + dz * dz < pathMargin * pathMargin) return true;
            }
            return false;
        }

        /// <summary>True if no corn may grow here.</summary>
        public bool IsKeptClear(Vector2 position)
        {
            foreach (Rect r in keepClear)
                if (r.Contains(position)) return true;
            return false;
        }

        private (List<Mesh> meshes, int near, int far, int hero) Generate()
        {
            // One generated stalk shape per detail level, scaled per plant.
            Mesh rich = StalkMesh.Build(StalkDetail.Rich);   // the dense silhouette: the hero ring, at the kitchen window
            Mesh plain = StalkMesh.Build(StalkDetail.Plain); // cheaper, for the rest of the near ring.
            // Shape.Of copies the arrays and destroys the built mesh, so rich and plain must not
            // be used after this.
            var hero = Shape.Of(rich);
            var near = Shape.Of(plain);

            var chunks = new Dictionary<(int x, int z), ChunkBuilder>();
            // Colours use their own Random (seed + 1), so they never change which positions
            // PlantPositions draws.
            var colorRandom = new System.Random(seed + 1);
            int nearCount = 0, farCount = 0, heroCount = 0;

            foreach (var plant in PlantPositions())
            {
                // FloorToInt keeps negative coordinates in their own cell: x = -1 with 16 m chunks
                // is cell -1, not 0.
                Vector2Int cell = new Vector2Int(
                    Mathf.FloorToInt(plant.position.x / chunkSize),
                    Mathf.FloorToInt(plant.position.y / chunkSize));
                if (!chunks.TryGetValue((cell.x, cell.y), out ChunkBuilder chunk))
                    chunks[(cell.x, cell.y)] = chunk = new ChunkBuilder();

                // Mostly pale yellow, shading towards a duller straw.
                float t = (float)colorRandom.NextDouble();
                // Squaring t weights the field towards the first, paler colour.
                Color colour = Color.Lerp(new Color(1f, 0.95f, 0.82f), new Color(0.90f, 0.87f, 0.68f), t * t);
                // Brightness runs 0.85 to 1.15. Channels above 1 are clamped when stored as
                // Color32.
                colour *= 0.85f + (float)colorRandom.NextDouble() * 0.30f; // one brightness per plant, not per vertex
                float phase = (float)colorRandom.NextDouble();

                Vector3 root = new Vector3(plant.position.x, groundHeight, plant.position.y);
                Quaternion turn = Quaternion.Euler(0f, plant.turnDeg, 0f);

                if (plant.stalk)
                {
                    nearCount++;
                    // Distance is measured from the middle of the HOUSE, against the reach as it is NOW,
                    // so a quality slider moves it like the spacing.
                    bool isHero = Vector2.Distance(plant.position, centre) < HeroReach;
                    if (isHero) { heroCount++; }
                    var s = isHero ? hero : near;
                    // Width is 0.8 of height on both horizontal axes, so taller plants are also
                    // wider.
                    Vector3 scale = new Vector3(plant.height * 0.8f, plant.height, plant.height * 0.8f);
                    chunk.Add(s, root, turn, scale, colour, phase);
                }
                else
                {
                    farCount++;
                    chunk.AddCard(root, turn, plant.height, colour, phase);
                }
            }

            var meshes = new List<Mesh>();
            foreach (var kv in chunks)
                meshes.Add(kv.Value.ToMesh("Corn " + kv.Key));
            return (meshes, nearCount, farCount, heroCount);
        }

        /// <summary>Frees every cached corn set no live field is using NOW.</summary>
        private static void FreeFieldsNotInUse(int keep)
        {
            // keep is listed even before this field's plantedKey is set, so the set about to be
            // used is never freed.
            var used = new System.Collections.Generic.HashSet<int> { keep };
            foreach (var field in live) if (field != null && field.plantedKey != 0) used.Add(field.plantedKey);
            // Keys are collected first because the dictionary cannot be changed while it is
            // enumerated.
            var stale = new System.Collections.Generic.List<int>();
            foreach (var kv in planted) if (!used.Contains(kv.Key)) stale.Add(kv.Key);
            foreach (var key in stale)
            {
                foreach (var m in planted[key].meshes)
                    if (m != null) { if (Application.isPlaying) Destroy(m); else DestroyImmediate(m); }
                planted.Remove(key);
            }
        }
        /// <summary>How many full corn sets are held in memory. Read by tests.</summary>
        public static int KeptFields => planted.Count;
        private int SettingsKey()
        {
            // System.HashCode is seeded per process, so keys only mean anything within one run,
            // which is all this in-memory cache needs.
            var h = new System.HashCode();
            h.Add(groundHeight); h.Add(centre); h.Add(HeroReach); h.Add(NearReach); h.Add(FarReach);
            h.Add(OuterReach); h.Add(OuterPlantGap); h.Add(bounds);
            h.Add(rowSpacing); h.Add(PlantGap); h.Add(FarPlantGap);
            h.Add(heightRange); h.Add(seed); h.Add(chunkSize);
            // A changed path is a changed build, so paths belong in the key too.
            foreach (var p in patches) { h.Add(p.min); h.Add(p.max); h.Add(p.rowsRunNorthSouth); }
            foreach (var k in keepClear) h.Add(k);
            foreach (var p in paths) h.Add(p); h.Add(pathMargin);
            return h.ToHashCode();
        }

        [System.Serializable]
        public struct Patch
        {
            public Vector2 min;
            public Vector2 max;
            [Tooltip("Rows run north-south (true) or east-west (false).")]
            public bool rowsRunNorthSouth;
        }

        // ------------------------------------------------------------------
        // Building

        private struct Shape
        {
            public Vector3[] vertices;
            public Vector3[] normals;
            public Vector2[] uvs;
            public int[] triangles;

            public static Shape Of(Mesh mesh)
            {
                var s = new Shape { vertices = mesh.vertices, normals = mesh.normals, uvs = mesh.uv, triangles = mesh.triangles };
                DestroyImmediate(mesh);
                return s;
            }
        }

        private class ChunkBuilder
        {
            private readonly List<Vector3> vertices = new List<Vector3>();
            private readonly List<Vector3> normals = new List<Vector3>();
            private readonly List<Color32> colours = new List<Color32>();
            private readonly List<Vector2> pictureUvs = new List<Vector2>();
            private readonly List<Vector2> plantInfo = new List<Vector2>();
            private readonly List<int> triangles = new List<int>();

            public void Add(Shape shape, Vector3 root, Quaternion turn, Vector3 scale, Color colour, float phase)
            {
                int first = vertices.Count;
                Color32 c = colour;
                for (int i = 0; i < shape.vertices.Length; i++)
                {
                    Vector3 local = shape.vertices[i];
                    // Each vertex is scaled, then turned, then moved to the root.
                    vertices.Add(root + turn * Vector3.Scale(local, scale));
                    normals.Add(turn * shape.normals[i]);
                    colours.Add(c);
                    pictureUvs.Add(shape.uvs[i]);
                    // UV2.x: how strongly the wind may move this vertex (height).
                    // UV2.y: this plant's own phase, so a field is not one wave.
                    plantInfo.Add(new Vector2(Mathf.Clamp01(local.y), phase));
                }
                // Shape indices are offset by the vertices already in the chunk.
                foreach (int i in shape.triangles) triangles.Add(first + i);
            }

            public void AddCard(Vector3 root, Quaternion turn, float height, Color colour, float phase)
            {
                // Two crossed quads showing the plant picture from the atlas.
                Color32 c = colour;
                for (int q = 0; q < 2; q++)
                {
                    Quaternion quad = turn * Quaternion.Euler(0f, q * 90f, 0f);
                    Vector3 across = quad * Vector3.right;
                    Vector3 normal = quad * Vector3.forward;
                    // This is half the card width: a 2.4 m plant gives a 0.9 m wide card.
                    float w = height * 0.1875f;
                    int first = vertices.Count;

                    vertices.Add(root - across * w);
                    vertices.Add(root + across * w);
                    vertices.Add(root + Vector3.up * height - across * w);
                    vertices.Add(root + Vector3.up * height + across * w);
                    for (int i = 0; i < 4; i++)
                    {
                        normals.Add(normal);
                        colours.Add(c);
                        // Corner i maps i % 2 to left/right and i / 2 to bottom/top, matching the
                        // vertex order above.
                        pictureUvs.Add(CornAtlas.Point(CornAtlas.Part.Plant, i % 2, i / 2));
                        plantInfo.Add(new Vector2(i / 2, phase)); // the top two corners sway, the bottom two stay on the ground
                    }
                    triangles.AddRange(new[] { first, first + 2, first + 1, first + 1, first + 2, first + 3 });
                }
            }

            public Mesh ToMesh(string name)
            {
                var mesh = new Mesh { name = name, hideFlags = HideFlags.DontSave };
                // Above 65000 vertices, 32-bit indices are used, since 16-bit indices stop at
                // 65535.
                if (vertices.Count > 65000) mesh.indexFormat = IndexFormat.UInt32;
                mesh.SetVertices(vertices);
                mesh.SetNormals(normals);
                mesh.SetColors(colours);                        // COLOR
                mesh.SetUVs(0, pictureUvs);                     // TEXCOORD0: the atlas
                mesh.SetUVs(1, plantInfo);                      // TEXCOORD1: sway and phase
                mesh.SetTriangles(triangles, 0);
                mesh.RecalculateBounds();
                var b = mesh.bounds;
                // Bounds.Expand adds to the size, so each side grows by 0.75 m.
                b.Expand(1.5f); // the sway moves vertices past the bind pose
                mesh.bounds = b;
                // After this call the mesh data is no longer readable from script, so Shape.Of
                // cannot be used on a chunk mesh.
                mesh.UploadMeshData(true); // unreadable: nothing reads a corn mesh back
                return mesh;
            }
        }
    }
}
