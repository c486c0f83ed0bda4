using UnityEngine;
using Husk.Lighter;
using Husk.Net;

namespace Husk.Audio
{
    /// <summary>
    /// Plays the lighter's sounds. The lighter decides; this only listens,
    /// so it can be silenced or replaced with real recordings without
    /// touching the lighter.
    /// </summary>
    public class LighterAudio : MonoBehaviour
    {
        // Put a real recording (WAV or OGG) at this path under a Resources
        // folder and it is used instead of the procedural sound.
        public const string FlameResource = "Lighter/LighterFlame";

        [SerializeField] LighterController lighter;
        [Tooltip("Plays one-off sounds: clicks, whoosh, puff.")]
        [SerializeField] AudioSource oneShots;
        [Tooltip("Plays the looping flame hiss.")]
        [SerializeField] AudioSource flameLoop;

        AudioClip click;
        AudioClip whoosh;
        AudioClip puff;
        AudioClip[] pops;
        float nextPopAt;
        readonly System.Random popRandom = new System.Random();

        /// <summary>
        /// Disabling in Awake also keeps OnEnable from running, so nothing is hooked to the
        /// lighter's events on a server.
        /// </summary>
        void Awake()
        {
            // A dedicated server plays no sound: there's no reason to
            // generate and keep the clips there.
            if (CoopLaunch.IsDedicatedServer) { enabled = false; return; }
            click = ProceduralAudio.ZippoFlick("LighterClick", 11);
            whoosh = ProceduralAudio.Step("LighterWhoosh", 0.3f, 0.93f, 0f, 60f, 0.7f, 12);
            puff = ProceduralAudio.Step("LighterPuff", 0.18f, 0.97f, 0f, 60f, 0.6f, 13);
            var recording = Resources.Load<AudioClip>(FlameResource);
            UsesRecording = recording != null;
            if (UsesRecording)
            {
                flameLoop.clip = recording;
            }
            else
            {
                flameLoop.clip = ProceduralAudio.FlameLoop("FlameLoop", 14);
                // Pops and cracks over the made-up hiss.
                pops = new[]
                {
                    ProceduralAudio.FlamePop("FlamePop0", 31),
                    ProceduralAudio.FlamePop("FlamePop1", 32),
                    ProceduralAudio.FlamePop("FlamePop2", 33),
                };
            }
            // The hiss starts silent and stopped. Update fades it in only while the lighter is
            // lit.
            flameLoop.loop = true;
            flameLoop.volume = 0f;
        }

        /// <summary>
        /// Subscribing here and unsubscribing in OnDisable keeps the handlers paired when the
        /// component is toggled or destroyed.
        /// </summary>
        void OnEnable()
        {
            lighter.Ignited += OnIgnited;
            lighter.FlickFailed += OnFlickFailed;
            lighter.Extinguished += OnExtinguished;
        }

        void OnDisable()
        {
            lighter.Ignited -= OnIgnited;
            lighter.FlickFailed -= OnFlickFailed;
            lighter.Extinguished -= OnExtinguished;
        }

        void OnIgnited()
        {
            // Pitch belongs to the source, so it also applies to one-shots still sounding from it.
            oneShots.pitch = Random.Range(0.95f, 1.05f);
            oneShots.PlayOneShot(click, 0.45f);
            oneShots.PlayOneShot(whoosh, 0.3f);
        }

        void OnFlickFailed()
        {
            oneShots.pitch = Random.Range(0.9f, 1.1f);
            oneShots.PlayOneShot(click, 0.45f);
        }

        void OnExtinguished(bool byItself)
        {
            oneShots.pitch = byItself ? 0.8f : 1f;
            oneShots.PlayOneShot(puff, byItself ? 0.6f : 0.35f);
        }

        void Update()
        {
            var now = Time.unscaledTime;
            // The target level is 0 unlit, 0.12 lit and 0.5 burning. It moves 2 a second, so going
            // from silence to a full burn takes 0.25 s.
            var target = !lighter.IsLit ? 0f : (lighter.IsBurning ? 0.5f : 0.12f);
            // The wander varies the level and the pitch (see FlameWander).
            flameLoop.volume = Mathf.MoveTowards(
                flameLoop.volume, target * FlameWander.Volume(now), Time.deltaTime * 2f);
            flameLoop.pitch = (lighter.IsBurning ? 1.35f : 1f) * FlameWander.Pitch(now);
            // Below 0.001 the loop is stopped rather than left playing silently.
            if (flameLoop.volume > 0.001f && !flameLoop.isPlaying)
            {
                // A different bit of the loop each time it starts.
                flameLoop.time = Random.Range(0f, flameLoop.clip.length * 0.95f);
                flameLoop.Play();
            }
            else if (flameLoop.volume <= 0.001f && flameLoop.isPlaying)
            {
                flameLoop.Stop();
            }
            if (pops != null) PlayPops();
        }

        void PlayPops()
        {
            // Zero means no pop is scheduled. Clearing it while unlit makes the first pop after
            // lighting wait a full delay instead of firing at a stale time.
            if (!lighter.IsLit) { nextPopAt = 0f; return; }
            // This is scaled time, unlike the hiss's wander, so pops halt while the game's time
            // scale is zero.
            var now = Time.time;
            if (nextPopAt <= 0f) { nextPopAt = now + FlamePops.NextDelay(popRandom, lighter.IsBurning); return; }
            if (now >= nextPopAt)
            {
                // Pop pitch runs from 0.9 to 1.2.
                oneShots.pitch = 0.9f + 0.3f * (float)popRandom.NextDouble();
                oneShots.PlayOneShot(pops[popRandom.Next(pops.Length)],
                    FlamePops.Volume(popRandom, lighter.IsBurning));
                nextPopAt = now + FlamePops.NextDelay(popRandom, lighter.IsBurning);
            }
        }

        /// <summary>The flame hiss's own source.</summary>
        public AudioSource FlameSource => flameLoop;

        /// <summary>True when the flame hiss is a recording, found at
        /// <see cref="FlameResource"/>, rather than made up in code.</summary>
        public bool UsesRecording { get; private set; }
    }
}
