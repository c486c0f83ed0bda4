// Stand-in hooks of the audio and rendering areas: their statics go back to the start on StandIn.Engine.Reset().
using UnityEngine;

namespace StandIn
{
    static class RenderAreaReset
    {
#pragma warning disable CA2255 // the stand-in registers its reset when the assembly loads
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Register() => Engine.OnReset += Reset;
#pragma warning restore CA2255

        static void Reset()
        {
            AudioListener.ResetState();
            Microphone.ResetState();
            Shader.ResetState();
            RenderTexture.ResetState();
            QualitySettings.ResetState();
            RenderSettings.ResetState();
            UnityEngine.Rendering.RenderPipelineManager.ResetState();
            UnityEngine.Rendering.Universal.UniversalRenderPipeline.ResetState();
        }
    }
}
