/*
 * When enabled and then every frame, in the editor as well as in play, copies a NightTuning asset
 * into shader globals for moon, sky, haze, wind, fog, fog pockets and dense forest regions. It
 * then has NightShadows and NightLamps pack their nearest entries relative to the main camera.
 * Nothing is set while no tuning is assigned. Fixed-length arrays are always sent whole, with a
 * separate count telling shaders how many leading entries are valid. Disabling zeroes those counts
 * and the fog vector.
 */
using UnityEngine;

namespace Husk.World
{
    /// <summary>
    /// Pushes a <see cref="NightTuning"/> into the shader globals the terrain
    /// and sky read, together with the nearest shadow casters and lamps.
    /// </summary>
    [ExecuteAlways]
    public class NightOutside : MonoBehaviour
    {
        [SerializeField] NightTuning tuning;
        public NightTuning Tuning { get { return tuning; } }

        static readonly int MoonDirection = Shader.PropertyToID("_HuskMoonDirection");
        static readonly int MoonColour = Shader.PropertyToID("_HuskMoonColour");
        static readonly int SkyGlow = Shader.PropertyToID("_HuskSkyGlow");
        static readonly int HazeColour = Shader.PropertyToID("_HuskHazeColour");
        static readonly int Haze = Shader.PropertyToID("_HuskHaze");
        static readonly int Wind = Shader.PropertyToID("_HuskWind");
        static readonly int Fog = Shader.PropertyToID("_HuskFog");
        static readonly int FogColour = Shader.PropertyToID("_HuskFogColour");
        static readonly int PocketA = Shader.PropertyToID("_HuskFogPocketA");
        static readonly int PocketB = Shader.PropertyToID("_HuskFogPocketB");
        static readonly int PocketCount = Shader.PropertyToID("_HuskFogPocketCount");
        static readonly int SkyZenith = Shader.PropertyToID("_HuskSkyZenith");
        static readonly int SkyA = Shader.PropertyToID("_HuskSkyA");
        static readonly int SkyB = Shader.PropertyToID("_HuskSkyB");
        static readonly int MoonSky = Shader.PropertyToID("_HuskMoonSky");
        static readonly int MoonDisc = Shader.PropertyToID("_HuskMoonDisc");
        static readonly int DenseRects = Shader.PropertyToID("_HuskDense");
        static readonly int DenseCount = Shader.PropertyToID("_HuskDenseCount");
        static readonly int DenseParams = Shader.PropertyToID("_HuskDenseParams");
        /// <summary>
        /// Reused buffers: entries past the current count keep values from earlier calls and are
        /// excluded only by the count.
        /// </summary>
        static readonly Vector4[] denseRects = new Vector4[4];
        static readonly Vector4[] pocketA = new Vector4[MaxPockets];
        static readonly Vector4[] pocketB = new Vector4[MaxPockets];

        /// <summary>
        /// Quality switches for the fog wisps and the clouds.
        /// </summary>
        public static bool FogWisps = true;
        public static bool Clouds = true;

        const int MaxPockets = 4;

        /// <summary>
        /// Restores both switches at play start, since static fields can outlive a play session.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetQuality()
        {
            FogWisps = true;
            Clouds = true;
        }

        void OnEnable() { Apply(); }

        void Update() { Apply(); }

