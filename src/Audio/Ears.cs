using UnityEngine;
using Husk.Net;

namespace Husk.Audio
{
    // Which audio listener is hearing, for mixing that depends on it.
    public static class Ears
    {
        // The first active and enabled listener in the scene, or nothing on a
        // dedicated server.
        public static AudioListener Active()
        {
            // Callers must handle null here.
            if (CoopLaunch.IsDedicatedServer) return null;
            // Sort mode None leaves the order undefined, so when several listeners are enabled,
            // which one is returned is not fixed.
            foreach (var listener in
                Object.FindObjectsByType<AudioListener>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
            {
                if (listener.isActiveAndEnabled) return listener;
            }
            return null;
        }
    }
}
