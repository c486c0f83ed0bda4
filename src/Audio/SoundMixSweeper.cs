using Husk.Core;
using Husk.Net;
using Husk.Net.Voice;
using UnityEngine;

namespace Husk.Audio
{
    // Scales the sounds in the scene that nothing has tagged yet by their kind's slider (Audio/SoundMix; 0.10.5): four
    // times a second it looks for AudioSources with no SoundKindTag and tags them, a player's voice (VoicePlayback,
    // WalkiePlayback) as Own and everything else as Effects, since an unknown sound is better at the player's level than
    // outside it. A source tagged by its own code keeps its kind.
    public class SoundMixSweeper : MonoBehaviour
    {
        static SoundMixSweeper instance;
        float nextLook;

        // How many sources the sweeper has tagged.
        public static int Tagged { get; private set; }

        // Statics are reset at start-up, so entering play mode without a domain reload starts clean.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() { instance = null; Tagged = 0; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Make()
        {
            // Only one sweeper is made per run, and none on a dedicated server.
            if (instance != null || CoopLaunch.IsDedicatedServer) return;
            var holder = new GameObject("Sound Mix Sweeper");
            // The sweeper survives scene loads, because AfterSceneLoad only runs for the first
            // scene.
            DontDestroyOnLoad(holder);
            instance = holder.AddComponent<SoundMixSweeper>();
        }

        void Update()
        {
            // unscaled, so the sweep goes on while the game is paused
            if (Time.unscaledTime < nextLook) return;
            nextLook = Time.unscaledTime + 0.25f;
            // the sweep only tags sources as Effects or Own, so with Effects at full it would change no level and the
            // search for every source is skipped
            if (GameSettings.EffectsVolume >= 0.999f) return;
            // Sources left untagged while Effects was at full get tagged by the first pass after
            // the slider drops.
            SweepNow();
        }

        // One pass: tag every source that has no tag yet. A source added later is tagged by the next pass.
        public static void SweepNow()
        {
            // By default FindObjectsByType skips inactive objects, so a source is tagged only once
            // its object is active.
            foreach (var source in FindObjectsByType<AudioSource>(FindObjectsSortMode.None))
            {
                if (HasTag(source)) continue;
                // Inactive parents count too, so a voice source under a disabled holder is still
                // Own.
                bool voice = source.GetComponentInParent<VoicePlayback>(true) != null || source.GetComponentInParent<WalkiePlayback>(true) != null;
                SoundMix.Tag(source, voice ? SoundKind.Own : SoundKind.Effects);
                Tagged++;
            }
        }

        static bool HasTag(AudioSource source)
        {
            foreach (var found in source.GetComponents<SoundKindTag>())
                if (found.Source == source) return true;
            return false;
        }
    }
}
