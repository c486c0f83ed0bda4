// Stand-in for UnityEngine.AudioListener: the global volume and pause; hears nothing.
using System;
using System.Linq;

namespace UnityEngine
{
    public partial class AudioListener : Behaviour
    {
        static float volumeValue = 1f;
        static bool pauseValue;

        public static float volume { get => volumeValue; set => volumeValue = Mathf.Clamp01(value); }

        // Pausing holds every playing source that does not ignore the listener's pause.
        public static bool pause
        {
            get => pauseValue;
            set
            {
                if (pauseValue == value) return;
                pauseValue = value;
                foreach (var s in AudioSource.Playing.ToArray()) if (s != null) s.Hold(value);
            }
        }

        public static void GetOutputData(float[] samples, int channel) => Array.Clear(samples, 0, samples.Length);
        public static void GetSpectrumData(float[] samples, int channel, FFTWindow window) => Array.Clear(samples, 0, samples.Length);

        internal static void ResetState() { volumeValue = 1f; pauseValue = false; AudioSource.Playing.Clear(); }
    }

    // Stand-in for UnityEngine.AudioSettings: a fixed output rate and a DSP clock that runs on unscaled game time.
    public static partial class AudioSettings
    {
        public static int outputSampleRate => 48000;
        public static double dspTime => Time.unscaledTime;
        public static AudioSpeakerMode speakerMode => AudioSpeakerMode.Stereo;
        public static void GetDSPBufferSize(out int bufferLength, out int numBuffers) { bufferLength = 1024; numBuffers = 4; }
    }

    public enum AudioSpeakerMode { Mono = 1, Stereo = 2, Quad = 3, Surround = 4, Mode5point1 = 5, Mode7point1 = 6, Prologic = 7 }
}
