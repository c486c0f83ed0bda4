using UnityEngine;
using UnityEngine.SceneManagement;

namespace Husk.Audio
{
    /// <summary>
    /// The grandfather clock in the library, heard ticking when walking up to it.
    /// Its loudness falls with distance and with every wall between it and the listener,
    /// and walls also muffle the highs. Beyond the hearing distance it stops.
    ///
    /// It looks for the clock itself by name and places the ticking inside its face.
    /// The clock stays where it is: no new asset to move around in the engine.
    /// </summary>
    public class GrandfatherClock : MonoBehaviour
    {
        /// <summary>The clock's name in the mansion's hierarchy.</summary>
        public const string ClockName = "Library: Grandfather Clock";

        /// <summary>The one clock in the mansion, once it has been made.</summary>
        public static GrandfatherClock Instance { get; private set; }

        /// <summary>The clock's transform, once found.</summary>
        public Transform Clock { get { return clock; } }

        /// <summary>Where the ticking comes from, once it has been placed.</summary>
        public Vector3 Place { get { return source != null ? source.transform.position : Vector3.zero; }        }

        /// <summary>How loud it is being heard right now (0 silent, 1 standing next to it).</summary>
        public float Loudness { get { return source != null && source.isPlaying ? source.volume : 0f; }        }

        /// <summary>The walls between it and the listener, as last counted.</summary>
        public int Walls { get { return walls; } }
        public GrandfatherClockTuning Tuning { get { return tuning; } }
        private GrandfatherClockTuning tuning;

        private AudioSource source;
        private AudioLowPassFilter muffle;
        private Transform clock;
        private int walls;
        private float gain;
        private float nextWallCheck;
        private float lookAgainAt;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Hook()
        {
            // Only one sceneLoaded handler is added. ResetStatics runs at SubsystemRegistration,
            // before this, so each play session starts unhooked.
            if (hooked) return;
            hooked = true;
            SceneManager.sceneLoaded += (scene, mode) => MaybeMake(scene);
            // The scene already loaded when this runs gets no sceneLoaded call.
            MaybeMake(SceneManager.GetActiveScene());
        }

        private static bool hooked;

        // Statics can survive from the previous play session.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            Instance = null;
            hooked = false;
        }

        private static void MaybeMake(Scene scene)
        {
            if (scene.name != "Mansion" || Instance != null) return;
            // A dedicated server has no ears: no clock is made there.
            if (Husk.Net.CoopLaunch.IsDedicatedServer) return;
            var o = new GameObject("Grandfather clock (ticking in the library)");
            // Otherwise it would go to the active scene. Here it unloads together with the
            // mansion.
            SceneManager.MoveGameObjectToScene(o, scene);
            o.AddComponent<GrandfatherClock>();
        }

        private void Awake()
        {
            Instance = this;
            tuning = Resources.Load<GrandfatherClockTuning>(GrandfatherClockTuning.ResourcePath);
            // Without an asset, the field defaults of GrandfatherClockTuning apply.
            if (tuning == null) tuning = ScriptableObject.CreateInstance<GrandfatherClockTuning>();
        }

        private void OnDestroy() { if (Instance == this) Instance = null; }

        /// <summary>Find the clock and make the source.</summary>
        public void Find()
        {
            // Cleared first, so a failed search does not keep an old transform.
            clock = null;
            foreach (var root in gameObject.scene.GetRootGameObjects())
            {
                clock = FindNamed(root.transform);
                if (clock != null) break;
            }
            var library = CreatureSteps.Library;
            var clip = library != null ? library.grandfatherClock : null;
            if (clock == null || clip == null)
            {
                // Said, so a clock with nothing to play reads as the bug it is.
                Debug.Log($"[HUSK] Grandfather clock: {(clock == null ? "no clock in the library" : "no ticking recording")}, so it stays silent.");
                return;
            }
            // Made once. Later calls only set the clip and the position again.
            if (source == null)
            {
                var o = new GameObject("Ticking");
                o.transform.SetParent(transform, false);
                source = o.AddComponent<AudioSource>();
                source.loop = true;
                source.playOnAwake = false;
                source.spatialBlend = 1f;
                source.rolloffMode = AudioRolloffMode.Linear;
                source.minDistance = 1f;
                // Linear rolloff from 1 to 1000 m still leaves about 98.5% at 16 m, so the
                // loudness comes almost entirely from gain below.
                source.maxDistance = 1000f;
                source.dopplerLevel = 0f;
                SoundMix.Tag(source, SoundKind.Ambience);
                // Starts silent, and gain fades it up.
                source.volume = 0f;
                muffle = o.AddComponent<AudioLowPassFilter>();
                // 22000 Hz leaves the sound unmuffled until walls are counted.
                muffle.cutoffFrequency = SoundReach.Clear;
            }
            source.clip = clip;
            var bounds = BoundsOf(clock);
            // Inside the face, where the pendulum and the chime are.
            source.transform.position = new Vector3(bounds.center.x, Mathf.Lerp(bounds.min.y, bounds.max.y, 0.75f), bounds.center.z);
        }