        public void Apply()
        {
            // With no tuning, the globals keep whatever values they last had.
            if (tuning == null) return;
            Shader.SetGlobalVector(MoonDirection, tuning.MoonDirection);
            Shader.SetGlobalColor(MoonColour, tuning.moonColour);
            Shader.SetGlobalColor(SkyGlow, tuning.skyGlow);
            Shader.SetGlobalColor(HazeColour, tuning.hazeColour);
            Shader.SetGlobalVector(Haze, new Vector4(tuning.hazeThickness,
                tuning.hazeMoonGlow, tuning.groundHeight, 0f));
            Shader.SetGlobalVector(Wind, new Vector4(tuning.swayDistance, tuning.swaySpeed,
                tuning.gustDistance, tuning.gustSpeed));
            // Without wisps, patchiness and drift are sent as zero and the density is scaled by 1
            // - 0.35 × patchiness, so groundFog 0.2 with patchiness 1 becomes 0.13.
            Shader.SetGlobalVector(Fog, FogWisps
                ? new Vector4(tuning.groundFog, tuning.fogHeightFalloff,
                    tuning.fogPatchiness, tuning.fogDrift)
                : new Vector4(tuning.groundFog * (1f - 0.35f * tuning.fogPatchiness),
                              tuning.fogHeightFalloff, 0f, 0f));
            Shader.SetGlobalColor(FogColour, tuning.fogColour);

            // Only the first MaxPockets (four) pockets are sent, and a null array counts as none.
            int pockets = tuning.fogPockets != null ? Mathf.Min(MaxPockets, tuning.fogPockets.Length) : 0;
            for (int i = 0; i < pockets; i++)
            {
                NightTuning.FogPocket p = tuning.fogPockets[i];
                pocketA[i] = new Vector4(p.centre.x, p.centre.y, p.halfSize.x, p.halfSize.y);
                pocketB[i] = new Vector4(p.fade, p.extra, 0f, 0f);
            }
            Shader.SetGlobalVectorArray(PocketA, pocketA);
            Shader.SetGlobalVectorArray(PocketB, pocketB);
            Shader.SetGlobalFloat(PocketCount, pockets);

            int regions = 0;
            var dense = DenseForest.Regions;
            // At most four dense forest rects are sent, each packed as min x, min y, max x, max y.
            for (int i = 0; i < dense.Count && regions < 4; i++)
            {
                Rect r = dense[i];
                denseRects[regions++] = new Vector4(r.xMin, r.yMin, r.xMax, r.yMax);
            }
            Shader.SetGlobalVectorArray(DenseRects, denseRects);
            Shader.SetGlobalFloat(DenseCount, regions);
            Shader.SetGlobalVector(DenseParams, new Vector4(tuning.denseMoonShare,
                tuning.denseSkyShare, tuning.denseFullDepth, tuning.denseHazeShare));

            Shader.SetGlobalColor(SkyZenith, tuning.skyZenith);
            Shader.SetGlobalVector(SkyA, new Vector4(tuning.starBrightness, tuning.starDensity,
                tuning.milkyWay, tuning.skyBrightness));
            // Turning clouds off sends zero cover, and angles set in degrees are converted to
            // radians for the shader.
            Shader.SetGlobalVector(SkyB, new Vector4(Clouds ? tuning.cloudCover : 0f,
                tuning.cloudBrightness, tuning.cloudSpeed, tuning.skyTurn * Mathf.Deg2Rad));
            Shader.SetGlobalVector(MoonSky, new Vector4(tuning.moonSize * Mathf.Deg2Rad,
                tuning.moonGlowSpread * Mathf.Deg2Rad, tuning.moonBrightness, 0f));
            Shader.SetGlobalColor(MoonDisc, tuning.moonDiscColour);

            // Shadow casters and lamps, the nearest to the camera first.
            Camera c = Camera.main;
            // Falls back to this object's position when there is no main camera.
            Vector3 from = c != null ? c.transform.position : transform.position;
            NightShadows.Push(tuning, from);

            NightLamps.Push(tuning, from);
        }

        void OnDisable()
        {
            // These are the count properties that NightLamps and NightShadows set; zeroing them
            // makes shaders treat both arrays as empty.
            Shader.SetGlobalFloat(Shader.PropertyToID("_HuskLampCount"), 0f);
            Shader.SetGlobalFloat(Shader.PropertyToID("_HuskShadowCount"), 0f);
            // Cleared so no material keeps reading stale arrays.
            Shader.SetGlobalFloat(PocketCount, 0f);
            Shader.SetGlobalFloat(DenseCount, 0f);

            Shader.SetGlobalVector(Fog, Vector4.zero);
        }
    }
}
