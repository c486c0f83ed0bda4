using System.Collections.Generic;
using Husk.Core;
using Unity.Netcode;
using UnityEngine;

namespace Husk.Net.Voice
{
    /// <summary>
    /// The local player's voice: reads the shared microphone while the talk key is held (or,
    /// with open mic, while the player speaks above the sensitivity), encodes each 20 ms frame
    /// and sends it through <see cref="VoiceRelay"/>.
    ///
    /// Frames go out as Opus (a first byte of 2); a PC that cannot run Opus sends ADPCM (a
    /// first byte of 1) instead. The microphone stays open a few seconds after the key is let
    /// go, so quick presses do not reopen the device each time.
    /// </summary>
    public class VoiceCapture : MonoBehaviour
    {
        /// <summary>The first byte of a frame: which codec made it.</summary>
        public const byte AdpcmTag = 1;
        public const byte OpusTag = 2;

        /// <summary>Seconds the microphone stays open after the last reason to read it.</summary>
        private const float KeepOpenSeconds = 5f;
        /// <summary>Sending counts as on for this long after the last frame went out.</summary>
        private const float SendingSeconds = 0.25f;

        /// <summary>How many captures are reading the microphone now. While it is above zero the
        /// settings' microphone test leaves the device to them.</summary>
        public static int Reading;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() { Reading = 0; }

        private readonly List<float[]> frames = new List<float[]>();
        private readonly AdpcmVoiceCodec adpcm = new AdpcmVoiceCodec();
        private IVoiceCodec opus;
        private bool opusFailed;
        private ushort sequence;
        private bool reading;
        private float wantedAt = -99f;
        private float loudUntil = -99f;
        private float lastSentAt = -99f;
        private string problem = "";
        private NetPlayer player;
        private InputReader input;
        private VoiceTuning tuning;

        /// <summary>True while frames are going out, and a quarter second after.</summary>
        public bool Sending { get { return Time.unscaledTime - lastSentAt < SendingSeconds; } }

        /// <summary>True while the server has silenced this player: nobody hears them, so nothing is sent.</summary>
        public bool Silenced { get { return player != null && player.Silenced; } }

        /// <summary>What is wrong with the microphone as a Texts key, or "" when nothing is.</summary>
        public string Problem { get { return problem; } }

        /// <summary>Frames handed to the relay while connected, test frames included.</summary>
        public int FramesSent { get; private set; }

        void Awake()
        {
            tuning = VoiceTuning.Load();
            player = GetComponent<NetPlayer>();
            input = GetComponent<InputReader>();
        }

        void Update()
        {
            float now = Time.unscaledTime;
            bool keyHeld = input != null && input.PushToTalkHeld;
            // Muted test runs never open a microphone, as the settings' test does not either.
            bool allowed = GameSettings.VoiceChat && !GameSettings.MuteForTests && Connected();
            bool wants = allowed && (keyHeld || GameSettings.VoiceOpenMic);
            if (wants) wantedAt = now;
            if (!allowed || now - wantedAt > KeepOpenSeconds)
            {
                StopReading();
                return;
            }

            VoiceMicrophone microphone = VoiceMicrophone.Shared;
            if (!reading) { reading = true; Reading++; }
            // Asked every frame, so a microphone changed in the settings is taken up at once.
            microphone.Start(GameSettings.Microphone);
            frames.Clear();
            microphone.ReadFrames(frames);
            problem = microphone.Problem;
            if (!wants || Silenced) return;

            float threshold = OpenMicThreshold();
            foreach (float[] frame in frames)
            {
                if (!keyHeld)
                {
                    // Open mic: a loud frame keeps the gate open a little, so word endings go too.
                    if (VoiceMicrophone.Rms(frame) >= threshold) loudUntil = now + tuning.openMicHangSeconds;
                    if (now > loudUntil) continue;
                }
                Send(frame);
            }
        }

        /// <summary>
        /// Encodes and sends one frame as if the microphone had said it, whatever the key or the
        /// settings: how a test client talks.
        /// </summary>
        public void SendTestFrame(float[] frame)
        {
            if (frame == null) return;
            Send(frame);
        }

        void OnDisable() { StopReading(); }

        // The open-mic gate: the tuning's threshold at 50% sensitivity, four times lower at 100%
        // and four times higher at 0%.
        private float OpenMicThreshold()
        {
            float sensitivity = Mathf.Clamp01(GameSettings.OpenMicSensitivity);
            return tuning.openMicThreshold * Mathf.Pow(4f, 1f - 2f * sensitivity);
        }

        private void Send(float[] frame)
        {
            if (!Connected()) return;
            byte[] encoded = Encode(frame, out byte tag);
            byte[] data = new byte[encoded.Length + 1];
            data[0] = tag;
            System.Array.Copy(encoded, 0, data, 1, encoded.Length);
            VoiceRelay.Send(sequence++, data);
            FramesSent++;
            lastSentAt = Time.unscaledTime;
        }

        private byte[] Encode(float[] frame, out byte tag)
        {
            if (!opusFailed)
            {
                try
                {
                    if (opus == null) opus = new OpusVoiceCodec();
                    tag = OpusTag;
                    return opus.Encode(frame);
                }
                catch (System.Exception ex)
                {
                    // One warning, then ADPCM for the rest of the session.
                    opusFailed = true;
                    Debug.LogWarning($"[co-op voice] Cannot send Opus voice on this PC, sending ADPCM: {ex.Message}");
                }
            }
            tag = AdpcmTag;
            return adpcm.Encode(frame);
        }

        private static bool Connected()
        {
            NetworkManager m = NetworkManager.Singleton;
            return m != null && m.IsConnectedClient;
        }

        // Lets the microphone go, and stops it once no capture reads it. The settings' test
        // starts it again itself when it is on screen.
        private void StopReading()
        {
            problem = "";
            if (!reading) return;
            reading = false;
            Reading = Mathf.Max(0, Reading - 1);
            if (Reading == 0 && VoiceMicrophone.Shared.Running) VoiceMicrophone.Shared.Stop();
        }
    }
}
