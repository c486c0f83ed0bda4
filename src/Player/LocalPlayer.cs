using Husk.Lighter;
using Husk.Net;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Husk.Player
{
    /// <summary>
    /// Which of the players in view is the one this machine is controlling.
    ///
    /// Anything that needs "the player" — the lighter, the health, the interactor — asks here
    /// rather than finding one its own way, so that they all agree on whose it is.
    /// </summary>
    public static class LocalPlayer
    {
        static PlayerController cached;
        /// <summary>
        /// -1 means no miss is remembered.
        /// </summary>
        static float missedAt = -1;
        static int missedScene = -1;

        /// <summary>
        /// How long a miss is remembered, in real time. Long enough that a hundred things asking,
        /// each frame, for the person who is not here do not walk the scene a hundred times — and
        /// short enough that when someone does arrive, nothing goes without them for long.
        /// </summary>
        const float RememberMissSeconds = 0.25f;

        /// <summary>
        /// Reset before every run. Without this a test that kills its own player leaves that player
        /// here, and the next suite's walk goes straight for a body that has already been destroyed.
        /// Editor playmode runs one test after another in the same domain.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            cached = null;
            missedAt = -1;
            missedScene = -1;
        }

        /// <summary>
        /// The one this machine is driving, or the only one there is.
        ///
        /// The walk runs at most once every <see cref="RememberMissSeconds"/> in the same scene, and
        /// not at all on a dedicated server, where there is no controller to find. Between walks it
        /// answers from memory, so a body that should be there and is not costs one walk, not a walk
        /// per caller per frame.
        /// </summary>
        public static PlayerController Controller
        {
            get
            {
                // Unity's null test also drops a destroyed player, and a disabled one is dropped
                // too.
                if (cached != null && cached.isActiveAndEnabled) return cached;
                cached = null;

                if (CoopLaunch.IsDedicatedServer) return null;

                var scene = SceneManager.GetActiveScene().handle;
                // A change of scene forgets the miss, so a new scene is searched at once.
                if (missedAt >= 0 && scene == missedScene
                    && Time.realtimeSinceStartup - missedAt < RememberMissSeconds) return null;

                // With more than one active player, which one is found first is not set by any
                // sort order.
                foreach (var p in Object.FindObjectsByType<PlayerController>(FindObjectsSortMode.None))
                {
                    if (!p.isActiveAndEnabled) continue;
                    cached = p;
                    break;
                }
                if (cached == null)
                {
                    missedAt = Time.realtimeSinceStartup;
                    missedScene = scene;
                }
                else missedAt = -1;
                return cached;
            }
        }

        /// <summary>
        /// The lighter may be on a child and inactive, and is still found.
        /// </summary>
        public static LighterController Lighter => Get<LighterController>(true);
        public static PlayerHealth Health => Get<PlayerHealth>();
        public static PlayerInteractor Interactor => Get<PlayerInteractor>();

        static T Get<T>(bool inChildren = false) where T : Component
        {
            var c = Controller;
            if (c == null) return null;
            return inChildren ? c.GetComponentInChildren<T>(true) : c.GetComponent<T>();
        }
    }
}
