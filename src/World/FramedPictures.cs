using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Husk.World
{
    /// <summary>
    /// Which renderers show the art: those with a material whose name marks it
    /// as a picture (painting, artwork, canvas).
    /// </summary>
    public static class FramedPictures
    {
        static readonly List<Renderer> found = new List<Renderer>();
        static bool searched;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            found.Clear();
            searched = false;
            // Removing before adding keeps a repeated reset from subscribing twice.
            SceneManager.sceneLoaded -= Forget;
            SceneManager.sceneLoaded += Forget;
            SceneManager.sceneUnloaded -= ForgetUnloaded;
            SceneManager.sceneUnloaded += ForgetUnloaded;
        }

        static void Forget(Scene scene, LoadSceneMode mode) => searched = false;
        static void ForgetUnloaded(Scene scene) => searched = false;

        /// <summary>True for a material whose name starts with "painting_" or
        /// contains "artwork" or "canvas".</summary>
        public static bool IsPicture(Material m)
        {
            if (m == null) return false;
            // The test is lower-cased, so "Painting_x" and "OldCanvas" also match.
            var n = m.name.ToLowerInvariant();
            return n.StartsWith("painting_") || n.Contains("artwork") || n.Contains("canvas");
        }

        /// <summary>
        /// The picture renderers, cached and searched again after a scene loads
        /// or unloads; destroyed ones are dropped.
        /// </summary>
        public static IReadOnlyList<Renderer> All
        {
            get
            {
                if (!searched) Refresh();
                // Destroyed Unity objects compare equal to null and are dropped here on every
                // read.
                found.RemoveAll(r => r == null);
                return found;
            }
        }

        public static void Refresh()
        {
            searched = true;
            found.Clear();
            // This overload leaves out inactive objects, so hidden pictures are not found.
            foreach (var r in Object.FindObjectsByType<Renderer>(FindObjectsSortMode.None))
                if (!(r is ParticleSystemRenderer))
                    foreach (var m in r.sharedMaterials)
                    {
                        if (IsPicture(m))
                        {
                            found.Add(r);
                            // Each renderer is added once, however many picture materials it has.
                            break;
                        }
                    }
        }
    }
}
