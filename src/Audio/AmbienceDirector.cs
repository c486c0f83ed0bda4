using System.Collections;
using Husk.Core;
using Husk.World;
using UnityEngine;

namespace Husk.Audio
{
    // Beds and air, all of it listed in SoundLibrary. Wind that crossfades between two
    // sources at different pitches so the loop never betrays itself, a room tone that
    // is always slightly there, and a drone that rises and lowers its pitch with tension.
    //
    // Gusts of corn happen at the WINDOWS nearest the player.
    public class AmbienceDirector : MonoBehaviour
    {
        [SerializeField] SoundLibrary library;
        [Range(0f, 1f)] [SerializeField] float windVolume = 0.22f;
        [Range(0f, 1f)] [SerializeField] float roomToneVolume = 0.1f;
        [Range(0f, 1f)] [SerializeField] float droneVolume = 0.3f;
        [Tooltip("Seconds between rustles of corn at a window, shortest and longest.")]
        [SerializeField] Vector2 rustleEverySeconds = new Vector2(9f, 24f);

        public SoundLibrary Library => library;

        AudioSource windA, windB, roomTone, drone;
        float windSwapAt;
        bool windOnA = true;
        float nextRustleAt;
        float duckUntil;
        WindowMarker[] windows;
        Transform listener;

        float master = 1f;
        ZoneAmbience zones;

        // How tense things are, 0 nothing to 1 you are almost onto something.
        // Anything may set it; the drone eases toward it.
        public float Tension { get; set; }

        public bool IsDucked => Time.unscaledTime < duckUntil;

        public float Master => master;

        // The per-zone layer machinery.
        public ZoneAmbience Zones => zones;

        void Start()
        {
            windA = Loop("Wind A");
            windB = Loop("Wind B");
            roomTone = Loop("Room Tone");
            drone = Loop("Tension Drone");
            roomTone.clip = ProceduralAudio.RoomToneLoop("RoomTone", 501);
            drone.clip = ProceduralAudio.DroneLoop("Drone");
            roomTone.Play();
            drone.Play();
            windSwapAt = Time.time + 12f;
            // Begin loading the clips now, so the wind can start the moment one is ready.
            if (library != null && library.wind != null)
                foreach (var w in library.wind)
                    if (w != null && w.loadState == UnityEngine.AudioDataLoadState.Unloaded) w.LoadAudioData();
            if (library != null && library.leaves != null)
                foreach (var w in library.leaves)
                    if (w != null && w.loadState == UnityEngine.AudioDataLoadState.Unloaded) w.LoadAudioData();
            // If no wind clip is loaded yet, treat B as current and retry in half a second. The
            // retry then starts A, and success flips back to A.
            if (!StartWind(windA)) { windOnA = false; windSwapAt = Time.time + 0.5f; }
            nextRustleAt = Time.time + Random.Range(4f, 10f);
            windows = FindObjectsByType<WindowMarker>(FindObjectsSortMode.None);
            if (Camera.main != null) listener = Camera.main.transform;

            zones = gameObject.AddComponent<ZoneAmbience>();
            zones.Setup(this, library);
        }

        AudioSource Loop(string name)
        {
            var host = new GameObject(name);
            host.transform.SetParent(transform, false);
            var audio = host.AddComponent<AudioSource>();
            SoundMix.Tag(audio, SoundKind.Ambience);
            audio.loop = true;
            audio.playOnAwake = false;
            audio.spatialBlend = 0f;
            audio.volume = 0f;
            return audio;
        }

        public int WindSwaps { get; private set; }
        public double LongestUpdateMs { get; private set; }

        public void SwapWindNowForTests() { windSwapAt = Time.time; }
        public void ResetLongestUpdateForTests() { LongestUpdateMs = 0d; }

