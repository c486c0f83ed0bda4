using Husk.Core;
using Husk.Net;
using UnityEngine;

namespace Husk.Lighter
{
    /// <summary>
    /// The lighter's flame becomes a short punchy flame-thrower while the can is raised and the
    /// lighter is spraying. Pure visual. On a multiplayer owner the local prefab has its
    /// <see cref="LighterController"/> disabled, so this falls back to the networked player binding.
    /// </summary>
    public class FlameJet : MonoBehaviour
    {
        [SerializeField] private LighterController lighter;
        private NetPlayer owner;

        [Tooltip("Material for the fire. A copy is made with a soft round dot as its picture.")]
        [SerializeField] private Material fireMaterial;

        [Tooltip("The spray can, raised in the off hand while spraying.")]
        [SerializeField] private GameObject canVisual;

        [Tooltip("An extra light that flares while the jet is firing. May be left empty.")]
        [SerializeField] private Light jetLight;

        private ParticleSystem fire;
        private float raise;
        private ParticleSystem core;
        private ParticleSystem sparks;
        private ParticleSystem smoke;

        /// <summary>True while the stream is leaving the nozzle.</summary>
        public bool IsFiring => fire != null && fire.emission.enabled;

        /// <summary>0 in the off hand, 1 up over the head.</summary>
        public float Raise => raise;

        /// <summary>The can in the off hand while spraying, or null when there is no can (a bare prefab).</summary>
        public Transform CanTransform => canVisual != null ? canVisual.transform : null;

        /// <summary>
        /// Where the stream leaves the nozzle — at the nozzle itself, wherever that now is.
        /// Falls back to the offset before the fire exists.
        /// </summary>
        public Vector3 JetOrigin => fire != null ? fire.transform.position : transform.TransformPoint(HeldPose.Flame);

        private void Start()
        {
            BuildFire();

            // The optional extra light starts off; Update turns it on while the jet fires.
            if (jetLight != null) jetLight.enabled = false;
        }

        private void BuildFire()
        {
            // Without a material no systems are built, so IsFiring stays false, JetOrigin falls
            // back to the held offset, and Update skips aiming and emission.
            if (fireMaterial == null) return;

            // One parent, local to the lighter, holds all four systems. Update aims it at the crosshair.
            var parent = new GameObject("Flame Jet");
            parent.transform.SetParent(transform, false);
            // Same offset as the bare-prefab origin in Update; keep the two in step. Update moves
            // this parent every frame anyway.
            parent.transform.localPosition = new Vector3(0f, 0.06f, 0.05f);

            // The serialized material is never changed; the fire runs on copies with generated pictures.
            Material makeMaterial(string name, Texture picture)
            {
                var copy = new Material(fireMaterial) { name = name };
                copy.SetTexture("_BaseMap", picture);
                return copy;
            }

            var tongueMaterial = makeMaterial("Flame Jet Tongues", GeneratedTextures.FlameTongues());
            var coreMaterial = makeMaterial("Flame Jet Core", GeneratedTextures.SoftBlob());
            var smokeMaterial = makeMaterial("Flame Jet Smoke", GeneratedTextures.SoftBlob());

            // Smoke is alpha-blended rather than additive, so it darkens, and draws just before the fire.
            smokeMaterial.SetFloat("_Blend", 0f);
            smokeMaterial.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
            smokeMaterial.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            // One queue step below the fire, so the additive tongues are drawn over the smoke
            // instead of being dimmed by it.
            smokeMaterial.renderQueue = fireMaterial.renderQueue - 1;

            // The tongues: the bulk of the flame.
            fire = MakeSystem(parent.transform, "Tongues", tongueMaterial, ParticleSystemRenderMode.Billboard);
            var main = fire.main;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.32f, 0.55f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(6.5f, 9f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.07f, 0.13f);
            // Negative gravity makes the tongues drift upward as they slow.
            main.gravityModifier = new ParticleSystem.MinMaxCurve(-0.35f);
            main.maxParticles = 300;

            var emission = fire.emission;
            emission.rateOverTime = 150f;

            var shape = fire.shape;
            shape.angle = 6f;
            shape.radius = 0.015f;

            var size = fire.sizeOverLifetime;
            size.enabled = true;
            // A multiplier of 1 times the curve: a 0.1 start size is 0.06 at birth, 0.26 at 35% of
            // life and 0.55 at death.
            size.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
                new Keyframe(0f, 0.6f), new Keyframe(0.35f, 2.6f), new Keyframe(1f, 5.5f)));

