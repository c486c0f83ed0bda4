/*
 * Holds the cartoon-film settings as one asset, reached through Current. The first read loads it
 * from Resources and caches it in a static field, so later reads are cheap. CartoonFilmLook.Push
 * reads Current once a frame and packs its print, grain, scratch, edge and blob fields into shader
 * global vectors. Editing the asset's values changes the globals sent from the next push on.
 */
using UnityEngine;

namespace Husk.World
{
    /// <summary>The cartoon-film look, as asset fields: the drawing on twos, the print, the grain and
    /// the scratches, his edges and blob shadow, and the boat.</summary>
    [CreateAssetMenu(menuName = "HUSK/Cartoon Film Tuning", fileName = "CartoonFilmTuning")]
    public class CartoonFilmTuning : ScriptableObject
    {
        /// <summary>
        /// Resources.Load takes this path without an extension, so the asset must be named
        /// CartoonFilmTuning and sit directly in a Resources folder.
        /// </summary>
        public const string ResourcePath = "CartoonFilmTuning";

        /// <summary>
        /// The static cache is shared by every caller and lasts for the whole run, across scene
        /// loads.
        /// </summary>
        static CartoonFilmTuning loaded;

        /// <summary>The project's asset, with built-in defaults if the resource is missing (so a game always has a look).</summary>
        public static CartoonFilmTuning Current
        {
            get
            {
                // Unity's overloaded == treats a destroyed asset as null, so this also reloads
                // after the cached object is destroyed.
                if (loaded == null) loaded = Resources.Load<CartoonFilmTuning>(ResourcePath);
                // The fallback instance carries the field initialisers below as its values.
                // Because it is cached, Resources.Load is not tried again while this instance
                // lives.
                if (loaded == null) loaded = CreateInstance<CartoonFilmTuning>();
                return loaded;
            }
        }

        /// <summary>
        /// CartoonFilmLook.Drawing floors Time.time times this rate, clamped to at least 1 in code.
        /// For example, at 12 and 2.5 seconds the drawing is 30.
        /// </summary>
        [Header("Drawing on twos")]
        [Tooltip("How many times a second he and his boat are drawn anew (12 is a cartoon drawn on twos; the world stays smooth).")]
        [Range(4, 30)] public float drawingsPerSecond = 12f;
        [Tooltip("His place in the world steps with the drawings too, not only his pose.")]
        public bool stepPosition = true;

        /// <summary>
        /// Push sends black, white, contrast and hazeShare, in that order, as the x, y, z and w of
        /// _HuskFilmLevels.
        /// </summary>
        [Header("The print")]
        [Tooltip("The film's black: how dark the darkest grey is (a black body above 0 still reads against the night).")]
        [Range(0f, 0.3f)] public float black = 0.06f;
        [Tooltip("The film's white.")]
        [Range(0.5f, 1f)] public float white = 0.92f;
        [Tooltip("Contrast round the middle grey (1 = as painted).")]
        [Range(0.5f, 2f)] public float contrast = 1.10f;
        [Tooltip("How much the farm's haze takes him far off (1 = as much as everything else).")]
        [Range(0f, 1f)] public float hazeShare = 0.35f;

        /// <summary>
        /// grain, grainSize and flicker fill _HuskFilmGrain x, y and z, with the drawing number mod
        /// 100000 as w. flicker is also sent as _HuskFilmBlob z.
        /// </summary>
        [Header("Grain, flicker, scratches")]
        [Tooltip("How strong the film grain is.")]
        [Range(0f, 0.4f)] public float grain = 0.05f;
        [Tooltip("The size of a grain, in screen pixels.")]
        [Range(1f, 6f)] public float grainSize = 1.5f;
        [Tooltip("How much the brightness flickers from drawing to drawing.")]
        [Range(0f, 0.3f)] public float flicker = 0.07f;
        /// <summary>
        /// scratches, scratchStrength, scratchWidth and dust fill _HuskFilmScratch x to w, in that
        /// order.
        /// </summary>
        [Tooltip("How many lanes across the screen a scratch may run down (about half of them have one each drawing).")]
        [Range(0f, 12f)] public float scratches = 4f;
        [Tooltip("How plain a scratch is.")]
        [Range(0f, 1f)] public float scratchStrength = 0.55f;
        [Tooltip("How wide a scratch is, in screen pixels.")]
        [Range(0.5f, 4f)] public float scratchWidth = 1.2f;
        [Tooltip("Specks of dust: the share of the picture that is a speck in any drawing.")]
        [Range(0f, 0.02f)] public float dust = 0.003f;

        /// <summary>
        /// ink, inkWidth, rim and rimWidth fill _HuskFilmEdge x to w, in that order.
        /// </summary>
        [Header("Edges")]
        [Tooltip("The inked line round his pale parts' edges: how dark.")]
        [Range(0f, 1f)] public float ink = 0.8f;
        [Tooltip("How far in from the edge the ink reaches (0 to 1 of the way the surface turns).")]
        [Range(0.01f, 0.6f)] public float inkWidth = 0.22f;
        [Tooltip("The grey rim on his dark parts' edges, so a black body reads against the night.")]
        [Range(0f, 0.4f)] public float rim = 0.16f;
        [Tooltip("How far in from the edge the rim reaches.")]
        [Range(0.01f, 0.8f)] public float rimWidth = 0.35f;

        /// <summary>
        /// blobDarkness and blobSoftness fill _HuskFilmBlob x and y; Push leaves its w at 0.
        /// </summary>
        [Header("Blob shadow")]
        [Tooltip("How dark the flat shadow under him is.")]
        [Range(0f, 1f)] public float blobDarkness = 0.55f;
        [Tooltip("How soft its edge is (0 hard, 1 soft all the way in).")]
        [Range(0f, 1f)] public float blobSoftness = 0.45f;
        [Tooltip("How wide it is under him (metres), standing on the ground.")]
        [Range(0.2f, 2f)] public float blobSize = 0.75f;
        [Tooltip("It shrinks to this share of its size by the time he is blobFadeHeight metres up (and fades as much).")]
        [Range(0f, 1f)] public float blobHighShare = 0.4f;
        /// <summary>
        /// This is the height, in metres, named by blobHighShare's tooltip, at which the shadow
        /// reaches that share.
        /// </summary>
        [Range(1, 20)] public float blobFadeHeight = 6f;
        [Tooltip("Out under the sky his shadow stretches away from the moon this many times its length (1 = a round blob), as in the owner's mood picture; under a roof it stays round.")]
        [Range(1f, 4f)] public float blobMoonStretch = 2.2f;

        [Header("The boat (WillieBoatLook)")]
        [Tooltip("Turns a second of the paddle wheel while it chugs.")]
        [Range(0f, 4f)] public float wheelTurnsPerSecond = 1.1f;
        [Tooltip("How high the hull bounces as it chugs (metres), and how many bounces a second.")]
        [Range(0f, 0.3f)] public float boatBounce = 0.07f;
        [Range(0f, 8f)] public float boatBouncesPerSecond = 3f;
        [Tooltip("How many puffs of smoke a second from the stack, how far each rises (metres) and how big it grows (metres across).")]
        [Range(0f, 5f)] public float puffsPerSecond = 1.6f;
        [Range(0.2f, 4f)] public float puffRise = 1.5f;
        [Range(0.1f, 2f)] public float puffSize = 0.6f;
    }
}