        /// <summary>
        /// Picks uniformly among loaded clips other than the one playing: the k-th candidate
        /// replaces the choice with chance 1/k, e.g. three candidates end at 1/3 each. If only the
        /// playing clip is loaded, it is reused. Unloaded clips are asked to load, for next time.
        /// </summary>
        AudioClip LoadedWind(AudioClip playing)
        {
            if (library == null || library.wind == null) return null;
            AudioClip fallback = null;
            int candidates = 0;
            foreach (var c in library.wind)
            {
                if (c == null) continue;
                if (c.loadState == UnityEngine.AudioDataLoadState.Unloaded) c.LoadAudioData();
                if (c.loadState != UnityEngine.AudioDataLoadState.Loaded) continue;
                if (fallback == null) fallback = c;
                if (c == playing) continue;
                candidates++;
                if (UnityEngine.Random.Range(0, candidates) == 0) fallback = c;
            }
            return fallback;
        }

        bool StartWind(AudioSource source)
        {
            // Passes the other source's clip so the incoming wind differs from the one still
            // fading out.
            var otherClip = source == windA ? windB : windA;
            var clip = LoadedWind(otherClip != null ? otherClip.clip : null);
            if (clip == null) return false;
            WindSwaps++;
            source.clip = clip;
            source.time = UnityEngine.Random.Range(0f, clip.length * 0.3f);
            source.pitch = UnityEngine.Random.Range(0.90f, 1.05f);
            source.Play();
            // Schedules the next swap about 9 s before this clip would run out, held to 5..20 s.
            // E.g. a 40 s clip started at 6 s with pitch 0.95 runs out in about 35.8 s; minus 9
            // that is 26.8, clamped to 20.
            float runoutSeconds = (clip.length - source.time) / source.pitch;
            windSwapAt = Time.time + Mathf.Clamp(runoutSeconds - 9f, 5f, 20f);
            return true;
        }

        // A sting passes and the bed should get out of the way.
        public void Duck(float seconds)
        {
            // Max means a shorter duck never cuts a longer one short. Unscaled time keeps it
            // running when timeScale changes.
            duckUntil = Mathf.Max(duckUntil, Time.unscaledTime + seconds);
        }

        void Update()
        {
            long start = System.Diagnostics.Stopwatch.GetTimestamp();
            using (FrameSpikeLog.Timed("AmbienceDirector.Update")) UpdateTimed();
            // Stopwatch ticks to milliseconds.
            double elapsed = (System.Diagnostics.Stopwatch.GetTimestamp() - start) * 1000d / System.Diagnostics.Stopwatch.Frequency;
            if (elapsed > LongestUpdateMs) LongestUpdateMs = elapsed;
        }

        void UpdateTimed()
        {
            bool aftermath = IsDucked
                || (GameManager.Instance != null && (GameManager.Instance.State == GameState.Dead
                    || GameManager.Instance.State == GameState.Won));
            // The beds go when the run does, so the rooms can answer with the screen
            // for a few seconds instead of being buried under the corridor's wind.
            master = Mathf.MoveTowards(master, aftermath ? 0f : 1f, Time.unscaledDeltaTime * (aftermath ? 6f : 0.5f));

            if (Time.time >= windSwapAt)
            {
                windSwapAt = Time.time + 12f;
                if (StartWind(windOnA ? windB : windA)) windOnA = !windOnA;
                else windSwapAt = Time.time + 1f;
            }
            // Fade the outgoing wind to silence but let its last word finish.
            var windFadeStep = Time.deltaTime * 0.12f;
            float zoneWind = (zones != null ? zones.WindShare : 1f);
            // Below half master the step is 1, so the wind snaps to its target. Otherwise it moves
            // 0.12 per second, e.g. 0.22 takes about 1.8 s.
            windA.volume = Mathf.MoveTowards(windA.volume, (windOnA ? windVolume * zoneWind : 0f) * master,
                                             master < 0.5f ? 1f : windFadeStep);
            windB.volume = Mathf.MoveTowards(windB.volume, (windOnA ? 0f : windVolume * zoneWind) * master,
                                             master < 0.5f ? 1f : windFadeStep);
            var outgoing = windOnA ? windB : windA;
            // The outgoing source is stopped only once it has faded to silence.
            if (outgoing.isPlaying && outgoing.volume <= 0.0001f) outgoing.Stop();

            roomTone.volume = roomToneVolume * master;
            // Through the aftermath the drone leaves with everything else instead of
            // playing over it.
            float droneTarget = Mathf.Clamp01((Tension - 0.25f) / 0.75f) * droneVolume * master;
            drone.volume = Mathf.MoveTowards(drone.volume, droneTarget,
                                             Time.deltaTime * 0.08f + (master < 0.5f ? 1f : 0f));
            drone.pitch = Mathf.Lerp(1f, 0.92f, Tension);

            // The timer is not advanced while ducked, so a due rustle plays as soon as the duck
            // ends.
            if (GameManager.IsPlaying && !IsDucked && Time.time >= nextRustleAt)
            {
                nextRustleAt = Time.time + Random.Range(rustleEverySeconds.x, rustleEverySeconds.y);
                RustleAtAWindow(0.5f);
            }
        }

