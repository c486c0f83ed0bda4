using UnityEngine;

namespace Husk.Audio
{
    /// <summary>
    /// Where the repair and the take-off are heard: the clicking while the
    /// pilot works, the start of the engine, and the plane going. Tool
    /// clicks are counted, each played once.
    ///
    /// The cues are the sound library's: placed where the plane is, out
    /// loud, or the cabin's own (dimmer and nearer) for whoever is aboard.
    /// </summary>
    public static class PlaneSounds
    {
        static PlaneSoundRunner runner;

        // The runner must not outlive the session it played into.
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() => runner = null;

        // The plane's cues are the ambience pipeline's assets: the same asset
        // that holds everything else, reached through the director.
        internal static SoundLibrary Library
        {
            get
            {
                // Searched for on every call; the runner keeps its own copy while a repair is
                // held.
                var director = Object.FindAnyObjectByType<AmbienceDirector>();
                return director != null ? director.Library : null;
            }
        }

        static PlaneSoundRunner Runner
        {
            get
            {
                // A destroyed runner compares equal to null and is made again.
                if (runner == null)
                {
                    var go = new GameObject("Plane Sounds");
                    Object.DontDestroyOnLoad(go);
                    runner = go.AddComponent<PlaneSoundRunner>();
                }
                return runner;
            }
        }

        /// <summary>True while the repair loop is playing.</summary>
        public static bool IsRepairing => runner != null && runner.Repairing;

        /// <summary>How many short tool clicks have been made for it (tests read this).</summary>
        public static int ToolSounds => runner != null ? runner.ToolSounds : 0;

        /// <summary>A part fitted in: the small metallic click, near where the
        /// plane is (the same place for the owner's own and the teammates').</summary>
        public static void PartFitted(Vector3 at)
        {
            var sounds = Library;
            var clip = sounds != null ? SoundLibrary.Pick(sounds.planeClicks) : null;
            // A part click plays at 0.8 volume and pitch 0.96 to 1.04, and is heard out to 30 m.
            if (clip != null) OneShotAudio.Play(clip, at, 0.8f, Random.Range(0.96f, 1.04f), maxDistance: 30f);
        }

        /// <summary>A hand is on the repair: the cue plays while it is held,
        /// placed where the plane is.</summary>
        public static void RepairHeld(bool held, Vector3 at)
        {
            // Stopping with no runner does nothing, so a stop never creates the runner object.
            if (!held && runner == null) return;
            Runner.SetRepairing(held, at);
        }

        /// <summary>The plane has been repaired: the delivered cue, where it is.
        /// The engine's turn is the watcher's, a beat after delivery.</summary>
        public static void RepairFinished(Vector3 at)
        {
            if (runner != null) runner.SetRepairing(false, at);
            var library = Library;
            var chime = library != null ? SoundLibrary.Pick(library.planeClicks) : null;
            // The same click pool, pitched lower at 0.8 and played at full volume, heard out to 45
            // m.
            if (chime != null) OneShotAudio.Play(chime, at, 1f, 0.8f, maxDistance: 45f);
        }

        /// <summary>The sound of the engine starting, where the plane is —
        /// from the cabin when the hearer is aboard. Returns its length.</summary>
        public static float EngineStart(Vector3 at, bool aboard)
        {
            var library = Library;
            // No library reads as a zero-length cue.
            if (library == null) return 0f;
            return Cabin(library.planeEngineStart, at, aboard);
        }

        /// <summary>The take-off: the plane flying out, where it is — from the
        /// cabin when the hearer is aboard. Returns its length.</summary>
        public static float FlyOut(Vector3 at, bool aboard)
        {
            var library = Library;
            if (library == null) return 0f;
            return Cabin(library.planeFlyOut, at, aboard);
        }

        static float Cabin(AudioClip clip, Vector3 at, bool aboard)
        {
            // Aboard, it plays flat (spatial 0) at 0.7 volume out to 50 m. Outside, it is placed
            // at 0.9 volume and heard out to 350 m.
            if (clip == null) return 0f;
            // The same clip, the cabin's own sound: dimmer, nearer, not full
            // space — a player aboard is not a person at the hatch.
            if (aboard) OneShotAudio.Play(clip, at, 0.7f, 1f, maxDistance: 50f, spatial: 0f);
            else OneShotAudio.Play(clip, at, 0.9f, 1f, maxDistance: 350f);
            return clip.length;
        }
    }

    internal class PlaneSoundRunner : MonoBehaviour
    {
        /// <summary>Whether the repair loop is playing.</summary>
        public bool Repairing { get; private set; }

        /// <summary>How many short tool clicks have been made for it (tests read this).</summary>
        public int ToolSounds { get; private set; }

        Vector3 at;
        float nextAt;
        AudioClip last;
        SoundLibrary library;

        /// <summary>Turns the repair loop on or off. The library is fetched
        /// when the click starts: the ambience pipeline's own object, so a
        /// click before it exists has nothing to play.</summary>
        public void SetRepairing(bool on, Vector3 where)
        {
            // Only a fresh hold fetches the library and clicks at once. A library missing then
            // stays missing until the next hold.
            if (on && !Repairing)
            {
                library = PlaneSounds.Library;
                nextAt = Time.time;
            }
            Repairing = on;
            // The place is updated even when turning off.
            at = where;
        }

        void Update()
        {
            // The tool's own clicks, a beat apart, from a small cloud around the plane.
            if (!Repairing || library == null || Time.time < nextAt) return;
            var clips = library.planeTools;
            if (clips == null || clips.Length == 0) return;
            var pick = clips[Random.Range(0, clips.Length)];
            // No clip plays twice in a row: a repeat steps to the next index, wrapping from the
            // last to 0.
            if (pick == last && clips.Length > 1) pick = clips[(System.Array.IndexOf(clips, pick) + 1) % clips.Length];
            last = pick;
            // The offsets are up to 0.8 m either way across, and 0.3 to 1.4 m up.
            var where = at + new Vector3(Random.Range(-0.8f, 0.8f), Random.Range(0.3f, 1.4f), Random.Range(-0.8f, 0.8f));
            OneShotAudio.Play(pick, where, 0.7f, Random.Range(0.93f, 1.07f), maxDistance: 40f);
            // The next click waits half the clip's length plus 0.12 to 0.6 s, or 1.2 to 2.6 s one
            // time in four. A 0.4 s clip gives 0.32 to 0.8 s, or 1.4 to 2.8 s.
            ToolSounds += 1;
            // A short clip, a short beat; sometimes a while of nothing.
            nextAt = Time.time + pick.length * 0.5f + (Random.value < 0.25f
                ? Random.Range(1.2f, 2.6f)
                : Random.Range(0.12f, 0.6f));
        }
    }
}
