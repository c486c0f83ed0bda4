using System;
using System.Collections.Generic;
using Husk.Audio;
using Husk.Core;
using UnityEngine;

namespace Husk.Net.Voice
{
    /// <summary>
    /// Plays one talker's voice where they stand: a friend's on their player, a Mimic's from its
    /// mouth. Frames are decoded as they arrive, put back in order by a
    /// <see cref="VoiceJitterBuffer"/> and written a few frames ahead of the play position into a
    /// one-second looping clip. What has played is cleared behind it, so a long hitch plays
    /// silence rather than a word from a second ago.
    ///
    /// Loudness follows the radio's rules (<see cref="SoundReach"/>): full near the talker, fading
    /// out at the hearing distance, quieter and muffled through each wall.
    /// </summary>
    public class VoicePlayback : MonoBehaviour
    {
        /// <summary>Talking stays true this long after the last frame with sound.</summary>
        private const float TalkingSeconds = 0.25f;
        /// <summary>A phrase's pauses are held at most this many frames, as MimicVoices times a clip.</summary>
        private const int MaxPauseFrames = 15;
        /// <summary>Frames written ahead of the play position: enough for a frame or two of the
        /// game running slow.</summary>
        private const int LeadFrames = 4;
        /// <summary>Walls are counted at most this often, in seconds.</summary>
        private const float WallCheckSeconds = 0.2f;

        private readonly AdpcmVoiceCodec adpcm = new AdpcmVoiceCodec();
        private IVoiceCodec opus;
        private bool opusFailed;
        private VoiceJitterBuffer buffer;
        // A Mimic's phrase, frame by frame; null is a frame of pause.
        private readonly Queue<float[]> phrase = new Queue<float[]>();
        private VoiceTuning tuning;

        private AudioSource speaker;
        private AudioLowPassFilter muffle;
        private AudioClip ring;
        private int frameSamples;
        private int ringSamples;
        private float[] chunk;
        private float[] silence;
        // Counted in samples since the speaker started, so they never wrap: how far it has
        // played, what has been cleared behind it, how far ahead is written, and where the last
        // frame with sound ends.
        private long played, cleared, written, soundEnd;
        private int lastPosition;

        private float lastHeardAt = -99f;
        private float gain;
        private float cutoff = SoundReach.Clear;
        private int walls;
        private float nextWallCheck;
        private AudioListener ears;
        private float lookAgainAt;

        /// <summary>True while this talker is heard, and a quarter second after.</summary>
        public bool Talking { get { return phrase.Count > 0 || Time.unscaledTime - lastHeardAt < TalkingSeconds; } }

        /// <summary>Frames decoded from this talker, a phrase's frames included.</summary>
        public int FramesReceived { get; private set; }

        void Awake()
        {
            tuning = VoiceTuning.Load();
            frameSamples = adpcm.FrameSamples;
            ringSamples = adpcm.SampleRate;
            // Holds one frame more than bufferFrames: the default 3 gives 4.
            buffer = new VoiceJitterBuffer(frameSamples, tuning.bufferFrames + 1);
            chunk = new float[frameSamples];
            silence = new float[frameSamples];

            GameObject child = new GameObject("Voice");
            child.transform.SetParent(transform, false);
            // A player's voice comes from the head; a Mimic's mouth object is already there.
            if (GetComponent<NetPlayer>() != null) child.transform.localPosition = Vector3.up * 1.6f;
            speaker = child.AddComponent<AudioSource>();
            ring = AudioClip.Create("Voice of " + name, ringSamples, 1, adpcm.SampleRate, false);
            speaker.clip = ring;
            speaker.loop = true;
            speaker.playOnAwake = false;
            speaker.spatialBlend = 1f;
            // As the grandfather clock: the rolloff is almost flat, and gain below sets the loudness.
            speaker.rolloffMode = AudioRolloffMode.Linear;
            speaker.minDistance = 1f;
            speaker.maxDistance = 1000f;
            speaker.dopplerLevel = 0f;
            // Silent until the first Update sets the real volume.
            speaker.volume = 0f;
            muffle = child.AddComponent<AudioLowPassFilter>();
            muffle.cutoffFrequency = SoundReach.Clear;
            speaker.Play();
        }

        /// <summary>One frame of live voice, its first byte naming the codec (1 ADPCM, 2 Opus).</summary>
        public void Receive(ushort sequence, byte[] frame)
        {
            if (!GameSettings.VoiceChat) return;
            float[] pcm = Decode(frame);
            if (pcm == null) return;
            buffer.Push(sequence, pcm);
            FramesReceived++;
        }

