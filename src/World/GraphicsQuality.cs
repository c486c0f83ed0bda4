using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Rendering.Universal;
using Husk.Core;

namespace Husk.World
{
    /// <summary>
    /// Applies the viewer's graphics choices: the pipeline's own numbers
    /// (renderScale, additional-light shadow map resolution), texture mip limit
    /// and LOD bias, whether grime and clutter show, the corn's reach and
    /// density, and the other world systems' quality switches. The pipeline and
    /// quality values are remembered and put back when the asset changes or
    /// PutBackPipeline is called. Applying can be repeated.
    /// </summary>
    public static class GraphicsQuality
    {
        static UniversalRenderPipelineAsset changedAsset;
        static float originalScale;
        static int originalShadowMap;
        static int originalMipLimit;
        static float originalLodBias;
        static bool qualityChanged;
        static int grimeScene = -1;                 // the scene the lists came from
        static readonly List<Renderer> grimeRenderers = new List<Renderer>();
        static readonly List<Renderer> clutterRenderers = new List<Renderer>();

        // Changing the corn replants it. When not applied immediately the
        // replant waits half a second after the last change.
        static float cornDueAt = -1f;
        static Husk.Core.GraphicsChoices cornWanted;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            grimeScene = -1;
            cornDueAt = -1f;
            grimeRenderers.Clear();
            clutterRenderers.Clear();
        }

        /// <summary>What was last applied, for the settings page's counts.</summary>
        public static GraphicsChoices Applied { get; private set; }

        /// <summary>Putting the remembered values back: the texture mip limit and
        /// LOD bias, and the pipeline asset's render scale and shadow resolution.</summary>
        public static void PutBackPipeline()
        {
            if (qualityChanged)
            {
                QualitySettings.globalTextureMipmapLimit = originalMipLimit;
                QualitySettings.lodBias = originalLodBias;
                qualityChanged = false;
            }
            if (changedAsset == null) return;
            changedAsset.renderScale = originalScale;
            changedAsset.additionalLightsShadowmapResolution = originalShadowMap;
            changedAsset = null;
        }

        public static void Apply(Husk.Core.GraphicsChoices c, Camera eyes,
                                 bool immediate = true)
        {
            // The clamped choices are both applied and stored in Applied.
            c = c.Clamped();
            Applied = c;

            var pipeline = UniversalRenderPipeline.asset;
            if (pipeline != null)
            {
                // On a new pipeline asset, the old one gets its values back first, then this one's
                // originals are recorded. Repeated applies keep the first originals.
                if (changedAsset != pipeline)
                {
                    PutBackPipeline();
                    changedAsset = pipeline;
                    originalScale = pipeline.renderScale;
                    originalShadowMap = pipeline.additionalLightsShadowmapResolution;
                }
                pipeline.renderScale = c.renderScale;
                pipeline.additionalLightsShadowmapResolution = c.ShadowPixels;
            }

            // The mip limit and LOD bias are recorded once and kept until PutBackPipeline, however
            // often Apply runs.
            if (!qualityChanged)
            {
                originalMipLimit = QualitySettings.globalTextureMipmapLimit;
                originalLodBias = QualitySettings.lodBias;
                qualityChanged = true;
            }
            QualitySettings.globalTextureMipmapLimit = c.textureQuality;
            QualitySettings.lodBias = c.LodBias;

            cornWanted = c;
            if (immediate) PlantCorn();
            else cornDueAt = Time.unscaledTime + 0.5f;

            // This gives a share of the designed level. Example: 7 gives 1.0, and 3.5 gives 0.5.
            Husk.Growth.GrowthRenderer.DetailShare = c.houseCornDetail / DesignedHouseCorn;
            Husk.Growth.GrowthRenderer.ShadowShare = c.houseCornShadows / DesignedHouseCorn;
            HouseInteriorRules.OffBeyond = c.interiorDistance;
            NightShadows.Limit = c.moonShadows;
            NightOutside.FogWisps = c.fogQuality > 0;
            NightOutside.Clouds = c.clouds;
            if (eyes != null) eyes.farClipPlane = c.drawDistance;
            // Example: a drawDistance of 225 gives 0.5 far and 0.55 near, the near share being
            // clamped up from 0.5.
            ZoneScatter.LowFarShare = Mathf.Clamp(c.drawDistance / 450f, 0.4f, 1.25f);
            ZoneScatter.LowNearShare = Mathf.Clamp(c.drawDistance / 450f, 0.55f, 1f);
            GatherDetail();
            Show(grimeRenderers, c.grime);
            Show(clutterRenderers, c.clutter);
        }

        /// <summary>Called every frame from the loop: lands a pending corn
        /// change once its time has come.</summary>
        public static void Tick()
        {
            if (cornDueAt >= 0f && Time.unscaledTime >= cornDueAt) PlantCorn();
        }

        static void PlantCorn()
        {
            cornDueAt = -1f;
            var q = cornWanted;
            // Reaches go in as shares of the designed ones. Example: a rich reach of 19 m gives
            // 0.5.
            CornField.SetQuality(q.cornDensity, q.cornRichReach / DesignedRichReach,
                                 q.cornPlainReach / DesignedPlainReach,
                                 q.cornCardReach / DesignedCardReach);
        }

        static void Show(List<Renderer> list, bool on)
        {
            // The loop walks backwards so RemoveAt does not skip the next entry.
            for (var i = list.Count - 1; i >= 0; i--)
            {
                if (list[i] == null) { list.RemoveAt(i); continue; }
                list[i].enabled = on;
            }
        }

        static void GatherDetail()
        {
            var scene = SceneManager.GetActiveScene();
            // The lists are reused while the active scene is the same and something was found. An
            // empty result is gathered again on every Apply.
            if (scene.handle == (SceneHandle)grimeScene && (grimeRenderers.Count > 0 || clutterRenderers.Count > 0)) return;
            grimeScene = (int)scene.handle;
            grimeRenderers.Clear();
            clutterRenderers.Clear();
            // Every renderer under a "Grime: " object, and every renderer under
            // a clutter root, in all loaded scenes.
            for (var k = 0; k < SceneManager.sceneCount; k++)
            {
                var s = SceneManager.GetSceneAt(k);
                if (!s.isLoaded) continue;
                foreach (var root in s.GetRootGameObjects()) Collect(root.transform, false, false);
            }
        }

        static void Collect(Transform t, bool inGrime, bool inClutter)
        {
            var n = t.name;
            inGrime |= n.StartsWith("Grime: ");
            // Once set, a flag carries down to every descendant, so a grime or clutter root hides
            // its whole subtree.
            inClutter |= n == "Clutter" || n == "Clutter (inside the farm buildings)";
            if (inGrime || inClutter)
            {
                var r = t.GetComponent<Renderer>();
                if (r != null) (inGrime ? grimeRenderers : clutterRenderers).Add(r);
            }
            for (var i = 0; i < t.childCount; i++) Collect(t.GetChild(i), inGrime, inClutter);
        }

        // The designed corn reaches in metres, which the reach settings are
        // divided by, and the designed house-corn level, which the house-corn
        // detail and shadow settings are divided by.
        public const float DesignedRichReach = 38f;
        public const float DesignedPlainReach = 62f;
        public const float DesignedCardReach = 95f;
        public const float DesignedHouseCorn = 7f;

        /// <summary>How many grime and clutter renderers were gathered.</summary>
        public static int GrimeCount => grimeRenderers.Count;
        public static int ClutterCount => clutterRenderers.Count;
    }
}