        // A gust and corn at a window, from one of the windows nearest the player.
        // Returns where it was, or null if there is nothing to play or no window.
        public Vector3? RustleAtAWindow(float volume)
        {
            // One of the three nearest windows within 14 units.
            var window = NearestWindow(14f, 3);
            var clip = library != null ? SoundLibrary.Pick(library.leaves) : null;
            if (window == null || clip == null) return null;
            // Not loaded yet: start loading it and skip this rustle.
            if (clip.loadState != AudioDataLoadState.Loaded)
            {
                clip.LoadAudioData();
                return null;
            }
            var audio = OneShotAudio.Play(clip, window.transform.position,
                                          volume, UnityEngine.Random.Range(0.85f, 1.1f),
                                          18f, 2600f, 1f, SoundKind.Ambience);
            if (audio == null) return null;
            // Starts early enough to leave 4.5 s of clip (the gust is at most 3.5 s). Clips
            // shorter than 4.5 s start at 0.
            audio.time = UnityEngine.Random.Range(0f, Mathf.Max(0f, clip.length - 4.5f));
            StartCoroutine(Gust(audio, volume, UnityEngine.Random.Range(2f, 3.5f)));
            return window.transform.position;
        }

        IEnumerator Gust(AudioSource source, float volume, float seconds)
        {
            // 0.35 s fade in and 0.7 s fade out. The null check covers the source being destroyed
            // elsewhere first.
            for (float t = 0f; t < seconds; t += Time.unscaledDeltaTime)
            {
                if (source == null) yield break;
                float fade = Mathf.Min(Mathf.Clamp01(t / 0.35f), Mathf.Clamp01((seconds - t) / 0.7f));
                source.volume = volume * fade;
                yield return null;
            }
            if (source != null) Destroy(source.gameObject);
        }

        // The nearest window within maxDistance of the player, or the nearest few and
        // one of them; null if none are that close.
        public WindowMarker NearestWindow(float maxDistance, int pickAtRandomAmongNearest = 1)
        {
            // The camera may not have existed at Start, so it is looked up again here.
            if (listener == null && Camera.main != null) listener = Camera.main.transform;
            if (windows == null || windows.Length == 0 || listener == null) return null;
            // Sorts a copy so the cached array keeps its found order.
            var sorted = (WindowMarker[])windows.Clone();
            var here = listener.position;
            System.Array.Sort(sorted, (a, b) =>
                (a.transform.position - here).sqrMagnitude.CompareTo((b.transform.position - here).sqrMagnitude));
            int near = 0;
            // The list is sorted, so stopping at the first window beyond maxDistance leaves only
            // in-range windows as candidates.
            while (near < sorted.Length && near < pickAtRandomAmongNearest
                   && Vector3.Distance(sorted[near].transform.position, here) <= maxDistance) near++;
            return near > 0 ? sorted[Random.Range(0, near)] : null;
        }
    }
}
