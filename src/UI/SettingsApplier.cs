using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;
using Husk.Core;
using Husk.Player;
using Husk.World;

namespace Husk.UI
{
    /// <summary>
    /// Makes the game look and sound the way the settings say it should, as the
    /// settings change: volume, brightness, field of view, anti-aliasing, the
    /// film look and the graphics grade.
    ///
    /// Each part of the film look that its setting switches off is overridden to
    /// zero, which takes away what the scene's own volumes give it too.
    /// </summary>
    public class SettingsApplier : MonoBehaviour
    {
        static SettingsApplier instance;

        // One global volume, its overrides off until a setting turns one on.
        VolumeProfile profile;
        ColorAdjustments colour;
        FilmGrain grain;
        ChromaticAberration aberration;
        Vignette vignette;
        Bloom bloom;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() => instance = null;

        /// <summary>
        /// Made once, before the first scene loads, and kept across scenes.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void MakeOne()
        {
            // A second call keeps the first object.
            if (instance != null) return;
            UnityEngine.GameObject gameObject = new UnityEngine.GameObject("Settings (applied)");
            UnityEngine.Object.DontDestroyOnLoad(gameObject);
            instance = gameObject.AddComponent<SettingsApplier>();
        }

        void Awake()
        {
            profile = ScriptableObject.CreateInstance<VolumeProfile>();
            colour = profile.Add<ColorAdjustments>(false);
            grain = profile.Add<FilmGrain>(false);
            aberration = profile.Add<ChromaticAberration>(false);
            vignette = profile.Add<Vignette>(false);
            bloom = profile.Add<Bloom>(false);
            // Override(0) switches this one on. Bloom is held at zero in every scene, and no
            // setting here turns it back.
            bloom.intensity.Override(0f);

            var volume = gameObject.AddComponent<Volume>();
            volume.isGlobal = true;
            // Priority 100 puts these overrides above scene volumes of lower priority.
            volume.priority = 100;
            volume.sharedProfile = profile;

            SceneManager.sceneLoaded += OnSceneLoaded;
            GameSettings.Changed += ApplyChanged;
            ApplyNow();
        }

        void OnDestroy()
        {
            SceneManager.sceneLoaded -= OnSceneLoaded;
            GameSettings.Changed -= ApplyChanged;
            // The profile was made with CreateInstance, so it is destroyed along with this
            // component.
            if (profile != null) Destroy(profile);
        }

        void OnSceneLoaded(Scene scene, LoadSceneMode mode) => ApplyNow();   // a new scene's view has to be told

        void ApplyChanged() => Apply(false);   // a change made in the settings is animated

        void Update() => GraphicsQuality.Tick();

        void Start() => ApplyNow();       // there may not be a view yet when the scene loads

        /// <summary>Applies the settings again, for when something they are
        /// applied to has changed.</summary>
        public static void Reapply()
        {
            if (instance != null) instance.ApplyNow();
        }

        static PlayerController LocalPlayer()
        {
            foreach (var p in Object.FindObjectsByType<PlayerController>(FindObjectsSortMode.None))
                if (p.enabled) return p;   // the enabled one
            return null;
        }

        /// <summary>Applies without animating.</summary>
        public void ApplyNow() => Apply(true);

        void Apply(bool immediate)
        {
            AudioListener.volume = GameSettings.Volume;

            // Brightness 1.0 is the look the game already has; the slider's low
            // end is darker and the high end lighter, centred on it.
            float b = GameSettings.Brightness;
            // Exposure is set in stops, as log2 of brightness: 2 gives +1, 0.5 gives -1. Within
            // 0.001 of 1, the scene's own exposure stands.
            colour.postExposure.overrideState = Mathf.Abs(b - 1f) > 0.001f;
            colour.postExposure.value = Mathf.Log(b, 2f);

            // The override is on only when the setting is off, and then forces zero. When the
            // setting is on, the scene's volumes decide.
            grain.intensity.overrideState = !GameSettings.FilmGrain;
            grain.intensity.value = 0f;
            aberration.intensity.overrideState = !GameSettings.ChromaticAberration;
            aberration.intensity.value = 0f;
            vignette.intensity.overrideState = !GameSettings.Vignette;
            vignette.intensity.value = 0f;

            var player = LocalPlayer();
            // Without a player, Camera.main gets the anti-aliasing but keeps its field of view.
            Camera cam = player != null ? player.GetComponentInChildren<Camera>() : Camera.main;
            if (cam != null)
            {
                if (player != null) cam.fieldOfView = GameSettings.FieldOfView;   // only the player's own camera takes the field of view
                // 0 is off, 1 is FXAA, and any other value is SMAA.
                cam.GetUniversalAdditionalCameraData().antialiasing =
                    GameSettings.AntiAliasing == 0 ? AntialiasingMode.None :
                    GameSettings.AntiAliasing == 1 ? AntialiasingMode.FastApproximateAntialiasing : AntialiasingMode.SubpixelMorphologicalAntiAliasing;
            }

            // Everything one grade of graphics means.
            GraphicsQuality.Apply(GameSettings.Graphics, player != null ? cam : null, immediate);

            // The lights of carried flames follow the soft-shadows setting.
            foreach (var flame in Object.FindObjectsByType<Husk.Lighter.LighterFlame>(FindObjectsSortMode.None))
                foreach (var lamp in flame.GetComponentsInChildren<Light>(true))
                    if (lamp.shadows != LightShadows.None)
                        lamp.shadows = GameSettings.SoftShadows ? LightShadows.Soft : LightShadows.Hard;
        }
    }
}