        private static Transform FindNamed(Transform t)
        {
            if (t.name == ClockName) return t;
            for (int i = 0; i < t.childCount; i++)
            {
                var found = FindNamed(t.GetChild(i));
                if (found != null) return found;
            }
            return null;
        }

        private static Bounds BoundsOf(Transform t)
        {
            var renderers = t.GetComponentsInChildren<Renderer>();
            // Without renderers: a 1 m box centred 1 m above the clock's pivot.
            if (renderers.Length == 0) return new Bounds(t.position + Vector3.up, Vector3.one);
            var bounds = renderers[0].bounds;
            for (int i = 1; i < renderers.Length; i++) bounds.Encapsulate(renderers[i].bounds);
            return bounds;
        }

        private float cutoff = SoundReach.Clear;

        private void Update()
        {
            if (source == null || source.clip == null)
            {
                // Searches at most every 5 s of unscaled time, so a missing clock or recording
                // does not walk the hierarchy every frame, and it still searches while the game is
                // paused.
                if (Time.unscaledTime < lookAgainAt) return;
                lookAgainAt = Time.unscaledTime + 5f;
                Find();
                if (source == null || source.clip == null) return;
            }
            var listener = Listener();
            if (listener == null) return;

            Vector3 from = source.transform.position;
            Vector3 to = listener.transform.position;
            float distance = Vector3.Distance(from, to);
            // The 1 m margin stops the clock starting and stopping at the edge. gain is zeroed so
            // it fades back in.
            if (distance > tuning.hearingDistance + 1f) { if (source.isPlaying) source.Stop(); gain = 0f; return; }
            // Starts somewhere in the first 90% of the clip so every approach does not begin on
            // the same tick. nextWallCheck = 0 counts the walls at once.
            if (!source.isPlaying) { source.time = UnityEngine.Random.Range(0f, source.clip.length * 0.9f); source.Play(); nextWallCheck = 0f; }

            if (Time.unscaledTime >= nextWallCheck)
            {
                // Walls are counted at most five times a second.
                nextWallCheck = Time.unscaledTime + 0.2f;
                walls = SoundReach.CountWalls(from, to, clock, listener.transform.root, tuning.smallestBlocker);
            }
            // Smoothing that does not depend on frame rate. At 60 fps each frame moves about 12.5%
            // of the way, and about 63% in 1/8 s.
            float step = 1f - Mathf.Exp(-8f * Time.unscaledDeltaTime);
            gain = Mathf.Lerp(gain, SoundReach.Gain(distance, walls, tuning.fullVolumeDistance, tuning.hearingDistance, tuning.wallVolume), step);
            cutoff = Mathf.Lerp(cutoff, SoundReach.Cutoff(walls, tuning.wallCutoff), step);
            source.volume = tuning.volume * gain;
            muffle.cutoffFrequency = cutoff;
        }

        private AudioListener ears;

        private AudioListener Listener()
        {
            // A destroyed listener compares equal to null, so a new one is looked for then.
            if (ears != null && ears.isActiveAndEnabled) return ears;
            ears = null;
            // The first listener that is active and enabled.
            foreach (var l in Object.FindObjectsByType<AudioListener>(FindObjectsSortMode.None))
            {
                if (l.isActiveAndEnabled) { ears = l; break; }
            }
            return ears;
        }
    }

    /// <summary>
    /// How a grandfather clock is heard: its loudness, the distances and the walls.
    /// Loaded from Resources; the defaults below are used when there is no asset.
    /// </summary>
    [CreateAssetMenu(fileName = GrandfatherClockTuning.ResourcePath, menuName = "HUSK/Grandfather Clock Tuning")]
    public class GrandfatherClockTuning : ScriptableObject
    {
        public const string ResourcePath = "GrandfatherClockTuning";

        [Tooltip("How loud the ticking is standing next to the clock (0 to 1). Quiet: a clock, not a hammer.")]
        [Range(0f, 1f)]
        public float volume = 0.3f;

        [Tooltip("Within this many metres it is at full loudness.")]
        [Min(0.1f)]
        public float fullVolumeDistance = 1.5f;

        [Tooltip("Beyond this many metres it cannot be heard at all (the library and the rooms next to it).")]
        [Min(1f)]
        public float hearingDistance = 16f;

        [Tooltip("Each wall, floor or shut door in between multiplies the loudness by this.")]
        [Range(0f, 1f)]
        public float wallVolume = 0.4f;

        [Tooltip("Through one wall the highs are cut above this many hertz (lower again for each wall after).")]
        [Range(200f, 8000f)]
        public float wallCutoff = 1400f;

        [Tooltip("Things smaller than this many metres in every direction (chairs, tables) do not count as walls.")]
        [Min(0.1f)]
        public float smallestBlocker = 1.5f;
    }
}