            var limit = fire.limitVelocityOverLifetime;
            limit.enabled = true;
            // Start speeds reach only 9, so this cap is not what slows the tongues; the drag below
            // is.
            limit.limit = 30f;
            limit.drag = 3.5f;
            limit.multiplyDragByParticleSize = false;

            var noise = fire.noise;
            noise.enabled = true;
            noise.strength = new ParticleSystem.MinMaxCurve(1.6f);
            noise.frequency = 1.8f;
            noise.scrollSpeed = new ParticleSystem.MinMaxCurve(1.5f);
            noise.octaveCount = 2;

            var spin = fire.rotationOverLifetime;
            spin.enabled = true;
            spin.z = new ParticleSystem.MinMaxCurve(-2.5f, 2.5f);

            // The tongue picture is a 2x2 sheet; each particle picks one tile for its whole life.
            var sheet = fire.textureSheetAnimation;
            sheet.enabled = true;
            sheet.numTilesX = 2;
            sheet.numTilesY = 2;
            sheet.animation = ParticleSystemAnimationType.WholeSheet;
            sheet.frameOverTime = new ParticleSystem.MinMaxCurve(0f);
            // Just under 4, so the pick stays within tiles 0 to 3. The zero frame-over-time keeps
            // each particle on its first tile.
            sheet.startFrame = new ParticleSystem.MinMaxCurve(0f, 3.999f);

