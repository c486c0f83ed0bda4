using UnityEngine;

namespace Husk.Lighter
{
    /// <summary>
    /// Attach to the lighter. It enables the held light, wobbles it while lit,
    /// and scales the tiny flame mesh.
    ///
    /// The source wobbles enough to move shadows, and the flame is dimmed
    /// when a surface is close to it.
    /// </summary>
    public class LighterFlame : MonoBehaviour
    {
        [SerializeField] private LighterTuning tuning;
        [SerializeField] private Light flameLight;

        [Tooltip("The small glowing mesh. It is scaled with the flame's strength.")]
        [SerializeField] private Transform flameVisual;

        private Vector3 lightRestPosition;
        private Vector3 visualRestScale;
        private float strength;
        private float seed;
        private bool lit;
        private bool burning;
        private float fuelFraction = 1f;

        /// <summary>
        /// Starts at 1, meaning no dimming, until the first probe.
        /// </summary>
        private float closeness = 1f;
        private Transform view;

        /// <summary>How much the flame is dimmed for a near surface, from the floor up to 1.</summary>
        public float Closeness => closeness;

        /// <summary>
        /// Holds at most 8 hits per probe; any further hits are not seen.
        /// </summary>
        private readonly RaycastHit[] hits = new RaycastHit[8];

        /// <summary>
        /// Five probes fan forward in view space, and the last one points mostly down to catch the
        /// floor.
        /// </summary>
        private static readonly Vector3[] Probes =
        {
            new Vector3(0f, 0f, 1f),
            new Vector3(0f, 0.6f, 1f), new Vector3(0f, -0.6f, 1f),
            new Vector3(0.6f, 0f, 1f), new Vector3(-0.6f, 0f, 1f),
            new Vector3(0f, -1f, 0.2f),
        };

        private void Awake()
        {
            var cam = GetComponentInParent<Camera>();
            // Without a parent camera the view is this transform, which skips the eye-to-flame
            // line check.
            view = cam != null ? cam.transform : transform;
            // Captured before any jitter, so the jitter always offsets from the rest position and
            // never drifts.
            lightRestPosition = flameLight.transform.localPosition;
            if (flameVisual != null)
            {
                visualRestScale = flameVisual.localScale;
                FlameSheet.Put(flameVisual);
            }
            seed = Random.value * 100f;
            // The light and mesh start off until strength rises.
            Apply(0f);
            World.NightLamps.Add(flameLight);
        }

        private void OnDestroy()
        {
            World.NightLamps.Remove(flameLight);
        }

        public void SetState(bool isLit, bool isBurning, float fuel)
        {
            lit = isLit;
            burning = isBurning;
            fuelFraction = fuel;
        }

        private void Update()
        {
            // Fades in over about 1/6 s and out faster, over about 1/14 s.
            strength = Mathf.MoveTowards(strength, lit ? 1f : 0f, Time.deltaTime * (lit ? 6f : 14f));

            // raycast only while the flame shows; the target eases in so a
            // blocker does not flick the light
            if (strength > 0.001f)
            {
                float target = CloseDim();
                // 1 - exp(-12 dt) makes the easing independent of frame rate; at 60 fps it covers
                // about 18% of the gap per frame.
                closeness = Mathf.Lerp(closeness, target, 1f - Mathf.Exp(-Time.deltaTime * 12f));
            }

            Apply(strength);
        }

        private float CloseDim()
        {
            float reach = tuning.closeDimDistance;
            if (reach <= 0f) return 1f;
            // Probes start from the rest position, not the jittered one, so the dimming does not
            // follow the jitter.
            Vector3 flamePoint = flameLight.transform.parent.TransformPoint(lightRestPosition);
            Transform myRoot = transform.root;
            // something between the eye and the flame dims it all the way
            if (view != transform && Physics.Linecast(view.position, flamePoint, out RaycastHit middle, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)
                && middle.transform.root != myRoot && !IsACreature(middle.collider))
                return tuning.closeDimFloor;
            float near = reach;
            foreach (var dir in Probes)
            {
                var world = view.TransformDirection(dir).normalized;
                int n = Physics.RaycastNonAlloc(flamePoint, world, hits, reach, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
                for (int i = 0; i < n; i++)
                {
                    // Hits on the lighter's own hierarchy and on creatures are skipped.
                    if (hits[i].transform.root == myRoot || IsACreature(hits[i].collider)) continue;
                    near = Mathf.Min(near, hits[i].distance);
                }
            }
            // light falls off as the square of the distance (near is reach at
            // most, so this cannot exceed one)
            float f = near / reach;
            // Worked example: reach 1.1 and a wall at 0.55 give f 0.5, so the flame is dimmed to
            // 0.25.
            return Mathf.Clamp(f * f, tuning.closeDimFloor, 1f);
        }

        /// <summary>
        /// Creatures and players in the way do not dim the flame.
        /// </summary>
        public static bool IsACreature(Collider c)
        {
            return c != null
                   && (c.GetComponentInParent<UnityEngine.AI.NavMeshAgent>() != null
                       || c.GetComponentInParent<Net.NetPlayer>() != null);
        }

        private void Apply(float s)
        {
            bool on = s > 0.001f;
            flameLight.enabled = on;
            if (flameVisual != null) flameVisual.gameObject.SetActive(on);

            if (!on) return;

            bool low = fuelFraction <= tuning.lowFuelFraction;
            float flicker = tuning.flickerAmount + (low ? tuning.lowFuelExtraFlicker : 0f);

            // two noise octaves so the flicker is not a clean sine
            float t = Time.time * tuning.flickerSpeed;
            float wobble = Mathf.PerlinNoise(seed, t) * 0.7f + Mathf.PerlinNoise(seed + 31f, t * 2.7f) * 0.3f;
            // wobble stays roughly within 0..1, so brightness runs from about 1 - flicker up to 1.
            float brightness = 1f - flicker * wobble;

            // Scales from 0.45 at empty to 1 at the low threshold. At half the threshold it is
            // 0.725.
            float fuelScale = low
                ? Mathf.Lerp(0.45f, 1f, fuelFraction / Mathf.Max(0.0001f, tuning.lowFuelFraction))
                : 1f;

            float burnScale = burning ? tuning.burnFlare : 1f;

            flameLight.color = tuning.lightColor;
            // Range shrinks to 60% as fuel empties and grows by 15% while burning.
            flameLight.range = tuning.lightRange * Mathf.Lerp(0.6f, 1f, fuelScale) * (burning ? 1.15f : 1f);
            flameLight.intensity = tuning.lightIntensity * s * brightness * fuelScale * burnScale * closeness;

            // light source jitter (hand shake) so shadows move
            var direction = new Vector3(
                Mathf.PerlinNoise(seed + 7f, t) - 0.5f,
                Mathf.PerlinNoise(seed + 13f, t) - 0.5f,
                Mathf.PerlinNoise(seed + 19f, t) - 0.5f) * (2f * tuning.positionJitter);
            flameLight.transform.localPosition = lightRestPosition + direction;

            if (flameVisual != null)
            {
                // Burning stretches only the flame's height; width and depth follow fuel and
                // strength.
                float scale = burning ? 1.6f : 1f;
                flameVisual.localScale = new Vector3(
                    visualRestScale.x * s * fuelScale,
                    visualRestScale.y * s * fuelScale * scale * (0.85f + 0.3f * wobble),
                    visualRestScale.z * s * fuelScale);
            }
        }
    }
}
