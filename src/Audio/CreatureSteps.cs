using System;
using UnityEngine;
using UnityEngine.SceneManagement;
using Husk.Net;

namespace Husk.Audio
{
    // Feet, heard from the outside.
    //
    // The surface is asked for at the moment of the step rather than remembered from
    // a few steps ago.
    public class CreatureSteps : MonoBehaviour
    {
        [Tooltip("Whose steps: Figure, FenceRailDog, Mimic, SkunkRiver (the folder under Audio/Creatures/Steps), or Player for a person's boots.")]
        public string creature = "Figure";
        [Tooltip("Metres between steps when walking slowly.")]
        public float strideAtWalk = 0.9f;
        [Tooltip("How much longer the stride gets for every metre a second faster (a run is not ten steps a second).")]
        public float stridePerSpeed = 0.12f;
        [Range(0f, 1f)] public float volume = 0.6f;
        [Tooltip("How far away the steps can be heard (metres).")]
        public float maxDistance = 16f;
        [Tooltip("Below this speed (m/s) it is standing still.")]
        public float minSpeed = 0.35f;

        // Whether this one may step right now. Null means always.
        public Func<bool> CanStep;

        // Whose steps, asked per step rather than fixed. Null is the inspector's creature.
        public Func<string> Creature;

        /// <summary>
        /// Horizontal metres walked since the last step.
        /// </summary>
        private Vector3 lastPosition;
        private float travelled;
        private bool started;
        public int StepsTaken { get; private set; }
        public SurfaceType LastSurface { get; private set; }
        public AudioClip LastClip { get; private set; }

        // The library is looked up again whenever the active scene changes.
        private static SoundLibrary library;
        private static int libraryScene = -1;

        /// <summary>
        /// Statics are reset at subsystem registration, so nothing carries over when play mode
        /// starts without a domain reload.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            library = null;
            libraryScene = -1;
        }

        public static SoundLibrary Library
        {
            get
            {
                // A reloaded scene gets a new handle, so the library is looked up again.
                int scene = (int)SceneManager.GetActiveScene().handle;
                if (library == null || libraryScene != scene)
                {
                    library = PlaneSounds.Library;
                    libraryScene = scene;
                }
                return library;
            }
        }

        // The rule on its own, for the tests.
        public static AudioClip Pick(string creature, Vector3 feet, bool running, out SurfaceType surface)
        {
            // The surface is probed even when there is no library, so the out value is always set.
            surface = SurfaceProbe.Under(feet, out _);
            SoundLibrary library = Library;
            if (library == null) return null;
            // Only "Player" steps tell walking from running. Creature steps depend on the surface
            // alone.
            return SoundLibrary.Pick(creature == "Player"
                ? library.StepsFor(surface, running ? SoundLibrary.StepKind.Run : SoundLibrary.StepKind.Walk, out _)
                : library.CreatureStepsFor(creature, surface, out _));
        }

        private void OnEnable()
        {
            lastPosition = transform.position;
            // The first Update after enabling only records the position, so movement made while
            // disabled never counts as a step.
            started = false;
        }

        private void Update()
        {
            // Stays disabled for good on a dedicated server.
            if (CoopLaunch.IsDedicatedServer) { enabled = false; return; }

            Vector3 here = transform.position;
            Vector3 moved = here - lastPosition;
            lastPosition = here;

            // The first frame, or a jump such as a teleport, is not walking.
            if (!started) { started = true; return; }
            // 4 is 2 m squared. A zero delta, as when paused, would otherwise divide by zero
            // below.
            if (moved.sqrMagnitude > 4f || Time.deltaTime <= 0f) return;

            // Height changes are ignored, so falling or climbing in place takes no steps.
            moved.y = 0f;
            float speed = moved.magnitude / Time.deltaTime;
            if (speed < minSpeed || (CanStep != null && !CanStep()))
            {
                // Standing still or not allowed to step: keep the next step from
                // being almost due.
                travelled = Mathf.Min(travelled, strideAtWalk * 0.6f);
                return;
            }

            travelled += moved.magnitude;

            // With the defaults: 0.9 m up to 1.5 m/s, and 1.32 m at 5 m/s.
            float stride = strideAtWalk + Mathf.Max(0f, speed - 1.5f) * stridePerSpeed;
            if (travelled < stride) return;
            // Reset to zero rather than reduced by the stride, so any leftover distance is
            // dropped.
            travelled = 0f;

            // Above 3.5 m/s it counts as running: 15% louder, and the Player uses run clips.
            Step(speed > 3.5f);
        }

        public void Step(bool running = false)
        {
            string creature = Creature != null ? Creature() : this.creature;
            AudioClip clip = Pick(creature, transform.position, running, out SurfaceType surface);
            LastSurface = surface;

            // Counted even when no clip is found.
            StepsTaken++;
            if (clip == null) return;
            LastClip = clip;

            AudioSource heard = OneShotAudio.Play(clip, transform.position, volume * (running ? 1.15f : 1f), UnityEngine.Random.Range(0.93f, 1.07f), maxDistance);
            if (creature == "FenceRailDog")
            {
                Subtitles.Caption("paws", heard);
                return;
            }

            Subtitles.Caption("steps-behind-heavy", heard, true);
        }
    }
}
