using Husk.Core;

namespace Husk.Core
{
    /// <summary>
    /// Whether the hunt is happening now. Not a new piece of game state: it is exactly these two
    /// readings, gathered into one name.
    /// </summary>
    public static class Hunt
    {
        /// <summary>
        /// Forces the hunt on whatever the plane says. Cleared on entering play mode.
        /// </summary>
        public static bool ForceOn;
        /// <summary>
        /// Runs before any scene loads on entering play mode, so a value forced in the last run
        /// does not carry over.
        /// </summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() { ForceOn = false; }

        public static bool IsOn
        {
            get
            {
                // ForceOn is read first. With no GameManager the hunt is off unless forced.
                return ForceOn || (GameManager.Instance != null && GameManager.Instance.Plane.HuntStarted);
            }
        }
    }
}
