namespace Husk.Net.Voice
{
    /// <summary>
    /// Turning a frame of microphone into the bytes that cross the wire, and back again.
    /// </summary>
    public interface IVoiceCodec
    {
        /// <summary>Samples per second.</summary>
        int SampleRate { get; }

        /// <summary>Samples in one frame.</summary>
        int FrameSamples { get; }

        /// <summary>One frame in; as many bytes as the codec wants for it out.</summary>
        byte[] Encode(float[] frame);

        /// <summary><paramref name="count"/> bytes of <paramref name="data"/> from <paramref name="offset"/>,
        /// as one frame.</summary>
        float[] Decode(byte[] data, int offset, int count);
    }
}
