using System;
using Concentus;
using Concentus.Enums;

namespace Husk.Net.Voice
{
    /// <summary>
    /// Opus through Concentus: the proximity voice's codec. 20 ms frames at 16000 Hz (320
    /// samples), about 60 bytes of speech at 24 kbit/s and under a dozen bytes of silence.
    ///
    /// The encoder and decoder are each made on first use, so a playback that only listens
    /// never builds an encoder. A PC that cannot run Opus throws from the first call; the callers
    /// catch that and fall back to ADPCM.
    /// </summary>
    public class OpusVoiceCodec : IVoiceCodec
    {
        public const int Rate = 16000;
        public const int Samples = 320;
        /// <summary>Speech bits a second. Voice at 16 kHz is clear from about 16 kbit/s.</summary>
        private const int Bitrate = 24000;
        /// <summary>The most one encoded frame may take: well under VoiceRelay.MaxFrameBytes with its tag byte.</summary>
        private const int MaxBytes = 400;

        private IOpusEncoder encoder;
        private IOpusDecoder decoder;
        private readonly byte[] packet = new byte[MaxBytes];
        // Room for the longest packet Opus allows (120 ms), so an odd packet decodes instead of throwing.
        private readonly float[] decoded = new float[Rate * 120 / 1000];
        private readonly float[] input = new float[Samples];

        public int SampleRate { get { return Rate; } }
        public int FrameSamples { get { return Samples; } }

        public byte[] Encode(float[] frame)
        {
            if (encoder == null)
            {
                encoder = OpusCodecFactory.CreateEncoder(Rate, 1, OpusApplication.OPUS_APPLICATION_VOIP);
                encoder.Bitrate = Bitrate;
                encoder.UseVBR = true;
                encoder.SignalType = OpusSignal.OPUS_SIGNAL_VOICE;
                encoder.Complexity = 5;
            }
            // Shorter frames are padded with silence and longer ones cut, as Opus wants exact frames.
            Array.Clear(input, 0, Samples);
            if (frame != null) Array.Copy(frame, input, Math.Min(Samples, frame.Length));
            int length = encoder.Encode(input, Samples, packet, MaxBytes);
            byte[] data = new byte[length];
            Array.Copy(packet, data, length);
            return data;
        }

        /// <summary>One frame out, always <see cref="FrameSamples"/> long; null for a damaged packet.</summary>
        public float[] Decode(byte[] data, int offset, int count)
        {
            if (data == null || offset < 0 || count <= 0 || offset + count > data.Length) return null;
            if (decoder == null) decoder = OpusCodecFactory.CreateDecoder(Rate, 1);
            int got;
            // A damaged packet is dropped; only a PC that cannot run Opus at all throws on.
            try { got = decoder.Decode(new ReadOnlySpan<byte>(data, offset, count), decoded, decoded.Length, false); }
            catch (OpusException) { return null; }
            catch (ArgumentException) { return null; }
            if (got <= 0) return null;
            float[] pcm = new float[Samples];
            Array.Copy(decoded, pcm, Math.Min(Samples, got));
            return pcm;
        }
    }
}
