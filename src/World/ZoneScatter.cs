/*
 * Reads each layer's grid of candidate spots, thins them by jitter bounds, Perlin clearings and
 * keep-clear rectangles, and groups the survivors by chunk cell. Each cell becomes one child
 * object holding one merged close-up mesh, an optional merged far mesh, and optional capsule
 * colliders. Every generated object and mesh is recorded in 'made' and 'meshes' so Clear can
 * destroy them, and Plant always clears first. Update then rechecks, every fifth of a second, each
 * drawn chunk's flat distance to the main camera and enables at most one of its two renderers.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Husk.World
{
    // Scatters the outdoor zones' plants and rocks from the shared ZoneKit box. The whole map is cut
    // into chunks, each with its own merged meshes, and the chunks swap between a close-up shape and a
    // far-away one by their distance to the camera.
    //
    // It runs in edit mode as well as at play. What it makes is never saved: disabling it or 'Clear'
    // removes it, and enabling it plants again.
    //
    // Solid things (trunks, stones) get capsule colliders so the player and the NavMesh go round them.
    [ExecuteAlways]
    public class ZoneScatter : MonoBehaviour
    {
        [Serializable]
        public class Layer
        {
            public string name = "Trees";
            [Tooltip("Which kit item to plant (Conifer, Broadleaf, DeadTree, Grass, RockA, RockB, RockC).")]
            public string item = "Conifer";
            [Tooltip("Where to plant, in world metres: x, z of one corner, then width and depth.")]
            public Rect[] areas = new Rect[0];
            [Tooltip("Nothing is planted in these (roads, paths, the strip, buildings).")]
            public Rect[] keepClear = new Rect[0];
            [Tooltip("Average metres between plants.")]
            public float spacing = 7f;
            [Range(0f, 1f)]
            [Tooltip("How far a plant may stray from its grid spot, as a fraction of the spacing.")]
            public float jitter = 0.45f;
            public Vector2 scale = new Vector2(0.85f, 1.25f);
            [Tooltip("Size of the clumps and clearings, in metres. 0 = even cover.")]
            public float noiseScale = 70f;
            [Range(0f, 1f)]
            [Tooltip("Spots where the noise is below this stay empty: the clearings. 0 = none.")]
            public float noiseCut;
            public int seed = 1;
            [Tooltip("Close-up shape within this many metres of the camera.")]
            public float nearDistance = 70f;
            [Tooltip("Nothing is drawn further away than this.")]
            public float farDistance = 260f;
            [Tooltip("Make the trunks solid (the player and the NavMesh go round them).")]
            public bool solid = true;
            public float groundHeight = -0.3f;
        }

        public ZoneKit kit;
        public Layer[] layers = new Layer[0];
        [Tooltip("Size of one chunk, in metres.")]
        public float chunkSize = 32f;

        private const string ChunkName = "Zone chunk (made in code, never saved)";

        /// <summary>
        /// One chunk cell of one layer; near and far stay null when nothing is drawn or the item
        /// has no far mesh, and SetDistanceState skips null renderers.
        /// </summary>
        private class Chunk
        {
            public Renderer near;
            public Renderer far;
            public Vector3 centre;
            public float radius;
            public float nearDistance;
            public float farDistance;
            // Short plants (under 2m): their distances are scaled by LowNearShare and LowFarShare.
            public bool low;
        }

        /// <summary>
        /// Holds only chunks that have renderers, so Update never visits collider-only chunks.
        /// </summary>
        private readonly List<Chunk> chunks = new List<Chunk>();
        private readonly List<GameObject> made = new List<GameObject>();
        private readonly List<Mesh> meshes = new List<Mesh>();
        private float nextUpdate;
        // Shares of the draw distances for short plants: the close-up share, and the share of the
        // band between the close-up and the far distance (reset to 1 per play session).
        public static float LowFarShare = 1f;
        public static float LowNearShare = 1f;

        /// <summary>
        /// Runs before each play session loads, so shares changed in an earlier session don't carry
        /// over when domain reload is off.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetShares()
        {
            LowFarShare = 1f;
            LowNearShare = 1f;
        }

        // How many plants were planted, and how many close-up triangles they come to.
        public int PlantCount { get; private set; }
        /// <summary>
        /// PlantCount counts every placement even with no graphics device, while NearTriangles only
        /// grows when meshes are built.
        /// </summary>
        public int NearTriangles { get; private set; }

        void OnEnable()
        {
            Plant();
        }

        void OnDisable()
        {
            Clear();
        }

        // The working part: clear, scatter, chunk, build the meshes. Run from OnEnable (edit and play).
        public void Plant()
        {
            // Clearing first keeps repeated calls from stacking a second set of chunks on the
            // first.
            Clear();
            if (kit == null || layers == null)
            {
                return;
            }
            // Without a graphics device nothing is drawn; the solid parts are still made.
            bool draw = SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null;
            // Each layer gets its own cell dictionary, so a chunk only ever holds one kit item,
            // and two layers over the same ground make two separate chunks.
            foreach (Layer layer in layers)
            {
                ZoneKit.Item item = kit.Find(layer.item);
                if (item == null || item.near == null)
                {
                    continue;
                }
                Dictionary<Vector2Int, List<Matrix4x4>> cells = new Dictionary<Vector2Int, List<Matrix4x4>>();
                Gather(layer, cells);
                foreach (KeyValuePair<Vector2Int, List<Matrix4x4>> cell in cells)
                {
                    MakeChunk(layer, item, cell.Key, cell.Value, draw);
                }
            }
        }

        /// <summary>
        /// Fills 'cells' with one transform per kept plant, keyed by the chunk cell its final
        /// position falls in.
        /// </summary>
        private void Gather(Layer layer, Dictionary<Vector2Int, List<Matrix4x4>> cells)
        {
            // Seeded per layer, so the same settings always give the same layout in edit mode and
            // at play.
            System.Random rnd = new System.Random(layer.seed * 7919 + 13);
            // The floor keeps a zero or negative spacing from making the loops below step by
            // nothing.
            float spacing = Mathf.Max(0.3f, layer.spacing);
            float noiseOffsetX = layer.seed * 31.7f;
            float noiseOffsetZ = layer.seed * 17.3f;
            foreach (Rect area in layer.areas)
            {
                // Spots start half a spacing in from the corner; for an area 20 m wide with
                // spacing 7 the columns fall at 3.5, 10.5 and 17.5.
                for (float z = area.yMin + spacing * 0.5f; z < area.yMax; z += spacing)
                {
                    for (float x = area.xMin + spacing * 0.5f; x < area.xMax; x += spacing)
                    {
                        // All four random numbers are drawn before any spot is rejected, so every
                        // grid spot uses the same count and a rejection never shifts the numbers
                        // later spots get.
                        float px = x + ((float)rnd.NextDouble() - 0.5f) * 2f * layer.jitter * spacing;
                        // Each axis strays by up to jitter times spacing either way; with jitter
                        // 0.45 and spacing 7 that is plus or minus 3.15 m.
                        float pz = z + ((float)rnd.NextDouble() - 0.5f) * 2f * layer.jitter * spacing;
                        float rot = (float)rnd.NextDouble() * 360f;
                        float size = Mathf.Lerp(layer.scale.x, layer.scale.y, (float)rnd.NextDouble());
                        // A spot pushed outside its own area by the jitter is dropped rather than
                        // clamped.
                        if (px < area.xMin || px > area.xMax || pz < area.yMin || pz > area.yMax)
                        {
                            continue;
                        }
                        // The check is skipped when noiseCut is 0 or noiseScale is at or below
                        // 0.1; the seed-based offsets give each layer its own clearing pattern.
                        if (layer.noiseCut > 0f && layer.noiseScale > 0.1f &&
                            Mathf.PerlinNoise(px / layer.noiseScale + noiseOffsetX, pz / layer.noiseScale + noiseOffsetZ) < layer.noiseCut)
                        {
                            continue;
                        }
                        bool blocked = false;
                        foreach (Rect keep in layer.keepClear)
                        {
                            if (keep.Contains(new Vector2(px, pz)))
                            {
                                blocked = true;
                                break;
                            }
                        }
                        if (blocked)
                        {
                            continue;
                        }
                        // FloorToInt keeps negative positions in their own cells: x = -5 with
                        // chunk size 32 lands in cell -1, not 0.
                        Vector2Int cell = new Vector2Int(Mathf.FloorToInt(px / chunkSize), Mathf.FloorToInt(pz / chunkSize));
                        List<Matrix4x4> list;
                        if (!cells.TryGetValue(cell, out list))
                        {
                            cells[cell] = list = new List<Matrix4x4>();
                        }
                        // The scale is uniform, which MakeChunk relies on when it reads
                        // lossyScale.x.
                        list.Add(Matrix4x4.TRS(new Vector3(px, layer.groundHeight, pz), Quaternion.Euler(0f, rot, 0f), Vector3.one * size));
                    }
                }
            }
        }

        private void MakeChunk(Layer layer, ZoneKit.Item item, Vector2Int cell, List<Matrix4x4> placements, bool draw)
        {
            PlantCount += placements.Count;
            // The centre is the middle of the cell at ground height; cell (1, -1) with size 32
            // gives (48, y, -16).
            Vector3 centre = new Vector3((cell.x + 0.5f) * chunkSize, layer.groundHeight, (cell.y + 0.5f) * chunkSize);
            // Chunk size 32 and an item 10 m tall give a radius of 34; distances are measured from
            // the chunk's centre minus this, so tall plants switch earlier.
            float radius = chunkSize * 0.75f + item.height;
            GameObject holder = new GameObject(ChunkName + ": " + layer.name);
            holder.hideFlags = HideFlags.DontSave;
            holder.transform.SetParent(transform, false);
            made.Add(holder);
            // Short means a kit height under 2 m; such chunks use the static share settings in
            // SetDistanceState.
            Chunk chunk = new Chunk { centre = centre, radius = radius, nearDistance = layer.nearDistance, farDistance = layer.farDistance, low = item.height < 2f };
            if (draw)
            {
                // Both merged meshes use the same placements and the same materials, so the far
                // shape must share the close-up shape's submesh layout.
                chunk.near = MakeRenderer(holder.transform, "Near", Combine(item.near, placements), item.materials);
                NearTriangles += CountTriangles(item.near) * placements.Count;
                // A far mesh is only built when there is a band between the two distances for it
                // to fill.
                if (item.far != null && layer.farDistance > layer.nearDistance)
                {
                    chunk.far = MakeRenderer(holder.transform, "Far", Combine(item.far, placements), item.materials);
                }
                chunks.Add(chunk);
                // A distance of 0 shows the close-up shape until the first distance check.
                SetDistanceState(chunk, 0f);
            }
            // Colliders are made even without a graphics device, so collision and NavMesh work in
            // batch runs.
            if (layer.solid && item.solidRadius > 0.01f)
            {
                GameObject solidHolder = new GameObject("Solid trunks");
                solidHolder.hideFlags = HideFlags.DontSave;
                solidHolder.transform.SetParent(holder.transform, false);
                foreach (Matrix4x4 placement in placements)
                {
                    // With solidRadius 0.4, solidHeight 0.5 and scale 1.2 the radius is 0.48 and
                    // the height rises to 0.96, twice the radius, so the capsule keeps its shape;
                    // its centre then sits 0.48 above the ground.
                    float scale = placement.lossyScale.x;
                    CapsuleCollider collider = solidHolder.AddComponent<CapsuleCollider>();
                    // Direction 1 stands the capsule along the Y axis.
                    collider.direction = 1;
                    collider.radius = item.solidRadius * scale;
                    collider.height = Mathf.Max(item.solidHeight * scale, collider.radius * 2f);
                    // All capsules sit on one object, so each is moved by its centre, taken from
                    // the placement's translation column.
                    collider.center = new Vector3(placement.m03, placement.m13 + collider.height * 0.5f, placement.m23);
                }
            }
        }

        /// <summary>
        /// Counts triangles as index count over three per submesh, so a plant's triangle cost times
        /// its placement count gives NearTriangles.
        /// </summary>
        private static int CountTriangles(Mesh mesh)
        {
            int count = 0;
            for (int i = 0; i < mesh.subMeshCount; i++)
            {
                count += (int)mesh.GetIndexCount(i) / 3;
            }
            return count;
        }

        private Renderer MakeRenderer(Transform parent, string name, Mesh mesh, Material[] materials)
        {
            // The mesh is registered here so Clear destroys it along with the objects.
            meshes.Add(mesh);
            GameObject go = new GameObject(name);
            go.hideFlags = HideFlags.DontSave;
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer renderer = go.AddComponent<MeshRenderer>();
            // When there are fewer materials than submeshes, the extra submeshes reuse the last
            // material: three submeshes with two materials give [m0, m1, m1].
            int count = Mathf.Min(mesh.subMeshCount, materials.Length);
            Material[] mats = new Material[mesh.subMeshCount];
            for (int i = 0; i < mats.Length; i++)
            {
                mats[i] = materials[Mathf.Min(i, count - 1)];
            }
            renderer.sharedMaterials = mats;
            // No shadows cast or received, no light or reflection probes.
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.lightProbeUsage = LightProbeUsage.Off;
            renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
            return renderer;
        }

        // All placements of one source mesh baked into one mesh with the source's submeshes, so a
        // chunk is one draw per material instead of one per plant.
        private static Mesh Combine(Mesh source, List<Matrix4x4> placements)
        {
            Vector3[] verts = source.vertices;
            Vector3[] normals = source.normals;
            Vector2[] uvs = source.uv;
            Vector2[] uv2s = source.uv2;
            // Normals and UV channels are only copied when they match the vertex count; otherwise
            // normals default to up and UVs to zero.
            bool hasNormals = normals != null && normals.Length == verts.Length;
            bool hasUvs = uvs != null && uvs.Length == verts.Length;
            bool hasUv2s = uv2s != null && uv2s.Length == verts.Length;
            int subCount = source.subMeshCount;
            int[][] tris = new int[subCount][];
            for (int i = 0; i < subCount; i++)
            {
                tris[i] = source.GetTriangles(i);
            }
            List<Vector3> outVerts = new List<Vector3>(verts.Length * placements.Count);
            List<Vector3> outNormals = new List<Vector3>(verts.Length * placements.Count);
            List<Vector2> outUvs = new List<Vector2>(verts.Length * placements.Count);
            List<Vector2> outUv2s = new List<Vector2>(verts.Length * placements.Count);
            List<int>[] outTris = new List<int>[subCount];
            for (int i = 0; i < subCount; i++)
            {
                outTris[i] = new List<int>(tris[i].Length * placements.Count);
            }
            foreach (Matrix4x4 placement in placements)
            {
                // The first vertex of this copy; the source's indices are shifted by this to point
                // into the copy.
                int baseIndex = outVerts.Count;
                for (int v = 0; v < verts.Length; v++)
                {
                    outVerts.Add(placement.MultiplyPoint3x4(verts[v]));
                    // MultiplyVector also applies the scale, so the result is normalised again;
                    // with uniform scale the direction is unchanged.
                    outNormals.Add(hasNormals ? placement.MultiplyVector(normals[v]).normalized : Vector3.up);
                    outUvs.Add(hasUvs ? uvs[v] : Vector2.zero);
                    outUv2s.Add(hasUv2s ? uv2s[v] : Vector2.zero);
                }
                for (int s = 0; s < subCount; s++)
                {
                    foreach (int index in tris[s])
                    {
                        outTris[s].Add(baseIndex + index);
                    }
                }
            }
            Mesh mesh = new Mesh { name = "Zone chunk", hideFlags = HideFlags.DontSave };
            // The default 16-bit index buffer holds at most 65535 vertices, so bigger merged
            // meshes switch to 32-bit indices.
            if (outVerts.Count > 65000)
            {
                mesh.indexFormat = IndexFormat.UInt32;
            }
            mesh.SetVertices(outVerts);
            mesh.SetNormals(outNormals);
            mesh.SetUVs(0, outUvs);
            mesh.SetUVs(1, outUv2s);
            // Submesh count is set after the vertices and before the triangles, so each submesh's
            // indices go to the slot matching its material.
            mesh.subMeshCount = subCount;
            for (int s = 0; s < subCount; s++)
            {
                mesh.SetTriangles(outTris[s], s);
            }
            // Recalculated bounds let the camera cull each chunk as a whole.
            mesh.RecalculateBounds();
            return mesh;
        }

        void Update()
        {
            using (Husk.Core.FrameSpikeLog.Timed("ZoneScatter.Update")) UpdateTimed();
        }

        void UpdateTimed()
        {
            // Unscaled time keeps the checks going while the game is paused with a time scale of
            // 0.
            if (chunks.Count == 0 || Time.unscaledTime < nextUpdate)
            {
                return;
            }
            nextUpdate = Time.unscaledTime + 0.2f;
            Camera cam = Camera.main;
            if (cam == null)
            {
                return;
            }
            Vector3 eye = cam.transform.position;
            foreach (Chunk chunk in chunks)
            {
                // Height is ignored, so climbing or falling doesn't change which shape is drawn.
                Vector3 diff = new Vector3(chunk.centre.x - eye.x, 0f, chunk.centre.z - eye.z);
                SetDistanceState(chunk, diff.magnitude - chunk.radius);
            }
        }

        /// <summary>
        /// Turns a distance from the chunk's edge into one of three states: close-up shape, far
        /// shape, or nothing.
        /// </summary>
        private static void SetDistanceState(Chunk chunk, float distance)
        {
            // Short plants draw their close-up shape out to a share of the near distance, and their far
            // shape over a share of the band between the near and the far distance beyond that.
            float near = chunk.low ? chunk.nearDistance * LowNearShare : chunk.nearDistance;
            // With near 70, far 260 and both shares 0.5, a short plant's close-up reaches 35 m and
            // its far shape 35 + 95 = 130 m; at 100 m the far shape shows, at 200 m nothing does.
            float far = chunk.low ? (near + ((chunk.farDistance - chunk.nearDistance) * LowFarShare)) : chunk.farDistance;
            bool wantNear = distance < near;
            bool wantFar = !wantNear && distance < far;
            // Only write the renderer state when it changes.
            if (chunk.near != null && chunk.near.enabled != wantNear)
            {
                chunk.near.enabled = wantNear;
            }
            if (chunk.far != null && chunk.far.enabled != wantFar)
            {
                chunk.far.enabled = wantFar;
            }
        }

        /// <summary>
        /// Also runs from OnDisable, so disabling the component leaves nothing generated behind.
        /// </summary>
        public void Clear()
        {
            foreach (GameObject go in made)
            {
                if (go != null)
                {
                    // Destroying a holder also removes its renderers and colliders.
                    DestroySafely(go);
                }
            }
            // Meshes are separate assets not owned by the objects, so they are destroyed on their
            // own.
            foreach (Mesh mesh in meshes)
            {
                if (mesh != null)
                {
                    DestroySafely(mesh);
                }
            }
            made.Clear();
            meshes.Clear();
            chunks.Clear();
            PlantCount = 0;
            NearTriangles = 0;
        }

        /// <summary>
        /// Destroy is deferred and only allowed at play; in edit mode the object must go at once
        /// with DestroyImmediate.
        /// </summary>
        private static void DestroySafely(UnityEngine.Object o)
        {
            if (Application.isPlaying)
            {
                Destroy(o);
            }
            else
            {
                DestroyImmediate(o);
            }
        }
    }
}
