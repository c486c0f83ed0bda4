// Stand-in hooks of the audio and rendering areas: their statics go back to the start on StandIn.Engine.Reset().
using UnityEngine;

namespace StandIn
{
    static class RenderAreaReset
    {
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Register() => Engine.OnReset += Reset;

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
