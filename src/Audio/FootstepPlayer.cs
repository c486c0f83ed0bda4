using Husk.Net;
using Husk.Player;
using UnityEngine;

namespace Husk.Audio
{
    /// <summary>
    /// Footsteps on the player, every step's sound chosen from the floor under his feet.
    /// Each type of floor has its own sound — wood, carpet and the tiles all sound different —
    /// so the person hearing the steps knows where he is.
    /// A board that creaks makes a second, separate sound as well.
    /// </summary>
    [RequireComponent(typeof(PlayerController))]
    public class FootstepPlayer : MonoBehaviour
    {
        /// <summary>
        /// Also used for the creak, so a creak plays at the same pitch as the step that made it.
        /// </summary>
        [SerializeField] private AudioSource source;

        [Tooltip("Recorded single steps. If it is empty for a floor, a computer-made step is used instead.")]
        [SerializeField] private SoundLibrary library;

        [Tooltip("Chance that a step on a creaky board actually creaks.")]
        [Range(0f, 1f)] [SerializeField] private float creakChance = 0.6f;

        private PlayerController player;
        /// <summary>
        /// Indexed by (int)SurfaceType, three variations each, so the enum's values must run 0, 1,
        /// 2… without gaps.
        /// </summary>
        private AudioClip[][] stepClips;   // one set for each floor type
        private AudioClip[] creakClips;

        private float distanceSinceStep;
        private Vector3 lastPosition;
        /// <summary>
        /// -1 matches no index, so the first step may use any variation.
        /// </summary>
        private int lastVariation = -1;
        private bool remote;

        public SurfaceType LastSurface { get; private set; }

        /// <summary>The reason the last floor was chosen — handy when something sounds wrong.</summary>
        public string LastReason { get; private set; } = "";

        /// <summary>Which kind of step sounded last.</summary>
        public SoundLibrary.StepKind LastKind { get; private set; }

        /// <summary>The recording that was played last, so a test can be sure one was used.</summary>
        public AudioClip LastClip { get; private set; }

        /// <summary>How many steps have sounded altogether.</summary>
        public int StepsTaken { get; private set; }

        /// <summary>Whether a recording was used for the last step (otherwise a computer-made one).</summary>
        public bool UsingRecordedSteps { get; private set; }

        /// <summary>
        /// The landings heard from this player. On another player's player these are measured
        /// from how the character moved.
        /// </summary>
        public int LandingsHeard { get; private set; }

        /// <summary>
        /// This is the footsteps of another player, made on this machine: the player does not run
        /// here, so the clips are chosen by how fast the remote character is moving.
        /// </summary>
        public bool Remote
        {
            get { return remote; }
            set
            {
                remote = value;
                // Reset here so the first remote Update does not read the jump from wherever the
                // object was as movement or as a fall.
                lastPosition = transform.position;
                if (source != null && remote)
                {
                    // Remote steps are fully positional and fade linearly to silence at 16 m.
                    source.spatialBlend = 1f;
                    source.rolloffMode = AudioRolloffMode.Linear;
                    source.minDistance = 1.5f;
                    source.maxDistance = 16f;
                }
            }
        }

        private void Awake()
        {
            player = GetComponent<PlayerController>();

            // A dedicated server has no ears: there is nothing to hear a footstep with.
            if (CoopLaunch.IsDedicatedServer)
            {
                // Awake returns before the events are added. OnDestroy still removes them, which
                // C# allows for handlers that were never added.
                enabled = false;
                return;
            }

            BuildClips();
            player.Landed += OnLanded;
            player.ClimbStep += OnClimbStep;
        }

        private void OnDestroy()
        {
            if (player == null) return;
            player.Landed -= OnLanded;
            player.ClimbStep -= OnClimbStep;
        }

        private void OnLanded(float fallSpeed)
        {
            // A remote player's landing is measured in Update instead.
            if (remote) return;
            PlayLanding(fallSpeed);
        }

        private void OnClimbStep()
        {
            if (remote) return;
            PlayClimbStep();
        }

