using Husk.Core;
using UnityEngine;

namespace Husk.Net.Steam
{
    /// <summary>
    /// Runs Steamworks' callbacks once a frame on the main thread, then the Steam session's own per-frame work,
    /// and shuts Steam down when the game quits.
    /// </summary>
    [DefaultExecutionOrder(-1000)]
    public class SteamCallbackPump : MonoBehaviour
    {
        /// <summary>
        /// Runs early in the frame because of the execution order -1000, so Steam's callbacks land
        /// before other scripts' Update.
        /// </summary>
        void Update()
        {
            if (!SteamPlatform.Ready) return;
            // Callbacks run before Tick, so Tick sees any state they changed this frame.
            Steamworks.SteamAPI.RunCallbacks();
            SteamSession.Tick();
        }

        void OnApplicationQuit() => SteamPlatform.Stop();
    }
}
