// Stand-in for UnityEngine.Microphone: one device, "Stand-in microphone", that records silence into its clip
// with a position that advances with unscaled game time.
namespace UnityEngine
{
    public static partial class Microphone
    {
        public const string DeviceName = "Stand-in microphone";
        static AudioClip clip;
        static bool looping, recording;
        static double started;

        public static string[] devices => new[] { DeviceName };

        static bool Known(string deviceName) => string.IsNullOrEmpty(deviceName) || deviceName == DeviceName;

        public static AudioClip Start(string deviceName, bool loop, int lengthSec, int frequency)
        {
            if (!Known(deviceName)) { Debug.LogError("Starting microphone failed: unknown device " + deviceName); return null; }
            if (lengthSec <= 0) { Debug.LogError("Length of recording must be greater than zero seconds"); return null; }
            if (frequency <= 0) frequency = 44100;
            clip = AudioClip.Create("Microphone", lengthSec * frequency, 1, frequency, false);
            looping = loop; recording = true; started = AudioSource.Clock;
            return clip;
        }

        public static void End(string deviceName) { if (Known(deviceName)) recording = false; }

        public static bool IsRecording(string deviceName) { Settle(); return Known(deviceName) && recording; }

        public static int GetPosition(string deviceName)
        {
            if (!Known(deviceName) || clip == null) return 0;
            Settle();
            if (!recording) return 0;
            long at = (long)((AudioSource.Clock - started) * clip.frequency);
            return (int)(at % clip.samples);
        }

        public static void GetDeviceCaps(string deviceName, out int minFreq, out int maxFreq) { minFreq = 0; maxFreq = 0; }

        // A recording that does not loop ends when its clip is full.
        static void Settle()
        {
            if (recording && !looping && clip != null && (AudioSource.Clock - started) * clip.frequency >= clip.samples) recording = false;
        }

        internal static void ResetState() { clip = null; recording = false; }
    }
}
