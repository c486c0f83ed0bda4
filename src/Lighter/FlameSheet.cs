using UnityEngine;

namespace Husk.Lighter
{
    /// <summary>
    /// Stands a quad drawn with the lighter-flame shader over every old sprite flame in a scene,
    /// and switches the old sprite off.
    /// </summary>
    public class FlameSheet : MonoBehaviour
    {
        /// <summary>
        /// With the card's 0..1 height, the sheet spans 0.42 below to 1.03 above the old flame's
        /// centre, 0.85 to each side.
        /// </summary>
        const float Wide = 1.7f;   // metres across the sheet
        const float Tall = 1.45f;  // metres up
        const float RootBelowCentre = 0.42f; // metres the sheet's root hangs below the old flame's centre
        static Shader shader;
        static Mesh card;
        static Material material; // one asset for every flame in the scene

        /// <summary>Forget the cached assets when play mode starts again.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            shader = null;
            card = null;
            material = null;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Hook()
        {
            // Removing first keeps a repeated hook from subscribing twice.
            UnityEngine.SceneManagement.SceneManager.sceneLoaded -= OnLoaded;
            UnityEngine.SceneManagement.SceneManager.sceneLoaded += OnLoaded;
            // The first scene is already loaded when this hook runs, so its sceneLoaded call has
            // gone by; it is handled by hand here.
            OnLoaded(UnityEngine.SceneManagement.SceneManager.GetActiveScene(),
                UnityEngine.SceneManagement.LoadSceneMode.Single);
        }

        static void OnLoaded(UnityEngine.SceneManagement.Scene scene, UnityEngine.SceneManagement.LoadSceneMode mode)
        {
            if (!scene.IsValid()) return;

            foreach (var root in scene.GetRootGameObjects())
            {
                // Includes inactive objects, so lighters that are hidden at load also get a sheet.
                foreach (var renderer in root.GetComponentsInChildren<MeshRenderer>(true))
                {
                    // Put skips flames that already have a sheet, so a scene seen twice gets no
                    // duplicates.
                    if (IsOldFlame(renderer)) Put(renderer.transform);
                }
            }
        }

        // The old lighters draw their flame on an object named "Flame" with a material whose name
        // starts with "Lighter_Flame". Other flames must be left alone.
        public static bool IsOldFlame(Renderer r)
        {
            // The object name must be exactly "Flame"; only the material name is a prefix match.
            return r != null
                && r.gameObject.name == "Flame"
                && r.sharedMaterial != null
                && r.sharedMaterial.name.StartsWith("Lighter_Flame");
        }

        /// <summary>
        /// Put the sheet up over one old flame, as a child of it so it inherits its hand's pose.
        /// The old renderer is switched off, not destroyed. A second call finds "Flame Sheet" and
        /// returns its renderer.
        /// </summary>
        public static MeshRenderer Put(Transform flame)
        {
            if (flame == null) return null;
            var existing = flame.Find("Flame Sheet");
            if (existing != null) return existing.GetComponent<MeshRenderer>();

            if (shader == null) shader = Resources.Load<Shader>("Lighter/HuskLighterFlame");
            // With no usable shader nothing is built and the old flame stays on.
            if (shader == null || !shader.isSupported) return null;

            if (material == null) material = new Material(shader) { name = "Lighter Flame (generated)" };
            if (card == null) card = MakeCard();

            var go = new GameObject("Flame Sheet");
            go.transform.SetParent(flame, false);
            go.transform.localPosition = new Vector3(0f, -RootBelowCentre, 0f);
            go.transform.localRotation = Quaternion.identity;
            go.transform.localScale = new Vector3(Wide, Tall, 1f);

            go.AddComponent<MeshFilter>().sharedMesh = card;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = material;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            mr.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            mr.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;

            // A per-renderer seed, so the flames sharing the one material don't all move in unison.
            var block = new MaterialPropertyBlock();
            // Seed in [0, 10), per renderer.
            block.SetFloat("_Seed", Random.value * 10f);
            mr.SetPropertyBlock(block);

            go.AddComponent<FlameSheet>();

            var oldRenderer = flame.GetComponent<MeshRenderer>();
            // Switched off only after the sheet exists, so a failed Put never leaves the flame
            // blank.
            if (oldRenderer != null) oldRenderer.enabled = false;

            return mr;
        }