        /// <summary>
        /// A whole recorded phrase, played from the next free frame: pauses[i] frames of silence
        /// (at most 15), then frames[i]. A frame that cannot be decoded keeps its place as silence,
        /// so the rhythm holds.
        /// </summary>
        public void ReceivePhrase(IList<byte[]> frames, IList<byte> pauses)
        {
            if (!GameSettings.VoiceChat || frames == null) return;
            for (int i = 0; i < frames.Count; i++)
            {
                int pause = pauses != null && i < pauses.Count ? Math.Min(MaxPauseFrames, (int)pauses[i]) : 0;
                for (int p = 0; p < pause; p++) phrase.Enqueue(null);
                float[] pcm = Decode(frames[i]);
                phrase.Enqueue(pcm);
                if (pcm != null) FramesReceived++;
            }
        }

        void Update()
        {
            Pump();
            SetLoudness();
        }

        void OnDestroy()
        {
            // A clip from AudioClip.Create is not destroyed with its GameObject.
            if (ring != null) Destroy(ring);
        }

        private float[] Decode(byte[] frame)
        {
            // A frame needs a codec tag byte and at least one data byte.
            if (frame == null || frame.Length < 2) return null;
            if (frame[0] == VoiceCapture.AdpcmTag) return adpcm.Decode(frame, 1, frame.Length - 1);
            if (frame[0] != VoiceCapture.OpusTag || opusFailed) return null;
            try
            {
                if (opus == null) opus = new OpusVoiceCodec();
                return opus.Decode(frame, 1, frame.Length - 1);
            }
            catch (Exception ex)
            {
                // After one failure this talker's Opus frames are ignored, with one warning.
                opusFailed = true;
                Debug.LogWarning($"[co-op voice] Cannot play Opus voice on this PC: {ex.Message}");
                return null;
            }
        }

        // Follows the speaker's play position and keeps LeadFrames of voice written ahead of it.
        private void Pump()
        {
            int position = speaker.timeSamples;
            played += (position - lastPosition + ringSamples) % ringSamples;
            lastPosition = position;

            // Clear what has played. After a hitch longer than the whole clip, all of it.
            if (played - cleared > ringSamples) cleared = (played - ringSamples) / frameSamples * frameSamples;
            while (cleared + frameSamples <= played)
            {
                // Only where sound was written; the rest is silent already.
                if (cleared < soundEnd) ring.SetData(silence, (int)(cleared % ringSamples));
                cleared += frameSamples;
            }

            // Fallen behind the play position: start again just after it.
            if (written < played) written = (played + frameSamples - 1) / frameSamples * frameSamples;
            long target = played + LeadFrames * frameSamples;
            while (written < target)
            {
                // Every frame is taken, sound or not, so the buffer keeps time with the speaker.
                if (Fill(chunk))
                {
                    ring.SetData(chunk, (int)(written % ringSamples));
                    soundEnd = written + frameSamples;
                    lastHeardAt = Time.unscaledTime;
                }
                written += frameSamples;
            }
        }

        // One frame: the live voice with the phrase's next frame mixed over it. True when it holds
        // any sound.
        private bool Fill(float[] data)
        {
            bool sound = buffer.Read(data, 0, data.Length) > 0;
            if (phrase.Count == 0) return sound;
            float[] said = phrase.Dequeue();
            if (said == null) return sound;
            for (int i = 0; i < data.Length && i < said.Length; i++) data[i] = Mathf.Clamp(data[i] + said[i], -1f, 1f);
            return true;
        }

        // Distance and walls to the listener, smoothed while talking, set at once while quiet.
        private void SetLoudness()
        {
            float target = 0f, cutoffTarget = SoundReach.Clear;
            AudioListener listener = GameSettings.VoiceChat ? Listener() : null;
            if (listener != null)
            {
                Vector3 from = speaker.transform.position;
                Vector3 to = listener.transform.position;
                if (Talking && Time.unscaledTime >= nextWallCheck)
                {
                    nextWallCheck = Time.unscaledTime + WallCheckSeconds;
                    walls = SoundReach.CountWalls(from, to, transform.root, listener.transform.root, tuning.smallestBlocker);
                }
                target = SoundReach.Gain(Vector3.Distance(from, to), walls, tuning.fullVolumeDistance, tuning.hearingDistance, tuning.wallVolume);
                cutoffTarget = Mathf.Min(SoundReach.Clear, SoundReach.Cutoff(walls, tuning.wallCutoff));
            }
            // Frame-rate independent: about 63% of the way in an eighth of a second.
            float step = Talking ? 1f - Mathf.Exp(-8f * Time.unscaledDeltaTime) : 1f;
            gain = Mathf.Lerp(gain, target, step);
            cutoff = Mathf.Lerp(cutoff, cutoffTarget, step);
            speaker.volume = tuning.volume * GameSettings.VoiceVolume * gain;
            muffle.cutoffFrequency = cutoff;
        }

        private AudioListener Listener()
        {
            // A destroyed listener compares equal to null, so a new one is looked for then.
            if (ears != null && ears.isActiveAndEnabled) return ears;
            ears = null;
            // Searched at most once a second, so a machine with no listener does not search every frame.
            if (Time.unscaledTime < lookAgainAt) return null;
            lookAgainAt = Time.unscaledTime + 1f;
            ears = Ears.Active();
            return ears;
        }
    }
}
