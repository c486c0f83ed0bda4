using System;
using System.Collections.Generic;
using Husk.Core;
using UnityEngine;
using UnityEngine.Rendering;

namespace Husk.Growth
{
    /// <summary>
    /// Turns the simulation into something you can look at: on every cell that is not
    /// empty a clump of stalks that rises while the cell sprouts and grows, and sinks
    /// when it is burned. Two meshes (rich near the camera, plain further off) are drawn
    /// as instances, with shadows on or off by distance.
    /// </summary>
    [RequireComponent(typeof(GrowthDirector))]
    public class GrowthRenderer : MonoBehaviour
    {
        [Tooltip("A stalk within this many metres of the camera is drawn in the rich shape, " +
                 "the rest in the plain one. Indoors, beyond a few metres the dark and the " +
                 "fog hide the difference.")]
        [SerializeField] float richWithin = 7f;
        [Tooltip("Material for the stalks. 'Enable GPU Instancing' must be ticked on it.")]
        [SerializeField] Material stalkMaterial;

        /// <summary>
        /// Matrices go to each instanced call in chunks of at most this many, and the batch array
        /// is reused for every chunk.
        /// </summary>
        const int BatchSize = 1023;

        GrowthDirector director;
        Mesh richMesh;
        Mesh plainMesh;
        RenderParams shadowedParams;
        Stalk[][] stalksOfCell;
        float[] lastHeight;

        // Two meshes, each drawn with shadows on or off: four lists of instances.
        readonly List<Matrix4x4> richShadowed = new List<Matrix4x4>();
        readonly List<Matrix4x4> plainUnshadowed = new List<Matrix4x4>();
        readonly List<Matrix4x4> richUnshadowed = new List<Matrix4x4>();
        readonly List<Matrix4x4> plainShadowed = new List<Matrix4x4>();
        readonly Matrix4x4[] batch = new Matrix4x4[BatchSize];

        // Shares of richWithin inside which stalks are drawn rich and cast shadows:
        // 1 = the full distance, 0 = none. Static, and reset when play starts.
        public static float DetailShare = 1f;
        public static float ShadowShare = 1f;
        /// <summary>
        /// Statics keep their values between play sessions when domain reload is off. This puts
        /// both back to 1 before any scene loads.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() { DetailShare = 1f; ShadowShare = 1f; }
        Camera eyes;
        Bounds stalkBounds;
        bool anyStalk;

        /// <summary>When the camera is further than this from every stalk, nothing is
        /// drawn.</summary>
        public const float DrawWithin = 40f;
        public int StalksDrawn { get; private set; }
        /// <summary>Stalks drawn with shadows this frame (≤ those drawn).</summary>
        public int ShadowedStalksDrawn { get { return richShadowed.Count + plainShadowed.Count; } }
        /// <summary>Drawn stalks in the rich shape (the rest are plain).</summary>
        public int RichStalksDrawn { get { return richShadowed.Count + richUnshadowed.Count; } }

        /// <summary>World-space box around every stalk, with room above for their height
        /// and a margin for their lean.</summary>
        public Bounds StalkBounds { get { return stalkBounds; } }

        void Awake()
        {
            director = GetComponent<GrowthDirector>();
            richMesh = StalkMesh.Build(StalkDetail.Rich);
            plainMesh = StalkMesh.Build(StalkDetail.Plain);
        }

        void Start()
        {
            // This must run first, because RenderParams copies stalkBounds by value and would not
            // see bounds laid out later.
            LayOutStalks();
            shadowedParams = new RenderParams(stalkMaterial)
            {
                shadowCastingMode = ShadowCastingMode.On,
                receiveShadows = true,
                worldBounds = stalkBounds,
            };
            unshadowedParams = new RenderParams(stalkMaterial)
            {
                shadowCastingMode = ShadowCastingMode.Off,
                receiveShadows = true,
                worldBounds = stalkBounds,
            };
        }

        void LayOutStalks()
        {
            GrowthGrid grid = director.Grid;
            GrowthTuning tuning = director.Tuning;
            stalksOfCell = new Stalk[grid.cells.Count][];
            lastHeight = new float[grid.cells.Count];
            for (int id = 0; id < grid.cells.Count; id++)
            {
                GrowthCell cell = grid.cells[id];
                // Seeded by the cell, so each clump looks the same every time.
                var rng = new System.Random(id * 7919 + 13);
                var stalks = new Stalk[tuning.stalksPerCell];
                for (int k = 0; k < stalks.Length; k++)
                {
                    // Kept within ±(half − 0.1) of the centre, so each stalk sits at least 10 cm
                    // inside its square.
                    float x = ((float)rng.NextDouble() * 2f - 1f) * (cell.halfX - 0.1f);
                    float z = ((float)rng.NextDouble() * 2f - 1f) * (cell.halfZ - 0.1f);
                    // Pitch and roll stay within ±10°; yaw is anywhere.
                    float tilt = 10f;

                    // On stairs, seat the stalk on the step actually under it rather than
                    // at the cell's height.
                    Vector3 foot = cell.centre + new Vector3(x, 0f, z);
                    // The ray covers 1.2 m above to 1.2 m below the cell's floor, on every layer
                    // and past triggers. On a miss the stalk keeps the cell's height.
                    if (cell.onStairs && Physics.Raycast(foot + Vector3.up * 1.2f,
                            Vector3.down, out RaycastHit hit, 2.4f, ~0, QueryTriggerInteraction.Ignore))
                        foot.y = hit.point.y;
                    stalks[k] = new Stalk
                    {
                        position = foot,
                        rotation = Quaternion.Euler(((float)rng.NextDouble() - 0.5f) * 2f * tilt,
                                                    (float)rng.NextDouble() * 360f,
                                                    ((float)rng.NextDouble() - 0.5f) * 2f * tilt),
                        height = Mathf.Lerp(tuning.stalkMinHeight, tuning.stalkMaxHeight,
                                            (float)rng.NextDouble()),
                        width = Mathf.Lerp(0.9f, 1.5f, (float)rng.NextDouble()),
                    };
                }
                stalksOfCell[id] = stalks;
                foreach (Stalk s in stalks)
                {
                    // The first stalk seeds the box at zero size, so the origin is not pulled in.
                    if (!anyStalk) { stalkBounds = new Bounds(s.position, Vector3.zero); anyStalk = true; }
                    else stalkBounds.Encapsulate(s.position);
                }
            }
            // Room above for the tallest stalk.
            stalkBounds.Encapsulate(stalkBounds.max + Vector3.up * (tuning.stalkMaxHeight * 1.6f));
            // Expand grows the size, so 2 adds 1 m on each side.
            stalkBounds.Expand(2f); // margin for the lean
        }

