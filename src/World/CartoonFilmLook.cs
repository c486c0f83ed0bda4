using UnityEngine;

namespace Husk.World
{
    /// <summary>
    /// Sends the cartoon-film tuning to the film shaders as globals, once a frame: the print's levels,
    /// the grain, flicker and scratches, the edges and the blob shadow. Drawings step at the tuning's
    /// rate, so the world stays smooth and only the drawing changes.
    /// </summary>
    public class CartoonFilmLook : MonoBehaviour
    {
        /// <summary>Which drawing this frame is. The walk reads this too, when it steps in drawings.</summary>
        public static int Drawing(CartoonFilmTuning t)
        {
            // At 12 drawings a second, 2.5 s in is drawing 30. The floor of 1 keeps the number
            // counting even if the asset's rate is zero.
            return Mathf.FloorToInt(Time.time * Mathf.Max(1f, t.drawingsPerSecond));
        }

        void OnEnable() { Push(); }

        void LateUpdate() { Push(); }

        /// <summary>Sends the current tuning to the film shaders (once a frame is enough).</summary>
        public static void Push()
        {
            // OnEnable, LateUpdate and any outside caller share this guard, so only the first call
            // in a frame sends anything.
            if (pushedFrame == Time.frameCount) return;
            pushedFrame = Time.frameCount;
            var t = CartoonFilmTuning.Current;

            Shader.SetGlobalVector(Levels, new Vector4(t.black, t.white, t.contrast, t.hazeShare));
            // The drawing number wraps below 100000, so the value sent stays small however long
            // the game runs.
            Shader.SetGlobalVector(Grain, new Vector4(t.grain, t.grainSize, t.flicker, Drawing(t) % 100000));
            Shader.SetGlobalVector(Scratch, new Vector4(t.scratches, t.scratchStrength, t.scratchWidth, t.dust));
            Shader.SetGlobalVector(Edge, new Vector4(t.ink, t.inkWidth, t.rim, t.rimWidth));
            // The blob vector gets the same flicker amount as the grain vector.
            Shader.SetGlobalVector(Blob, new Vector4(t.blobDarkness, t.blobSoftness, t.flicker, 0f));
        }

        static readonly int Levels = Shader.PropertyToID("_HuskFilmLevels");
        static readonly int Grain = Shader.PropertyToID("_HuskFilmGrain");
        static readonly int Scratch = Shader.PropertyToID("_HuskFilmScratch");
        static readonly int Edge = Shader.PropertyToID("_HuskFilmEdge");
        static readonly int Blob = Shader.PropertyToID("_HuskFilmBlob");

        static int pushedFrame = -1;

        /// <summary>
        /// This runs at subsystem registration, so a new play session never matches a stale frame
        /// number and skip its first push.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() { pushedFrame = -1; }
    }
}