        /// <summary>The landing's heavy sound — recorded when there is one.</summary>
        public void PlayLanding(float fallSpeed)
        {
            LandingsHeard++;
            // The loudness grows with fall speed: 2.5 m/s or less gives 0.9 × the sprint volume, 9
            // m/s or more gives 1.6 ×, and 5.75 m/s gives 1.25 ×. The result is clamped to 0..1,
            // so a sprint volume of 0.6 at 5.75 m/s gives 0.75.
            float volume = Mathf.Clamp(player.Tuning.sprintStepVolume * Mathf.Lerp(0.9f, 1.6f, Mathf.InverseLerp(2.5f, 9f, fallSpeed)), 0f, 1f);
            // Returns false with nothing changed when the floor has no recorded landing, which
            // leads to the fallback below.
            if (PlayStepAt(volume, UnityEngine.Random.Range(0.94f, 1.02f), SoundLibrary.StepKind.Land)) return;

            // No recording for this floor — two ordinary steps in quick succession.
            float pitch = UnityEngine.Random.Range(0.84f, 0.92f);
            // Both steps share one pitch and the second is at 70%. Each counts in StepsTaken.
            PlayStepAt(volume, pitch, SoundLibrary.StepKind.Walk);
            PlayStepAt(volume * 0.7f, pitch, SoundLibrary.StepKind.Walk);
        }

        /// <summary>One quiet step, for being lifted to a low step. Nothing heavy: this is not a walking pace.</summary>
        public void PlayClimbStep()
        {
            PlayStepAt(player.Tuning.walkStepVolume * 0.8f, UnityEngine.Random.Range(1.05f, 1.2f), SoundLibrary.StepKind.Crouch);
        }

        private void BuildClips()
        {
            // Built once for the whole game: every player uses the same floors, and building
            // a second set would mean each one's clips could be freed out from under him.
            if (sharedStepClips != null && sharedCreakClips != null && sharedCreakClips[0] != null)
            {
                stepClips = sharedStepClips;
                creakClips = sharedCreakClips;
                return;
            }

            int floors = System.Enum.GetValues(typeof(SurfaceType)).Length;
            stepClips = new AudioClip[floors][];
            for (int f = 0; f < floors; f++)
            {
                stepClips[f] = new AudioClip[3];
                SurfaceType type = (SurfaceType)f;
                // Floors without a sound of their own use the one they sound like.
                while (type > SurfaceType.Dirt) type = SurfaceRules.Fallback(type);
                for (int variation = 0; variation < 3; variation++)
                {
                    // One seed per floor and variation, never 0. For example, floor 2, variation 1
                    // gives 22. Floors sharing a fallback still get clips of their own.
                    int seed = f * 10 + variation + 1;
                    switch (type)
                    {
                        case SurfaceType.Wood:
                            stepClips[f][variation] = ProceduralAudio.Step("StepWood" + variation, 0.16f, 0.8f, 0.55f, 95f + variation * 9f, 0.9f, seed);
                            break;
                        case SurfaceType.Carpet:
                            stepClips[f][variation] = ProceduralAudio.Step("StepCarpet" + variation, 0.14f, 0.965f, 0.2f, 70f, 0.8f, seed);
                            break;
                        case SurfaceType.Linoleum:
                            stepClips[f][variation] = ProceduralAudio.Step("StepLino" + variation, 0.08f, 0.45f, 0.3f, 160f + variation * 12f, 0.7f, seed);
                            break;
                        default:
                            stepClips[f][variation] = ProceduralAudio.Step("StepDirt" + variation, 0.22f, 0.62f, 0.25f, 60f, 0.8f, seed);
                            break;
                    }
                }
            }
            // Seeds 101 and 102 stay clear of the step seeds while there are at most ten floor
            // types.
            creakClips = new AudioClip[] { ProceduralAudio.Creak("Creak0", 101), ProceduralAudio.Creak("Creak1", 102) };
            // Stored only once complete, so the check above never sees a half-built set.
            sharedStepClips = stepClips;
            sharedCreakClips = creakClips;
        }

        // One set of clips is shared between every player and every match (the game can be
        // started again without quitting); only the AudioSource is per-player.
        private static AudioClip[][] sharedStepClips;
        private static AudioClip[] sharedCreakClips;

