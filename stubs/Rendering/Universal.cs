// Stand-ins for UnityEngine.Rendering.Universal: the pipeline asset and the per-camera and per-light data hold their
// settings; the post-processing volume components keep their parameters.
using UnityEngine.Rendering;

namespace UnityEngine.Rendering.Universal
{
    public enum AntialiasingMode { None, FastApproximateAntialiasing, SubpixelMorphologicalAntiAliasing, TemporalAntiAliasing }
    public enum AntialiasingQuality { Low, Medium, High }
    public enum CameraRenderType { Base, Overlay }
    public enum CameraOverrideOption { Off, On, UsePipelineSettings }
    public enum ShadowResolution { _256 = 256, _512 = 512, _1024 = 1024, _2048 = 2048, _4096 = 4096 }

    public partial class UniversalRenderPipelineAsset : RenderPipelineAsset
    {
        /// <summary>
        /// The setters here keep whatever value they are given, unlike URP, where renderScale is
        /// clamped to between 0.1 and 2 and shadowDistance to no less than 0.
        /// </summary>
        public float renderScale { get; set; } = 1f;
        public int additionalLightsShadowmapResolution { get; set; } = 2048;
        public int mainLightShadowmapResolution { get; set; } = 2048;
        public float shadowDistance { get; set; } = 50f;
        public int msaaSampleCount { get; set; } = 1;
        public bool supportsHDR { get; set; } = true;
        public int maxAdditionalLightsCount { get; set; } = 4;
        public int shadowCascadeCount { get; set; } = 1;
    }

    public sealed partial class UniversalRenderPipeline
    {
        // The pipeline asset in use: the quality level's, else one made on first use so settings hold.
        public static UniversalRenderPipelineAsset asset
        {
            get
            {
                // Only the quality level's asset is looked at. URP's asset falls back to the
                // GraphicsSettings default pipeline and gives null when neither is a URP asset,
                // whereas this stub makes and keeps its own.
                if (QualitySettings.renderPipeline is UniversalRenderPipelineAsset own) return own;
                if (made == null) made = ScriptableObject.CreateInstance<UniversalRenderPipelineAsset>();
                return made;
            }
        }
        static UniversalRenderPipelineAsset made;
        internal static void ResetState() => made = null;
    }

    public partial class UniversalAdditionalCameraData : MonoBehaviour
    {
        public AntialiasingMode antialiasing { get; set; }
        public AntialiasingQuality antialiasingQuality { get; set; } = AntialiasingQuality.High;
        public bool dithering { get; set; }
        public bool renderPostProcessing { get; set; }
        public bool renderShadows { get; set; } = true;
        public LayerMask volumeLayerMask { get; set; } = 1;
        public Transform volumeTrigger { get; set; }
        public CameraRenderType renderType { get; set; }
        public CameraOverrideOption requiresDepthOption { get; set; } = CameraOverrideOption.UsePipelineSettings;
        public CameraOverrideOption requiresColorOption { get; set; } = CameraOverrideOption.UsePipelineSettings;
        public bool stopNaN { get; set; }
    }

    public partial class UniversalAdditionalLightData : MonoBehaviour
    {
        public RenderingLayerMask renderingLayers { get; set; } = (RenderingLayerMask)1u;
        public bool usePipelineSettings { get; set; } = true;
    }

    public static partial class CameraExtensions
    {
        public static UniversalAdditionalCameraData GetUniversalAdditionalCameraData(this Camera camera)
        {
            var data = camera.GetComponent<UniversalAdditionalCameraData>();
            return data != null ? data : camera.gameObject.AddComponent<UniversalAdditionalCameraData>();
        }
    }

    public sealed partial class Bloom : VolumeComponent
    {
        public MinFloatParameter threshold = new MinFloatParameter(0.9f, 0f);
        public MinFloatParameter intensity = new MinFloatParameter(0f, 0f);
        public ClampedFloatParameter scatter = new ClampedFloatParameter(0.7f, 0f, 1f);
        public ColorParameter tint = new ColorParameter(Color.white);
    }

    public sealed partial class Vignette : VolumeComponent
    {
        public ColorParameter color = new ColorParameter(Color.black);
        public Vector2Parameter center = new Vector2Parameter(new Vector2(0.5f, 0.5f));
        public ClampedFloatParameter intensity = new ClampedFloatParameter(0f, 0f, 1f);
        public ClampedFloatParameter smoothness = new ClampedFloatParameter(0.2f, 0.01f, 1f);
        public BoolParameter rounded = new BoolParameter(false);
    }

    public sealed partial class FilmGrain : VolumeComponent
    {
        public ClampedFloatParameter intensity = new ClampedFloatParameter(0f, 0f, 1f);
        public ClampedFloatParameter response = new ClampedFloatParameter(0.8f, 0f, 1f);
    }

    public sealed partial class ChromaticAberration : VolumeComponent
    {
        public ClampedFloatParameter intensity = new ClampedFloatParameter(0f, 0f, 1f);
    }

    public sealed partial class ColorAdjustments : VolumeComponent
    {
        public FloatParameter postExposure = new FloatParameter(0f);
        public ClampedFloatParameter contrast = new ClampedFloatParameter(0f, -100f, 100f);
        public ColorParameter colorFilter = new ColorParameter(Color.white);
        public ClampedFloatParameter hueShift = new ClampedFloatParameter(0f, -180f, 180f);
        public ClampedFloatParameter saturation = new ClampedFloatParameter(0f, -100f, 100f);
    }
}
