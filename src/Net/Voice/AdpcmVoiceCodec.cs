using System;

namespace Husk.Net.Voice
{
    /// <summary>
    /// IMA ADPCM, 4 bits a sample: the walkie-talkie's codec, and the one every PC can run.
    ///
    /// A frame is 20 ms at 16000 Hz (320 samples) and stands alone: a 4-byte header (the
    /// predictor as a little-endian short, the step index, a spare zero) and then 160 bytes of
    /// codes, the low nibble first. So a lost frame never puts the next one out of step.
    /// </summary>
    public class AdpcmVoiceCodec : IVoiceCodec
    {
        public const int Rate = 16000;
        public const int Samples = 320;
        private const int HeaderBytes = 4;

        public int SampleRate { get { return Rate; } }
        public int FrameSamples { get { return Samples; } }

        // The IMA step table and how each code moves the index along it.
        private static readonly short[] Steps =
        {
            7, 8, 9, 10, 11, 12, 13, 14, 16, 17, 19, 21, 23, 25, 28, 31, 34, 37, 41, 45,
            50, 55, 60, 66, 73, 80, 88, 97, 107, 118, 130, 143, 157, 173, 190, 209, 230, 253, 279, 307,
            337, 371, 408, 449, 494, 544, 598, 658, 724, 796, 876, 963, 1060, 1166, 1282, 1411, 1552, 1707, 1878, 2066,
            2272, 2499, 2749, 3024, 3327, 3660, 4026, 4428, 4871, 5358, 5894, 6484, 7132, 7845, 8630, 9493, 10442, 11487, 12635, 13899,
            15289, 16818, 18500, 20350, 22385, 24623, 27086, 29794, 32767
        };
        private static readonly sbyte[] IndexMoves = { -1, -1, -1, -1, 2, 4, 6, 8 };

        // The encoder's running state, carried from one frame into the next frame's header.
        private int predictor;
        private int index;

        /// <summary>One frame in (shorter is padded with silence, longer is cut); 164 bytes out.</summary>
        public byte[] Encode(float[] frame)
        {
            byte[] data = new byte[HeaderBytes + Samples / 2];
            short start = (short)predictor;
            data[0] = (byte)(start & 0xff);
            data[1] = (byte)((start >> 8) & 0xff);
            data[2] = (byte)index;
            data[3] = 0;
            for (int i = 0; i < Samples; i++)
            {
                float x = frame != null && i < frame.Length ? frame[i] : 0f;
                int sample = (int)Math.Round(Math.Max(-1f, Math.Min(1f, x)) * 32767f);
                int code = EncodeOne(sample);
                if ((i & 1) == 0) data[HeaderBytes + i / 2] = (byte)code;
                else data[HeaderBytes + i / 2] |= (byte)(code << 4);
            }
            return data;
        }

        /// <summary>One frame out, always <see cref="FrameSamples"/> long (missing codes are silence);
        /// null when the bytes are too short or the header is damaged.</summary>
        public float[] Decode(byte[] data, int offset, int count)
        {
            if (data == null || offset < 0 || count <= HeaderBytes || offset + count > data.Length) return null;
            int value = (short)(data[offset] | (data[offset + 1] << 8));
            int stepIndex = data[offset + 2];
            // An index off the table can only come from a damaged frame.
            if (stepIndex >= Steps.Length) return null;
            float[] pcm = new float[Samples];
            int codes = Math.Min(Samples, (count - HeaderBytes) * 2);
            for (int i = 0; i < codes; i++)
            {
                byte b = data[offset + HeaderBytes + i / 2];
                int code = (i & 1) == 0 ? b & 0x0f : b >> 4;
                value = Step(value, ref stepIndex, code);
                pcm[i] = value / 32768f;
            }
            return pcm;
        }

        private int EncodeOne(int sample)
        {
            int step = Steps[index];
            int diff = sample - predictor;
            int code = 0;
            if (diff < 0) { code = 8; diff = -diff; }
            // Three bits of magnitude, each halving the step.
            if (diff >= step) { code |= 4; diff -= step; }
            if (diff >= step >> 1) { code |= 2; diff -= step >> 1; }
            if (diff >= step >> 2) code |= 1;
            // The encoder follows exactly what the decoder will rebuild.
            predictor = Step(predictor, ref index, code);
            return code;
        }

        // The decoder's step, shared with the encoder: the next value from the last and one code.
        private static int Step(int value, ref int index, int code)
        {
            int step = Steps[index];
            int delta = step >> 3;
            if ((code & 4) != 0) delta += step;
            if ((code & 2) != 0) delta += step >> 1;
            if ((code & 1) != 0) delta += step >> 2;
            value += (code & 8) != 0 ? -delta : delta;
            value = Math.Max(-32768, Math.Min(32767, value));
            index = Math.Max(0, Math.Min(Steps.Length - 1, index + IndexMoves[code & 7]));
            return value;
        }
    }
}
