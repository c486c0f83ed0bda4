// Voice chat: one player's words carried through the relay to a friend's speaker, the two codecs, and the
// Mimic's recorded phrase.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Husk.Core;
using Husk.Net;
using Husk.Net.Voice;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class VoiceTests : GameTest
    {
        /// <summary>A spoken vowel: a voice gliding from 120 Hz to 220 Hz with two overtones, rising and falling.</summary>
        static float[] Speech(int samples, int rate)
        {
            var s = new float[samples];
            double seconds = samples / (double)rate;
            for (int i = 0; i < samples; i++)
            {
                double t = i / (double)rate, phase = 2 * Math.PI * (120 * t + 100 * t * t);
                s[i] = (float)(Math.Sin(Math.PI * t / seconds) * (0.3 * Math.Sin(phase) + 0.15 * Math.Sin(2 * phase + 0.5) + 0.08 * Math.Sin(5 * phase + 1)));
            }
            return s;
        }

        [Fact]
        public void AFrameSpokenByOnePlayerComesOutOfTheFriendsSpeaker()
        {
            // A hosted game with a friend in it, and the run started, as the lobby starts it.
            Boot();
            var co = CoopNetwork.StartHost(FreeUdpPort());
            Frames(10);
            var friend = StandIn.Net.ConnectClient(Encoding.UTF8.GetBytes(JoinCheck.MakeRequest(PatchNotes.Current, "", "friend")));
            Frames(10);
            Assert.True(friend.Connected, friend.Reason);
            Assert.True(co.ServerStartRun());
            Frames(120);
            NetPlayer me = NetPlayer.Of(co.LocalId), them = NetPlayer.Of(friend.Id);
            me.transform.position = them.transform.position + Vector3.right * 2f;   // within hearing

            // The host speaks: its frame goes down to the friend, encoded, with the host as talker.
            var frame = Speech(AdpcmVoiceCodec.Samples, AdpcmVoiceCodec.Rate);
            me.GetComponent<VoiceCapture>().SendTestFrame(frame);
            var down = StandIn.Net.Sent.Single(m => m.Name == VoiceRelay.Down && m.To == friend.Id);
            Assert.Equal(co.LocalId, BitConverter.ToUInt64(down.Data, 0));

            // The friend's game says the same words back up (the relay's client layout: the down message
            // without its talker id); the host hears them from the friend's body.
            StandIn.Net.Send(friend.Id, VoiceRelay.Up, down.Data.Skip(8).ToArray());
            var playback = them.GetComponent<VoicePlayback>();
            var clip = them.transform.Find("Voice").GetComponent<AudioSource>().clip;
            var heard = new float[clip.samples];
            float loudest = 0f;
            for (int i = 0; i < 10 && loudest < 0.1f; i++)
            {
                Frames(1);
                clip.GetData(heard, 0);
                loudest = heard.Max(Math.Abs);
            }
            Assert.Equal(1, playback.FramesReceived);
            Assert.True(loudest > 0.1f, "the speaker stayed silent");
            Assert.True(playback.Talking);
        }

        [Fact]
        public void EachCodecCarriesSpeechThrough()
        {
            foreach (IVoiceCodec codec in new IVoiceCodec[] { new AdpcmVoiceCodec(), new OpusVoiceCodec() })
            {
                int n = codec.FrameSamples, frames = 25;
                float[] said = Speech(n * frames, codec.SampleRate), heard = new float[said.Length];
                for (int f = 0; f < frames; f++)
                {
                    byte[] bytes = codec.Encode(said.Skip(f * n).Take(n).ToArray());
                    Assert.True(bytes.Length + 1 <= VoiceRelay.MaxFrameBytes, codec + " frame too big for the relay");
                    Array.Copy(codec.Decode(bytes, 0, bytes.Length), 0, heard, f * n, n);
                }
                // The best match over the codec's delay (Opus lags a few milliseconds).
                double best = 0;
                for (int lag = 0; lag < 200; lag++)
                {
                    double xy = 0, xx = 0, yy = 0;
                    for (int i = 0; i + lag < said.Length; i++) { xy += said[i] * heard[i + lag]; xx += said[i] * said[i]; yy += heard[i + lag] * heard[i + lag]; }
                    best = Math.Max(best, xy / Math.Sqrt(xx * yy + 1e-12));
                }
                Assert.True(best > 0.85, codec + " gave back other sound: " + best);
            }
        }

        [Fact]
        public void AMimicsPhraseUnpacksWholeAndADamagedOneIsRefused()
        {
            var frames = new List<byte[]> { new byte[] { 2, 10, 20 }, new byte[] { 2, 30 } };
            var pauses = new List<byte> { 0, 7 };
            byte[] packed = VoicePhrase.Pack(frames, pauses);
            Assert.True(VoicePhrase.Unpack(packed, VoiceRelay.MaxFrameBytes, out var gotFrames, out var gotPauses));
            Assert.Equal(frames, gotFrames);
            Assert.Equal(pauses, gotPauses);
            packed[5] ^= 0x40;
            Assert.False(VoicePhrase.Unpack(packed, VoiceRelay.MaxFrameBytes, out gotFrames, out _));
            Assert.Empty(gotFrames);
        }
    }
}