        private void Update()
        {
            bool grounded;
            if (remote)
            {
                // No local controller here: measure how the remote root moved.
                Vector3 d = transform.position - lastPosition;
                lastPosition = transform.position;
                // A move of over 1 m up or down in one frame is not counted as movement. That
                // frame gives no fall speed and no walking speed.
                bool stepped = Mathf.Abs(d.y) > 1f;
                float falling = Time.deltaTime > 0f && !stepped ? -d.y / Time.deltaTime : 0f;
                // The fastest fall above 2.5 m/s is kept. The landing sounds once, when the
                // downward speed drops below 0.5 m/s. Between those two it keeps waiting.
                if (falling > 2.5f) remoteFall = Mathf.Max(remoteFall, falling);
                else if (falling < 0.5f && remoteFall > 0f)
                {
                    PlayLanding(remoteFall);
                    remoteFall = 0f;
                }
                d.y = 0f;
                speed = Time.deltaTime > 0f && !stepped ? d.magnitude / Time.deltaTime : 0f;
                grounded = true;
                // With a walkSpeed of 3 this counts as a crouch from 0.3 to 2.1 m/s and a sprint
                // above 3.9 m/s.
                crouching = speed > 0.3f && speed < player.Tuning.walkSpeed * 0.7f;
                sprinting = speed > player.Tuning.walkSpeed * 1.3f;
            }
            else
            {
                speed = player.PlanarSpeed;
                grounded = player.IsGrounded;
                crouching = player.IsCrouching;
                sprinting = player.IsSprinting;
            }

            // While stopped, the distance is capped at 60% of a stride, so a step never sounds the
            // moment he starts walking. With a stride of 2 m the next step comes after at least
            // 0.8 m.
            if (!grounded || speed < 0.3f) { distanceSinceStep = Mathf.Min(distanceSinceStep, StepDistance() * 0.6f); return; }

            distanceSinceStep += speed * Time.deltaTime;
            if (distanceSinceStep >= StepDistance())
            {
                // Any distance beyond the stride is dropped, not carried over.
                distanceSinceStep = 0f;
                PlayStep();
            }
        }

        // The remote player's state, measured from how far the character actually moved.
        private float remoteFall;
        private bool crouching;
        private bool sprinting;
        private float speed;

        private float StepDistance()
        {
            var t = player.Tuning;
            if (crouching) return t.crouchStepDistance;
            if (sprinting) return t.sprintStepDistance;
            return t.walkStepDistance;
        }

        /// <summary>Called by the controller / animation event.</summary>
        public void PlayStep()
        {
            var t = player.Tuning;
            // PlayStep can be called from an animation event outside Update, so the local state is
            // read fresh here.
            if (!remote)
            {
                crouching = player.IsCrouching;
                sprinting = player.IsSprinting;
            }
            float volume = crouching ? t.crouchStepVolume : sprinting ? t.sprintStepVolume : t.walkStepVolume;
            SoundLibrary.StepKind kind = crouching ? SoundLibrary.StepKind.Crouch : sprinting ? SoundLibrary.StepKind.Run : SoundLibrary.StepKind.Walk;
            PlayStepAt(volume, UnityEngine.Random.Range(0.94f, 1.06f), kind);
        }

        /// <summary>One step, from the floor underneath and the way he is moving.</summary>
        private bool PlayStepAt(float volume, float pitch, SoundLibrary.StepKind kind)
        {
            // Null when Awake stopped early on a dedicated server.
            if (stepClips == null) return false;

            SurfaceType surface = SurfaceProbe.Under(transform.position, out SurfaceMarker marker, out string reason);
            AudioClip[] kindClips = library != null ? library.StepsFor(surface, kind, out _) : null;
            if (kind == SoundLibrary.StepKind.Land && (kindClips == null || kindClips.Length == 0)) return false;
            LastSurface = surface;
            LastReason = reason;
            LastKind = kind;
            StepsTaken++;
            UsingRecordedSteps = kindClips != null && kindClips.Length > 0;
            AudioClip[] options = UsingRecordedSteps ? kindClips : stepClips[(int)surface];
            int variation = UnityEngine.Random.Range(0, options.Length);
            // Never the same variation twice in a row unless there is only one.
            if (variation == lastVariation && options.Length > 1) variation = (variation + 1) % options.Length;
            lastVariation = variation;
            LastClip = options[variation];

            // Without a source the step is still counted and recorded in the Last… properties.
            if (source == null) return true;

            source.pitch = pitch;
            source.PlayOneShot(options[variation], volume);
            if (remote) Subtitles.Caption("footsteps-behind", source, true, SoundMix.BaseVolume(source) * volume);

            // A board that creaks adds a creak of its own — a separate sound, also heard at a
            // distance, so a player crossing the room gives away *where*, not just that he walks.
            // The recorded creak when there is one, the computer-made one otherwise.
            if (marker != null && marker.creaky && UnityEngine.Random.value < creakChance)
            {
                // The recorded creak does not depend on the floor type.
                AudioClip recorded = library != null ? SoundLibrary.Pick(library.floorboardCreaks) : null;
                source.PlayOneShot(recorded != null ? recorded : creakClips[UnityEngine.Random.Range(0, creakClips.Length)], volume * 0.9f);
            }
            return true;
        }
    }
}
