using System.Collections.Generic;
using Husk.Core;
using Husk.Items;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Husk.Audio
{
    /// <summary>
    /// Every radio prop in the mansion plays the emergency broadcast. Its
    /// volume and muffling depend on the distance and the walls between it
    /// and the listener, and it stops entirely when the listener is past its
    /// tuning's <c>tableHearingDistance</c>.
    ///
    /// The broadcast follows the night's clock of the carried radio when there
    /// is one, so every prop plays the same part of the recording at the same
    /// moment.
    /// </summary>
    public class TableRadios : MonoBehaviour
    {
        /// <summary>The name of the model node on every table radio prop.</summary>
        public const string ModelName = "vintage_radio_transceiver_lo";

        public static TableRadios Instance { get; private set; }

        public int Count => sets.Count;

        public IEnumerable<Vector3> Places
        {
            get
            {
                foreach (var s in sets)
                    if (s.model != null) yield return s.model.position;
            }
        }

        public int Playing
        {
            get
            {
                int playing = 0;
                foreach (var s in sets)
                    if (s.voice != null && s.voice.isPlaying) playing++;
                return playing;
            }
        }

        public float Loudest
        {
            get
            {
                float loudest = 0f;
                foreach (var s in sets)
                    if (s.voice != null && s.voice.isPlaying) loudest = Mathf.Max(loudest, s.voice.volume);
                return loudest;
            }
        }

        public bool HasBroadcast => broadcast != null;

        private Radio carried;
        private RadioTuning tuning;
        private AudioClip broadcast;
        private AudioClip staticLoop;

        // The clock used when there is no carried radio to ask: it counts
        // while the game is playing.
        private double ownClock;
        private bool found;
        private float lookAgainAt;

        // The active listener, looked for twice a second while there is none:
        // the player is brought into the scene after this is.
        private AudioListener ears;
        private float nextEarsLook;

        private static bool hooked;
        private readonly List<Set> sets = new List<Set>();

        // Fresh-at-launch statics: an editor Play-mode run without a domain
        // reload would otherwise keep the Instance from the previous run,
        // pointing at a destroyed object.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            Instance = null;
            hooked = false;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Hook()
        {
            // Keeps the scene-load handler from being added twice.
            if (hooked) return;
            hooked = true;
            SceneManager.sceneLoaded += (scene, mode) => MaybeMake(scene);
            MaybeMake(SceneManager.GetActiveScene());
        }

        private static void MaybeMake(Scene scene)
        {
            if (scene.name != "Mansion" || Instance != null) return;
            // A dedicated server has nobody to hear it.
            if (Net.CoopLaunch.IsDedicatedServer) return;
            var host = new GameObject("Table radios (the emergency broadcast)");
            // New objects go to the active scene. Moving it ties the host to the mansion and makes
            // Find walk that scene.
            SceneManager.MoveGameObjectToScene(host, scene);
            host.AddComponent<TableRadios>();
        }

        private void Awake() => Instance = this;
        private void OnDestroy() { if (Instance == this) Instance = null; }

        /// <summary>Looks for the radio props in this scene again and gives
        /// each one a speaker.</summary>
        public void Find()
        {
            found = true;
            // Old speakers are destroyed first so repeated calls don't stack sources on a model.
            foreach (var set in sets) if (set.voice != null) Destroy(set.voice.gameObject);
            sets.Clear();

            carried = FindAnyObjectByType<Radio>(FindObjectsInactive.Include);
            // Without a carried radio, a tuning with default values is made, a new one on each
            // call.
            tuning = carried != null && carried.Tuning != null ? carried.Tuning : ScriptableObject.CreateInstance<RadioTuning>();
            broadcast = carried != null ? carried.Broadcast : null;
            // Made once; the fixed seed gives the same static every time.
            if (staticLoop == null) staticLoop = ProceduralAudio.RadioStaticLoop("Table radio static", seed: 19);

            // Walks this scene's own hierarchy: every node with the model's
            // name is a prop, at any depth, except under a carried radio.
            var scene = gameObject.scene;
            var pending = new List<Transform>();
            foreach (var root in scene.GetRootGameObjects()) pending.Add(root.transform);
            while (pending.Count > 0)
            {
                var node = pending[pending.Count - 1];
                pending.RemoveAt(pending.Count - 1);
                // A node carrying a Radio is skipped along with everything under it.
                if (node.GetComponent<Radio>() != null) continue;
                // Children of a model node are not walked, so its own speakers are never taken for
                // props.
                if (node.name == ModelName) Add(node);
                else for (int i = 0; i < node.childCount; i++) pending.Add(node.GetChild(i));
            }
            Debug.Log("[HUSK] Table radios playing the emergency broadcast: " + sets.Count + (broadcast == null ? " (no broadcast recording yet: they stay silent)" : "") + ".");
        }

        private void Add(Transform model)
        {
            var prop = model;
            // The prop is the node three parents up, or the topmost parent if the hierarchy is
            // shallower.
            for (int i = 0; i < 3 && prop.parent != null; i++) prop = prop.parent;
            var set = new Set { model = model, prop = prop };

            var on = new GameObject("Broadcast speaker");
            on.transform.SetParent(model, false);
            on.transform.position = model.position + Vector3.up * 0.12f;
            set.voice = MakeSource(on, broadcast, out set.voiceMuffle);
            Subtitles.Follow(set.voice);

            var hiss = new GameObject("Static");
            // A child of the speaker, so static comes from the same point.
            hiss.transform.SetParent(on.transform, false);
            set.hiss = MakeSource(hiss, staticLoop, out set.hissMuffle);
            sets.Add(set);
        }

        private AudioSource MakeSource(GameObject on, AudioClip clip, out AudioLowPassFilter muffle)
        {
            var source = on.AddComponent<AudioSource>();
            source.clip = clip;
            source.loop = true;
            source.playOnAwake = false;
            source.spatialBlend = 1f;
            source.rolloffMode = AudioRolloffMode.Custom;
            // A flat rolloff curve leaves distance falloff to the gain worked out in Update, not
            // to Unity.
            source.SetCustomCurve(AudioSourceCurveType.CustomRolloff, AnimationCurve.Constant(0f, 1f, 1f));
            source.maxDistance = tuning.tableHearingDistance * 2f;
            source.dopplerLevel = 0f;
            // Silent until Update sets a volume.
            source.volume = 0f;
            on.AddComponent<AudioHighPassFilter>().cutoffFrequency = 280f;
            muffle = on.AddComponent<AudioLowPassFilter>();
            muffle.cutoffFrequency = 3600f;
            return source;
        }

        private double Clock => carried != null ? carried.NightTime : ownClock;

        private void Update()
        {
            // Looks for the props once, and while there is no broadcast
            // recording yet, again every five seconds if a radio now has one.
            if (!found || (broadcast == null && Time.unscaledTime >= lookAgainAt))
            {
                lookAgainAt = Time.unscaledTime + 5f;
                // The five-second wait restarts either way. A rescan happens only if a radio now
                // has a recording.
                if (!found || FindAnyObjectByType<Radio>(FindObjectsInactive.Include) is Radio radio && radio.Broadcast != null)
                    Find();
            }
            // Scaled time, and only while the game is playing.
            if (GameManager.IsPlaying) ownClock += Time.deltaTime;
            if (broadcast == null || sets.Count == 0) return;
            var ears = Listener();
            if (ears == null) return;
            // The broadcast in the current language when there is a dub of it.
            var clip = VoiceDub.Pick(broadcast);
            var earsAt = ears.transform.position;
            foreach (var s in sets)
            {
                if (s.model == null || s.voice == null) continue;
                var at = s.voice.transform.position;
                float distance = Vector3.Distance(at, earsAt);
                // Past the hearing distance plus a metre, both sources stop. The gain is reset so
                // the voice fades in from silence when the listener comes back.
                if (distance > tuning.tableHearingDistance + 1f)
                {
                    if (s.voice.isPlaying) { s.voice.Stop(); s.hiss.Stop(); }
                    s.gain = 0f; continue;
                }
                // A change of language swaps the clip and stops the voice. The branch below
                // restarts it at the clock's place.
                if (s.voice.clip != clip) { s.voice.Stop(); s.voice.clip = clip; }
                if (!s.voice.isPlaying)
                {
                    // Starts at the clock's place in the recording, kept 0.05 s short of the end
                    // so the start always falls inside the clip. With a 60 s clip and the clock at
                    // 130 s, it starts at 10 s.
                    s.voice.time = Mathf.Min((float)(Clock % clip.length), clip.length - 0.05f);
                    s.voice.Play();
                    s.hiss.time = Random.Range(0f, Mathf.Max(0f, staticLoop.length - 0.1f));
                    s.hiss.Play();
                    // Forces a wall count on the first playing frame instead of waiting up to 0.2
                    // s.
                    s.nextWallCheck = 0f;
                }
                if (Time.unscaledTime >= s.nextWallCheck)
                {
                    // Walls are counted five times a second, not every frame.
                    s.nextWallCheck = Time.unscaledTime + 0.2f;
                    s.walls = SoundReach.CountWalls(at, earsAt, s.prop, ears.transform.root, tuning.smallestBlocker);
                }
                // Smoothing that does not depend on frame rate: at 60 fps, 1 - e^(-8/60) ≈ 0.125
                // of the way per frame.
                float lerp = 1f - Mathf.Exp(-8f * Time.unscaledDeltaTime);
                s.gain = Mathf.Lerp(s.gain, SoundReach.Gain(distance, s.walls, tuning.tableFullVolumeDistance, tuning.tableHearingDistance, tuning.wallVolume), lerp);
                // Capped at the 3600 Hz set when the speaker is made. Since cutoff starts at
                // 22000, the first frames slide down to it.
                s.cutoff = Mathf.Lerp(s.cutoff, Mathf.Min(3600f, SoundReach.Cutoff(s.walls, tuning.wallCutoff)), lerp);
                s.voice.volume = 1f * tuning.tableVolume * s.gain;
                s.hiss.volume = 1f * tuning.tableVolume * tuning.tableStatic * s.gain;
                s.voiceMuffle.cutoffFrequency = s.hissMuffle.cutoffFrequency = s.cutoff;
                // A voice more than a second out of step with the clock is
                // brought back to where it should be.
                float shouldBe = (float)(Clock % clip.length);
                float off = Mathf.Abs(s.voice.time - shouldBe);
                // The gap is measured both ways round the loop. A voice at 59.5 s that should be
                // at 0.5 s is 1 s apart, not 59 s, so it is left alone.
                if (Mathf.Min(off, clip.length - off) > 1f) s.voice.time = Mathf.Min(shouldBe, clip.length - 0.05f);
            }
        }

        private AudioListener Listener()
        {
            if (ears != null && ears.isActiveAndEnabled) return ears;
            ears = null;
            // At most one search every half second while there is no listener.
            if (Time.unscaledTime < nextEarsLook) return null;
            nextEarsLook = Time.unscaledTime + 0.5f;
            foreach (var found in FindObjectsByType<AudioListener>(FindObjectsSortMode.None))
                if (found.isActiveAndEnabled) { ears = found; break; }
            return ears;
        }

        private class Set
        {
            public Transform model, prop;
            public AudioSource voice, hiss;
            public AudioLowPassFilter voiceMuffle, hissMuffle;
            public int walls;
            public float gain;
            public float cutoff = SoundReach.Clear;
            public float nextWallCheck;
        }
    }
}
