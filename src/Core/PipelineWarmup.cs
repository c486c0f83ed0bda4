using System.Collections;
using Husk.Core;
using Husk.Lighter;
using Husk.Net;
using Husk.Player;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace Husk.Core
{
    /// <summary>
    /// Draws the house once before anyone can be looking, so the first real view
    /// of a level is not also the one that pays for shader variants, GPU command
    /// buffers and textures.
    ///
    /// Shader variants compile when they are *drawn*, so this has to draw. It
    /// runs once per patch, GPU and driver, one view per frame, with a copy of
    /// the lighter's light so the lit variants are drawn too.
    /// </summary>
    public sealed class PipelineWarmup : MonoBehaviour
    {
        /// <summary>
        /// Holds the Key of the last finished pass; while it matches, the pass is skipped.
        /// </summary>
        const string PrefKey = "husk.warmup.key";

        /// <summary>Patch, GPU and driver: a change in any of them runs it again.</summary>
        static string Key =>
            PatchNotes.Current + "|" + SystemInfo.graphicsDeviceName + "|" + SystemInfo.graphicsDeviceVersion;
        /// <summary>
        /// Each stop is drawn four times, turned 90° apart, so every side of it is seen.
        /// </summary>
        const float ViewsPerStop = 4;

        float progress;
        float startedAt;

        public static bool Running { get; private set; }

        // Statics survive a play session that starts without a domain reload.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() => Running = false;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Hook()
        {
            // Removing before adding keeps a single subscription if Hook runs more than once.
            UnityEngine.SceneManagement.SceneManager.sceneLoaded -= OnSceneLoaded;
            UnityEngine.SceneManagement.SceneManager.sceneLoaded += OnSceneLoaded;
        }

        static void OnSceneLoaded(UnityEngine.SceneManagement.Scene scene,
                                  UnityEngine.SceneManagement.LoadSceneMode mode)
        {
            if (scene.name != GameManager.MansionScene || !Wanted()) return;
            new GameObject("Pipeline Warm-up").AddComponent<PipelineWarmup>();
        }

        static bool HasSwitch(string name)
        {
            foreach (var arg in System.Environment.GetCommandLineArgs())
                if (string.Equals(arg, name, System.StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        static bool Wanted()
        {
            // Never where the picture cannot be seen: the editor, batch mode,
            // a dedicated server or a muted test run.
            if (Application.isEditor || Application.isBatchMode) return false;
            if (Husk.Net.CoopLaunch.IsDedicatedServer || GameSettings.MuteForTests) return false;
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)
                return false;
            if (HasSwitch("-noWarmup")) return false;
            // -noWarmup is checked first, so it wins over -forceWarmup.
            return PlayerPrefs.GetString(PrefKey, "") != Key || HasSwitch("-forceWarmup");
        }

        string message = "";

        IEnumerator Start()
        {
            Running = true;
            startedAt = Time.realtimeSinceStartup;
            message = "Getting the dark ready. This only happens the first time on this PC.";

            // Wait until everyone has joined, so the other players are in the
            // scene and get a view of their own.
            while (GameManager.WaitingForEveryone) yield return null;

            // Waits at most 15 s of unscaled time for the local player.
            float giveUp = Time.unscaledTime + 15f;
            while (LocalPlayer.Controller == null && Time.unscaledTime < giveUp) yield return null;
            var player = LocalPlayer.Controller;
            var main = player != null ? player.GetComponentInChildren<Camera>() : null;
            // Gives up without storing the key, so the next load of the scene tries again.
            if (player == null || main == null)
            {
                Running = false;
                Destroy(gameObject);
                yield break;
            }
            yield return null; // let Awake/OnEnable on the first player settle

            var lighter = player.GetComponentInChildren<LighterController>(true);

            // Frozen for the whole pass, so input does not move the player.
            bool wasEnabled = player.enabled;
            player.enabled = false;
            // Hands too, or a left click inside the window grabs and throws.
            var hands = player.GetComponent<PlayerInteractor>();
            // Remembered so the pass gives back whatever state the hands had, not simply "on".
            bool handsWereEnabled = hands != null && hands.enabled;
            if (hands != null) hands.enabled = false;

            // A camera of our own rather than the player's, drawn on top of it.
            var viewGo = new GameObject("Warm-up camera");
            var cam = viewGo.AddComponent<Camera>();
            cam.CopyFrom(main);
            // One above the player's camera, so this view is drawn after it, on top.
            cam.depth = main.depth + 1;
            cam.tag = "Untagged";
            // One view is not the game. These are what differ between two
            // graphics options, and a pass that misses any of them warms a
            // pipeline the player never gets.
            var src = main.GetUniversalAdditionalCameraData();
            var dst = cam.GetUniversalAdditionalCameraData();
            dst.renderPostProcessing = src.renderPostProcessing;
            dst.antialiasing = src.antialiasing;
            dst.antialiasingQuality = src.antialiasingQuality;
            dst.renderShadows = src.renderShadows;
            dst.volumeLayerMask = src.volumeLayerMask;
            dst.requiresColorOption = src.requiresColorOption;
            dst.requiresDepthOption = src.requiresDepthOption;

            // Null when there is no lighter or it has no light; the pass then draws without one.
            var lamp = CloneLamp(lighter);

            // The tour's spots, plus one in front of each other player, facing them.
            var spots = new System.Collections.Generic.List<(Vector3 pos, float yaw)>();
            foreach (var p in PerfTour.WarmSpots()) spots.Add(p);
            // 2.2 m in front of each other player, with yaw + 180 so the view looks back at them.
            foreach (var np in Object.FindObjectsByType<NetPlayer>(FindObjectsSortMode.None))
                if (!np.IsMine)
                    spots.Add((np.transform.position + np.transform.forward * 2.2f + Vector3.up * 0f,
                               np.transform.eulerAngles.y + 180f));

            // For example, 10 tour spots and 2 other players give 12 stops × 4 = 48 views over 48
            // frames.
            int total = spots.Count * (int)ViewsPerStop, done = 0;
            foreach (var (pos, yaw) in spots)
            for (int i = 0; i < ViewsPerStop; i++)
            {
                // Eye height of 1.6 m, pitched 4° down; yaw steps through +0, +90, +180 and +270.
                cam.transform.SetPositionAndRotation(pos + Vector3.up * 1.6f, Quaternion.Euler(4f, yaw + i * 90f, 0f));
                if (lamp != null)
                    lamp.transform.position = cam.transform.position + cam.transform.forward * 0.1f + Vector3.down * 0.3f;
                // One view per frame: the frame has to render for its variants to compile.
                yield return null;
                // For example, 12 of 48 views gives 0.25 on the bar.
                progress = ++done / (float)total;
            }

            Destroy(viewGo);
            if (lamp != null) Destroy(lamp);
            player.enabled = wasEnabled;
            if (hands != null) hands.enabled = handsWereEnabled;

            // Stored only after a full pass, so a pass cut short runs again next time.
            PlayerPrefs.SetString(PrefKey, Key);
            PlayerPrefs.Save();
            FrameSpikeLog.Mark("pipeline warm-up finished");
            Debug.Log("[HUSK warm-up] " + done + " views drawn in " +
                      (Time.realtimeSinceStartup - startedAt).ToString("0.0") + " s");
            Running = false;
            yield return null;
            Destroy(gameObject);
        }

        /// <summary>
        /// Destroyed partway, for example by a scene change, still clears Running.
        /// </summary>
        void OnDestroy() => Running = false;

        /// <summary>
        /// A copy of the lighter's light, preferring one that casts shadows,
        /// without its children and without any component but the light, so
        /// the pass also draws what that light touches.
        /// </summary>
        static GameObject CloneLamp(LighterController lighter)
        {
            if (lighter == null) return null;
            Light src = null;
            foreach (var l in lighter.GetComponentsInChildren<Light>(true))
                if (src == null || (l.shadows != LightShadows.None && src.shadows == LightShadows.None)) src = l;
            if (src == null) return null;

            var go = Object.Instantiate(src.gameObject);
            go.name = "Warm-up lamp";
            foreach (Transform t in go.transform) Destroy(t.gameObject);
            foreach (var c in go.GetComponents<Component>())
                if (!(c is Transform) && !(c is Light) && !(c is UniversalAdditionalLightData)) Destroy(c);
            go.transform.SetParent(null, true);
            // The lighter's own light may be off when unlit; the copy is always switched on.
            go.SetActive(true);
            var copyLight = go.GetComponent<Light>();
            copyLight.enabled = true;
            if (copyLight.intensity < 0.5f) copyLight.intensity = 1f; // an uncharged lamp is near-black and is not drawn
            return go;
        }

        void OnGUI()
        {
            if (!Running) return;
            // Drawn above other OnGUI layers, so the black cover hides the views behind it.
            GUI.depth = -10000;
            var prev = GUI.color;
            GUI.color = Color.black;
            GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), Texture2D.whiteTexture);
            GUI.color = new Color(0.78f, 0.72f, 0.6f);
            var style = new GUIStyle(GUI.skin.label)
            {
                alignment = TextAnchor.MiddleCenter,
                fontSize = Mathf.Max(14, Screen.height / 45),
                wordWrap = true,
            };
            GUI.Label(new Rect(Screen.width * 0.2f, Screen.height * 0.42f, Screen.width * 0.6f, Screen.height * 0.1f),
                      Texts.T(message), style);
            // 30% of the width and 1/300 of the height, at least 3 px; 1080 px gives 3.6 px.
            float w = Screen.width * 0.3f, h = Mathf.Max(3, Screen.height / 300f);
            GUI.color = new Color(0.25f, 0.22f, 0.18f);
            GUI.DrawTexture(new Rect((Screen.width - w) * 0.5f, Screen.height * 0.56f, w, h), Texture2D.whiteTexture);
            GUI.color = new Color(0.9f, 0.6f, 0.2f);
            GUI.DrawTexture(new Rect((Screen.width - w) * 0.5f, Screen.height * 0.56f, w * progress, h), Texture2D.whiteTexture);
            GUI.color = prev;
        }
    }
}