        struct Stalk
        {
            public Vector3 position;
            public Quaternion rotation;
            public float height;
            public float width;
        }

        void LateUpdate()
        {
            using (FrameSpikeLog.Timed("GrowthRenderer.LateUpdate"))
                LateUpdateTimed();
        }
        void LateUpdateTimed()
        {
            if (!SystemInfo.supportsInstancing || SystemInfo.graphicsDeviceType ==
                UnityEngine.Rendering.GraphicsDeviceType.Null) return;
            GrowthSim sim = director.Sim;
            if (sim == null || stalksOfCell == null) return;
            GrowthTuning tuning = director.Tuning;

            // Find the camera again when it has gone or been switched off.
            if (eyes == null || !eyes.isActiveAndEnabled) eyes = Camera.main;
            // With no camera every stalk is infinitely far away. None counts as near, so all are
            // drawn plain without shadows, and the DrawWithin test below is skipped.
            Vector3 eyesAt = eyes != null ? eyes.transform.position : Vector3.positiveInfinity;

            // The quality setting can pull both distances in.
            float richRadius = richWithin * DetailShare;
            float shadowRadius = richWithin * ShadowShare;
            float near = richRadius * richRadius;
            float nearShadowed = shadowRadius * shadowRadius;
            richShadowed.Clear();
            plainUnshadowed.Clear();
            richUnshadowed.Clear();
            plainShadowed.Clear();

            // No stalk within DrawWithin of the camera: draw nothing.
            // 1600 is DrawWithin squared (40 × 40). SqrDistance is 0 inside the box, so a camera
            // standing among the stalks always draws them.
            if (!anyStalk || (eyes != null && stalkBounds.SqrDistance(eyesAt) > DrawWithin * DrawWithin))
            {
                StalksDrawn = 0;
                return;
            }

            for (int cell = 0; cell < stalksOfCell.Length; cell++)
            {
                CellState state = sim.State(cell);
                if (state == CellState.Empty) continue;

                float height;
                // Sprouts rise from 4% to 16% over the warning, and grown stalks carry on from
                // 16%, so the hand-over does not jump. Burned cells sink from their last height to
                // 6% over half a second of age.
                if (state == CellState.Sprouting)
                    height = Mathf.Lerp(0.04f, 0.16f,
                        Mathf.Clamp01(sim.Age(cell) / tuning.warningSeconds));
                else if (state == CellState.Receded)
                    height = Mathf.Lerp(lastHeight[cell], 0.06f,
                        Mathf.Clamp01(sim.Age(cell) / 0.5f));
                else
                {
                    float t = Mathf.Clamp01(sim.Age(cell) / tuning.growSeconds);
                    // Smoothstep has zero speed at both ends. At t = 0.5 the ease is 0.5, giving a
                    // height of 0.58.
                    height = Mathf.Lerp(0.16f, 1f, t * t * (3f - 2f * t)); // ease, not pop
                }
                // Frozen while receded, so the sink always starts from the height at the moment of
                // burning.
                if (state != CellState.Receded) lastHeight[cell] = height;

                foreach (Stalk s in stalksOfCell[cell])
                {
                    var scale = new Vector3(s.width, s.height * height, s.width);
                    float dsq = (s.position - eyesAt).sqrMagnitude;
                    bool rich = dsq < near;
                    // The two radii are separate, so a plain stalk may cast shadows and a rich one
                    // may not.
                    bool shadowed = dsq < nearShadowed;
                    (rich ? shadowed ? richShadowed : richUnshadowed
                        : shadowed ? plainShadowed : plainUnshadowed)
                        .Add(Matrix4x4.TRS(s.position, s.rotation, scale));
                }
            }

            StalksDrawn = richShadowed.Count + plainUnshadowed.Count
                        + richUnshadowed.Count + plainShadowed.Count;
            // shadowedParams casts shadows and unshadowedParams does not. richShadowed and plainShadowed
            // go with the first, the other two with the second.
            Draw(richMesh, richShadowed, shadowedParams);
            Draw(richMesh, richUnshadowed, unshadowedParams);
            Draw(plainMesh, plainShadowed, shadowedParams);
            Draw(plainMesh, plainUnshadowed, unshadowedParams);
        }

        // The same material with shadows off.
        RenderParams unshadowedParams;

        void Draw(Mesh mesh, List<Matrix4x4> list, RenderParams how)
        {
            for (int i = 0; i < list.Count; i += BatchSize)
            {
                // Only count matrices are drawn, so entries left in batch from a larger chunk are
                // ignored.
                int count = Mathf.Min(BatchSize, list.Count - i);
                list.CopyTo(i, batch, 0, count);
                Graphics.RenderMeshInstanced(how, mesh, 0, batch, count);
            }
        }
    }
}