            Tint(fire, new[]
            {
                Key(1f, 0.78f, 0.42f, 0f), Key(1f, 0.52f, 0.13f, 0.3f),
                Key(0.85f, 0.24f, 0.05f, 0.65f), Key(0.45f, 0.08f, 0.02f, 1f),
            }, new[]
            {
                new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.55f, 0.08f),
                new GradientAlphaKey(0.42f, 0.5f), new GradientAlphaKey(0f, 1f),
            });

            // The core: a fast, short-lived, stretched streak right at the nozzle, blue turning yellow.
            core = MakeSystem(parent.transform, "Core", coreMaterial, ParticleSystemRenderMode.Stretch);
            var coreMain = core.main;
            coreMain.startLifetime = new ParticleSystem.MinMaxCurve(0.08f, 0.15f);
            coreMain.startSpeed = new ParticleSystem.MinMaxCurve(9f, 12f);
            coreMain.startSize = new ParticleSystem.MinMaxCurve(0.03f, 0.05f);
            coreMain.maxParticles = 120;
            var coreEmission = core.emission;
            coreEmission.rateOverTime = 110f;
            var coreShape = core.shape;
            coreShape.angle = 3f;
            coreShape.radius = 0.006f;
            var renderer = core.GetComponent<ParticleSystemRenderer>();
            // MakeSystem set the stretch length scale to 1; the core is shortened here, while the
            // sparks keep 1.
            renderer.velocityScale = 0.01f;
            renderer.lengthScale = 0.6f;
            Tint(core, new[]
            {
                Key(0.62f, 0.75f, 1f, 0f), Key(1f, 0.86f, 0.55f, 0.5f), Key(1f, 0.55f, 0.18f, 1f),
            }, new[]
            {
                new GradientAlphaKey(0.45f, 0f),
                new GradientAlphaKey(0.5f, 0.4f),
                new GradientAlphaKey(0f, 1f),
            });

            // Sparks: fine stretched points that fly out and fall.
            sparks = MakeSystem(parent.transform, "Sparks", coreMaterial, ParticleSystemRenderMode.Stretch);
            var sparkMain = sparks.main;
            sparkMain.startLifetime = new ParticleSystem.MinMaxCurve(0.35f, 0.8f);
            sparkMain.startSpeed = new ParticleSystem.MinMaxCurve(5f, 9f);
            sparkMain.startSize = new ParticleSystem.MinMaxCurve(0.008f, 0.016f);
            // Positive gravity, unlike the tongues and smoke, so the sparks arc down.
            sparkMain.gravityModifier = new ParticleSystem.MinMaxCurve(0.25f);
            sparkMain.maxParticles = 60;
            var sparkEmission = sparks.emission;
            sparkEmission.rateOverTime = 22f;
            var sparkShape = sparks.shape;
            sparkShape.angle = 12f;
            sparkShape.radius = 0.01f;
            var sparkNoise = sparks.noise;
            sparkNoise.enabled = true;
            sparkNoise.strength = new ParticleSystem.MinMaxCurve(0.8f);
            sparkNoise.frequency = 2.5f;
            sparks.GetComponent<ParticleSystemRenderer>().velocityScale = 0.012f;
            Tint(sparks, new[]
            {
                Key(1f, 0.9f, 0.6f, 0f), Key(1f, 0.55f, 0.15f, 0.6f), Key(0.7f, 0.2f, 0.04f, 1f),
            }, new[]
            {
                new GradientAlphaKey(1f, 0f),
                new GradientAlphaKey(0.9f, 0.6f),
                new GradientAlphaKey(0f, 1f),
            });

            // Dark smoke that fades in past the flame and grows as it rises.
            smoke = MakeSystem(parent.transform, "Smoke", smokeMaterial, ParticleSystemRenderMode.Billboard);
            var smokeMain = smoke.main;
            // Lives two to three times as long as the tongues, so smoke is still around after the
            // flame has burnt out.
            smokeMain.startLifetime = new ParticleSystem.MinMaxCurve(1f, 1.6f);
            smokeMain.startSpeed = new ParticleSystem.MinMaxCurve(5f, 7f);
            smokeMain.startSize = new ParticleSystem.MinMaxCurve(0.2f, 0.35f);
            smokeMain.gravityModifier = new ParticleSystem.MinMaxCurve(-0.12f);
            smokeMain.maxParticles = 80;
            var smokeEmission = smoke.emission;
            smokeEmission.rateOverTime = 34f;
            var smokeShape = smoke.shape;
            smokeShape.angle = 8f;
            smokeShape.radius = 0.02f;
            var smokeSize = smoke.sizeOverLifetime;
            smokeSize.enabled = true;
            smokeSize.size = new ParticleSystem.MinMaxCurve(1f,
                AnimationCurve.EaseInOut(0f, 0.6f, 1f, 4.5f));
            var smokeLimit = smoke.limitVelocityOverLifetime;
            smokeLimit.enabled = true;
            smokeLimit.limit = 30f;
            smokeLimit.drag = 4f;
            smokeLimit.multiplyDragByParticleSize = false;
            var smokeNoise = smoke.noise;
            smokeNoise.enabled = true;
            smokeNoise.strength = new ParticleSystem.MinMaxCurve(0.6f);
            smokeNoise.frequency = 0.8f;
            smokeNoise.scrollSpeed = new ParticleSystem.MinMaxCurve(0.5f);
            var smokeSpin = smoke.rotationOverLifetime;
            smokeSpin.enabled = true;
            smokeSpin.z = new ParticleSystem.MinMaxCurve(-0.8f, 0.8f);

            var smokeKeys = new[]
            {
                Key(0.09f, 0.08f, 0.07f, 0f), Key(0.12f, 0.11f, 0.1f, 1f),
            };
            // Fully clear for the first 30% of life (0.3 to 0.48 s here), so the smoke first shows
            // beyond the flame.
            var smokeAlpha = new[]
            {
                new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0f, 0.3f),
                new GradientAlphaKey(0.32f, 0.45f), new GradientAlphaKey(0f, 1f),
            };
            Tint(smoke, smokeKeys, smokeAlpha);
        }

        private static GradientColorKey Key(float r, float g, float b, float at) => new GradientColorKey(new Color(r, g, b), at);

        /// <summary>
        /// Turns on colour over lifetime and replaces its gradient; the same keys drive every
        /// particle in the system.
        /// </summary>
        private static void Tint(ParticleSystem system, GradientColorKey[] colours, GradientAlphaKey[] alphas)
        {
            var colourModule = system.colorOverLifetime;
            colourModule.enabled = true;
            var gradient = new Gradient();
            gradient.SetKeys(colours, alphas);
            colourModule.color = gradient;
        }

        /// <summary>
        /// Returns a looping system that is playing but has emission off; Update switches emission
        /// on and off.
        /// </summary>
        private static ParticleSystem MakeSystem(Transform parent, string name, Material material, ParticleSystemRenderMode mode)
        {
            var home = new GameObject(name);
            home.transform.SetParent(parent, false);
            var system = home.AddComponent<ParticleSystem>();
            // A fresh system may already be playing; stop it so its settings can be changed.
            system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var main = system.main;
            main.loop = true;
            main.playOnAwake = false;
            main.simulationSpace = ParticleSystemSimulationSpace.World; // particles stay where they were emitted as the hand moves
            // A random start angle of 0 to 2π radians keeps identical tiles from lining up.
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, 2f * Mathf.PI);

            var emission = system.emission;
            emission.enabled = false;

            var shape = system.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Cone;

            var render = home.GetComponent<ParticleSystemRenderer>();
            render.sharedMaterial = material;
            render.renderMode = mode;
            if (mode == ParticleSystemRenderMode.Stretch)
            {
                render.lengthScale = 1f;
            }
            render.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            render.receiveShadows = false;

            // Playing with emission off means Update only has to enable emission to start output,
            // with no Play call.
            system.Play();
            return system;
        }

        private void Update()
        {
            // Without a lighter nothing here runs, so the can, hand, jet and light all stay as
            // they are.
            if (lighter == null) return;
            // The lighter only runs its flame while its own (local) script is enabled, which it is not
            // on a multiplayer owner. Read the binding directly there instead.
            var spraying = lighter.IsSpraying && GameManager.IsPlaying;
            // On this path the game-state check above is replaced, not combined: only the
            // networked flag counts.
            if (!lighter.enabled)
            {
                // Looked up once and cached.
                if (owner == null) owner = GetComponentInParent<NetPlayer>();
                spraying = owner != null && owner.IsSpawned && owner.FlameSpraying;
            }

            // Smooth the hold into an eased raise; the stream only runs once the can is up.
            raise = HeldPose.StepRaise(raise, spraying, Time.deltaTime);
            // The jet waits until the can is 80% of the way up.
            var lit = raise >= HeldPose.FireFromRaise;
            if (canVisual != null)
            {
                // Hidden at rest; the small threshold keeps a leftover near-zero raise from
                // showing it.
                canVisual.SetActive(raise > 0.001f);
                HeldPose.Can(raise, out var canPosition, out var canRotation);
                canVisual.transform.SetLocalPositionAndRotation(canPosition, canRotation);
            }
            else
            {
                // No can, no raise-up: the bare prefab keeps the "spraying shows the flame" rule.
                lit = spraying;
            }

            // The off hand follows the can while it is raised.
            if (owner == null && !lighter.enabled) owner = GetComponentInParent<NetPlayer>();
            if (owner != null && owner.Body != null)
            {
                // A null target hands the left hand back once the can is down.
                owner.Body.LeftHandTarget = canVisual != null && raise > 0.001f ? canVisual.transform : null;
                // Eased weight: raise 0.25 gives 0.156, 0.5 gives 0.5.
                owner.Body.LeftHandWeight = Mathf.SmoothStep(0f, 1f, raise);
            }

            // Emit toward the world's crosshair, whatever the hold angle. Done always, not just while
            // raised, so the flame is already on that heading when it comes up.
            if (fire != null)
            {
                // Emission needs both the hold and a raised can; releasing stops new particles,
                // while those already out finish their lives.
                var burning = spraying && lit;
                foreach (var system in new[] { fire, core, sparks, smoke })
                {
                    if (system == null) continue;
                    var emission = system.emission;
                    emission.enabled = burning;
                }

                // The jet leaves the nozzle on the can. When the can isn't shown (a bare prefab)
                // the jet keeps the lighter's old offset.
                var origin = canVisual != null
                    ? canVisual.transform.TransformPoint(HeldPose.NozzleInCan)
                    : transform.TransformPoint(new Vector3(0f, 0.06f, 0.05f));
                // Aims at a point 3 m along the parent's forward, so the jet converges there
                // whatever the hand's tilt.
                var anchor = transform.parent != null ? transform.parent : transform;
                var toward = anchor.position + anchor.forward * HeldPose.JetAimDistance;
                // World simulation space means moving this parent swings only new particles; old
                // ones stay behind.
                fire.transform.parent.SetPositionAndRotation(origin,
                    Quaternion.LookRotation(toward - origin, anchor.up));
            }

            // From here on "spraying" also needs the can up, so the light matches the emission.
            spraying &= lit;
            if (jetLight != null)
            {
                jetLight.enabled = spraying;
                if (spraying)
                {
                    // Flickers between 10.5 and 17.5, since Perlin noise runs about 0 to 1; the 23
                    // sets how fast.
                    jetLight.intensity = 14f * (0.75f + Mathf.PerlinNoise(Time.time * 23f, 0.5f) * 0.5f);
                }
            }
        }
    }
}
