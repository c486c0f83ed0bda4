using UnityEngine;

namespace Husk.Net.Voice
{
    /// <summary>
    /// How voice travels between players, tunable without a release. One file,
    /// hot-swappable at Play; <see cref="Load"/> falls back to defaults so every test works
    /// without the asset.
    /// </summary>
    [CreateAssetMenu(menuName = "HUSK/Voice Tuning", fileName = "VoiceTuning")]
    public class VoiceTuning : ScriptableObject
    {
        private static VoiceTuning cached;
        public static VoiceTuning Load()
        {
            // Unity's == also treats a destroyed asset as null, so it is then loaded again.
            if (cached != null) return cached;
            cached = Resources.Load<VoiceTuning>("VoiceTuning");
            // The defaults live only in memory and are never saved as an asset.
            if (cached == null) cached = CreateInstance<VoiceTuning>(); // the defaults below
            return cached;
        }

        /// <summary>
        /// Clears the cache at Play start when domain reload is off.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() { cached = null; }

        [Header("How far a voice carries (the same as the radio)")]
        [Tooltip("Within this many metres a voice is at full loudness.")]
        [Min(0.1f)] public float fullVolumeDistance = 1.5f;
        [Tooltip("Beyond this many metres a voice cannot be heard (the server does not even send it).")]
        [Min(1f)] public float hearingDistance = 22f;
        [Tooltip("Each wall, floor or closed door in between multiplies the loudness by this.")]
        [Range(0f, 1f)] public float wallVolume = 0.45f;
        [Tooltip("How muffled a voice through one wall sounds: the low-pass filter's cutoff in Hz (lower is more muffled).")]
        [Min(200f)] public float wallCutoff = 1500f;
        [Tooltip("Things smaller than this (metres) do not count as walls: furniture, door frames.")]
        [Min(0f)] public float smallestBlocker = 1.5f;

        [Header("Sending")]
        [Tooltip("How loud a voice plays, 0 to 1, before the player's own Voice volume setting.")]
        [Range(0f, 1f)] public float volume = 0.9f;
        [Tooltip("Open mic: a frame is sent only when it is louder than this (at sensitivity 50%).")]
        [Range(0.001f, 0.2f)] public float openMicThreshold = 0.02f;
        [Tooltip("Open mic: keep sending this many seconds after the voice drops, so word endings are not cut off.")]
        [Min(0f)] public float openMicHangSeconds = 0.4f;
        [Tooltip("Frames (20 ms each) a listener collects before playing a voice. More is smoother on a bad connection but later.")]
        [Range(1, 10)] public int bufferFrames = 3;

        // The walkie-talkie channel's own level: wherever a friend is, their voice out of
        // your walkie comes out at the same volume.
        [Header("Walkie-talkies (0.22.0, owner question 101)")]
        [Tooltip("How loud a friend's voice comes out of your walkie-talkie, 0 to 1, before the player's own Voice volume setting. The same wherever they are on the map.")]
        [Range(0f, 1f)] public float walkieVolume = 0.75f;
    }
}
