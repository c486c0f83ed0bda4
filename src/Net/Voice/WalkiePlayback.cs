using Husk.Net.Voice;
using UnityEngine;

namespace Husk.Net.Voice
{
    /// <summary>
    /// Plays back what one friend says on the walkie-talkie channel; proximity voice rides its
    /// own VoicePlayback beside this one. Non-spatialised: a friend anywhere speaks at the same
    /// level through your walkie-talkie whatever is in between.
    /// </summary>
    public class WalkiePlayback : MonoBehaviour
    {
        private readonly IVoiceCodec adpcm = new AdpcmVoiceCodec();
        private IVoiceCodec opus;
        private bool opusFailed;
        private VoiceJitterBuffer buffer;
        private float lastHeardAt = -99f;

        // The walkie-talkie filter this speaker's voice passes through.
        private WalkieSound filter;
        private VoiceTuning tuning;

        // Your walkie speaker: a friend's voice out of your walkie-talkie is the same loudness
        // wherever they are.
        private AudioSource speaker;
        /// <summary>
        /// Fill writes this on the audio thread and Update reads it on the main thread.
        /// </summary>
        private volatile int heardSamples;

        /// <summary>
        /// Stays true for a quarter second after the last audio callback that produced sound, burst
        /// included.
        /// </summary>
        public bool Talking { get { return Time.unscaledTime - lastHeardAt < 0.25f; } }
        public int FramesReceived { get; private set; }

        void Awake()
        {
            tuning = VoiceTuning.Load();
            // Holds one frame more than bufferFrames: the default 3 gives 4.
            buffer = new VoiceJitterBuffer(adpcm.FrameSamples, tuning.bufferFrames + 1);
            // A random seed per friend, so two friends' hiss and crackle differ.
            filter = new WalkieSound(adpcm.SampleRate, Random.Range(1, int.MaxValue));

            // Non-spatial: a friend on the other side of the ship comes out at the same level.
            GameObject child = new GameObject("Walkie-talkie voice");
            child.transform.SetParent(transform, false);
            speaker = child.AddComponent<AudioSource>();
            // A one-second looping streamed clip: Unity pulls samples through Fill on the audio
            // thread.
            speaker.clip = AudioClip.Create("Walkie of " + name, adpcm.SampleRate,
                1, adpcm.SampleRate, true, Fill);
            speaker.loop = true;
            speaker.spatialBlend = 0f;  // flat: your walkie-talkie does not care which way you face
            speaker.dopplerLevel = 0f;
            // Silent until the first Update sets the real volume.
            speaker.volume = 0f;
            speaker.Play();
        }

        void Fill(float[] data)
        {
            int got = buffer.Read(data, 0, data.Length);
            // A callback with nothing buffered counts as not talking, which starts the let-go
            // burst.
            if (filter.Process(data, 0, data.Length, got > 0)) heardSamples += data.Length;
        }

        // Main thread, once per received frame; tolerant of frames from any side.
        public void Receive(ushort sequence, byte[] frame)
        {
            // A frame needs a codec tag byte and at least one data byte.
            if (!Husk.Core.GameSettings.VoiceChat || frame == null || frame.Length < 2) return;
            float[] pcm = null;
            // Tag 1 is ADPCM and tag 2 is Opus. Any other tag is dropped.
            if (frame[0] == VoiceCapture.AdpcmTag) pcm = adpcm.Decode(frame, 1, frame.Length - 1);
            else if (frame[0] == VoiceCapture.OpusTag && !opusFailed)
            {
                try
                {
                    // Opus is built on the first Opus frame. After one failure, this friend's Opus
                    // frames are ignored, with one warning logged.
                    if (opus == null) opus = new OpusVoiceCodec();
                    pcm = opus.Decode(frame, 1, frame.Length - 1);
                }
                catch (System.Exception ex)
                {
                    opusFailed = true;
                    Debug.LogWarning($"[HUSK co-op] Cannot play Opus voice on this PC: {ex.Message}");
                }
            }
            if (pcm == null) return;
            buffer.Push(sequence, pcm);
            FramesReceived++;
        }

        void Update()
        {
            if (heardSamples != lastHeardSamples)
            {
                lastHeardSamples = heardSamples;
                lastHeardAt = Time.unscaledTime;
            }
            speaker.volume = Husk.Core.GameSettings.VoiceChat
                ? tuning.walkieVolume * Husk.Core.GameSettings.VoiceVolume
                : 0f;
        }

        private int lastHeardSamples;

        void OnDestroy()
        {
            // A clip from AudioClip.Create is not destroyed with its GameObject.
            if (speaker != null && speaker.clip != null) Destroy(speaker.clip);
        }
    }
}
