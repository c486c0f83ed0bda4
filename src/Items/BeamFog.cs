using UnityEngine;
using Husk.Core;

namespace Husk.Items
{
    /// <summary>The fog in the beam, a little thinner.
    ///
    /// While the beam is on the scene's fog thins toward a target share of
    /// its own density, and while it is off it comes back. The share is
    /// eased so the horizon does not snap. Only ever <i>thinner</i>: fog that
    /// is off altogether is left alone.</summary>
    public static class BeamFog
    {
        // the fog density the scene was lit with, taken the first time the
        // beam is on; -1 until then
        private static float sceneDensity = -1f;
        // how much of it is left, eased so it does not snap
        private static float share = 1f;

        // Reset on start, and again whenever a scene is loaded on its own.
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            sceneDensity = -1f;
            share = 1f;
            // Removing before adding keeps a single handler however often this runs.
            UnityEngine.SceneManagement.SceneManager.sceneLoaded -= OnSceneLoaded;
            UnityEngine.SceneManagement.SceneManager.sceneLoaded += OnSceneLoaded;
        }

        private static void OnSceneLoaded(UnityEngine.SceneManagement.Scene scene, UnityEngine.SceneManagement.LoadSceneMode mode)
        {
            // Additive loads keep the density already captured. Only a single load starts over.
            if (mode != UnityEngine.SceneManagement.LoadSceneMode.Single) return;
            sceneDensity = -1f;
            share = 1f;
        }

        /// <summary>How much of the fog is left, 0 to 1.</summary>
        public static float Share => share;

        /// <param name="beamOn">Whether the lamp is lit</param>
        /// <param name="target">How much of the fog <i>stays</i> if it is</param>
        public static void Ease(bool beamOn, float target, float seconds, float deltaTime)
        {
            // Fog that is off stays off. Density is neither read nor written.
            if (!RenderSettings.fog) return;
            if (sceneDensity < 0f)
            {
                // The scene's density is captured the first time the beam is on. Until then, off
                // frames change nothing.
                if (!beamOn) return;
                sceneDensity = RenderSettings.fogDensity;
            }
            // a share of the scene's own density, not a per-frame multiply
            float want = beamOn ? Mathf.Clamp01(target) : 1f;
            // share moves by deltaTime over seconds each frame. With seconds at 2, going from 1 to
            // 0.4 takes 1.2 s. Zero or less jumps straight there.
            share = seconds <= 0f ? want : Mathf.MoveTowards(share, want, deltaTime / seconds);
            // Always scaled from the captured density, so repeated frames never compound.
            RenderSettings.fogDensity = sceneDensity * share;
        }

        public static void PutBack()
        {
            // Density is restored only if it was captured. The capture then resets for the next
            // lit beam.
            if (sceneDensity >= 0f) RenderSettings.fogDensity = sceneDensity;
            sceneDensity = -1f;
            share = 1f;
        }
    }
}
