using Husk.Core;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Husk.UI
{
    /// <summary>
    /// Asks after a graphics-API restart whether the settings worked. Ten seconds, then puts the old ones back — a
    /// machine that refuses D3D12 gets the API it was using, by itself, instead of a window nobody could escape.
    /// One popup at a time; it lives on its own little object, so nothing has to find it again afterwards.
    /// </summary>
    public class GraphicsConfirmPrompt : MonoBehaviour
    {
        public static GraphicsConfirmPrompt Instance { get; private set; }

        float deadline;

        /// <summary>
        /// With domain reload off, statics outlive a play session; clearing Instance stops a stale
        /// one from blocking Show.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() => Instance = null;

        /// <summary>Ask now, once: a second call while the prompt is up does nothing.</summary>
        public static void Show()
        {
            if (Instance != null) return;
            var go = new GameObject("Graphics: keep these settings?");
            DontDestroyOnLoad(go);
            Instance = go.AddComponent<GraphicsConfirmPrompt>();
        }

        /// <summary>
        /// Unscaled time, so the ten seconds still run out while the game is paused.
        /// </summary>
        void Awake() => deadline = Time.unscaledTime + GraphicsStaging.ConfirmSeconds;

        /// <summary>
        /// Rounds up: 9.2 seconds left reads 10, and past the deadline it stays at 0.
        /// </summary>
        public int SecondsLeft => Mathf.Max(0, Mathf.CeilToInt(deadline - Time.unscaledTime));

        void Update()
        {
            switch (ConfirmPopup.Read())
            {
                case ConfirmPopup.Answer.Keep:
                    GraphicsStaging.KeepApi();
                    Close();
                    return;
                case ConfirmPopup.Answer.Revert:
                    Revert();
                    return;
                default:
                    if (Time.unscaledTime >= deadline) Revert();
                    break;
            }
        }

        void Revert()
        {
            // RevertApi runs first, so Wanted is read after the revert.
            GraphicsStaging.RevertApi();
            Close();
            GraphicsApiLauncher.Restart(GraphicsApiLauncher.Wanted);
        }

        void Close()
        {
            if (Instance == this) Instance = null;
            Destroy(gameObject);
        }

        void OnGUI()
        {
            // Lower depth draws on top, so -1000 keeps this prompt over the hint banner at -4.
            GUI.depth = -1000;
            ConfirmPopup.Draw(
                Texts.F("Started with {0}. Keep these settings?",
                    GraphicsApi.NameOf(SystemInfo.graphicsDeviceType)),
                SecondsLeft);
        }
    }
}