        /// <summary>
        /// One quad, x in [-0.5,0.5] and y in [0,1], with its root at y = 0.
        /// </summary>
        static Mesh MakeCard()
        {
            var mesh = new Mesh { name = "Flame card (generated)" };
            mesh.vertices = new[]
            {
                new Vector3(-0.5f, 0f, 0f), new Vector3(0.5f, 0f, 0f),
                new Vector3(0.5f, 1f, 0f), new Vector3(-0.5f, 1f, 0f),
            };
            mesh.uv = new[]
            {
                new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(0f, 1f),
            };
            mesh.triangles = new[] { 0, 2, 1, 0, 3, 2 };
            // Room for whatever the shader's vertex stage does to the quad.
            mesh.bounds = new Bounds(new Vector3(0f, 0.5f, 0f), new Vector3(1.5f, 1.5f, 1.5f));
            // Generated at runtime, so it is kept out of saved scenes and assets.
            mesh.hideFlags = HideFlags.DontSave;
            return mesh;
        }
    }

    /// <summary>
    /// Pulls the held item in toward the eyes when a surface is in the way, so it never pokes
    /// through walls, and eases it back out once the way is clear.
    /// </summary>
    public class HandClearance : MonoBehaviour
    {
        Vector3 rest;
        Transform eyes;
        Transform me;

        /// <summary>How far out the hand is, as a fraction of its normal distance from the eyes.</summary>
        public float Reach => reach;

        /// <summary>Extra offset from the hand's rest position, in the eyes' space.</summary>
        public Vector3 Offset { get; set; }

        /// <summary>The rotation put on the hand; identity unless one is set.</summary>
        public Quaternion Tilt { get; set; } = Quaternion.identity;

        [Tooltip("How far short of a surface the hand stops, in metres. Keeps the flame above it off the wall too.")]
        [SerializeField] float gap = 0.12f;

        [Tooltip("The closest the hand comes to the eyes, as a fraction of its normal distance, so it never fills the screen.")]
        [SerializeField, Range(0.2f, 1f)] float nearest = 0.35f;

        [Tooltip("How fast the hand moves back out when the wall is gone (the pull in is immediate).")]
        [SerializeField] float easeOut = 8f;

        float reach = 1f;
        readonly RaycastHit[] hits = new RaycastHit[8];

        void Awake()
        {
            // Captured once, so the hand must already sit under its eyes object when Awake runs.
            eyes = transform.parent;
            me = transform.root;
            rest = transform.localPosition;
        }

        void LateUpdate()
        {
            if (eyes == null) return;

            var from = eyes.position;
            var target = rest + Offset;
            var toHand = eyes.TransformPoint(target) - from;
            var distance = toHand.magnitude;
            // A near-zero distance has no direction to sweep along.
            if (distance < 0.001f) return;

            // Sweep a small sphere from the eyes toward the hand, ignoring ourselves, triggers and creatures.
            var free = distance + gap;
            var count = Physics.SphereCastNonAlloc(from, 0.04f, toHand / distance, hits, free,
                ~(1 << 2), QueryTriggerInteraction.Ignore);
            for (var index = 0; index < count; index++)
            {
                var hit = hits[index];
                if (hit.transform.root == me) continue;
                // Zero-distance hits are shapes the sphere starts inside; they give no usable
                // distance.
                if (hit.distance <= 0f) continue;
                if (LighterFlame.IsACreature(hit.collider)) continue;
                free = Mathf.Min(free, hit.distance);
            }

            // With the hand 0.5 out and a wall at 0.4: (0.4 - 0.12) / 0.5 = 0.56. A wall at 0.1
            // clamps to the nearest, 0.35.
            var wanted = Mathf.Clamp((free - gap) / distance, nearest, 1f);
            // Pull-in is instant; going back out from 0.35 to 1 takes about 0.08 s at the default
            // 8 per second.
            reach = wanted < reach ? wanted : Mathf.MoveTowards(reach, wanted, easeOut * Time.deltaTime);

            transform.localPosition = target * reach;
            transform.localRotation = Tilt;
        }
    }
}
