// Stand-in for UnityEngine.AudioClip: keeps its samples (SetData/GetData); a streamed clip's PCM reader fills them on demand.
using System;

namespace UnityEngine
{
    public enum AudioDataLoadState { Unloaded, Loading, Loaded, Failed }
    public enum AudioClipLoadType { DecompressOnLoad, CompressedInMemory, Streaming }
    public enum AudioType { UNKNOWN = 0, ACC = 1, AIFF = 2, IT = 10, MOD = 12, MPEG = 13, OGGVORBIS = 14, S3M = 17, WAV = 20, XM = 21, XMA = 22, VAG = 23, AUDIOQUEUE = 24 }

    public sealed partial class AudioClip : Object
    {
        public delegate void PCMReaderCallback(float[] data);
        public delegate void PCMSetPositionCallback(int position);

        float[] data = new float[0];
        PCMReaderCallback reader;
        PCMSetPositionCallback setPosition;

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
        public bool stream { get; private set; }
        public AudioDataLoadState loadState { get; private set; } = AudioDataLoadState.Loaded;
        public AudioClipLoadType loadType => stream ? AudioClipLoadType.Streaming : AudioClipLoadType.DecompressOnLoad;
        /// <summary>
        /// preloadAudioData, loadInBackground and ambisonic are fixed values in this stub, unlike
        /// Unity, where all three come from the clip's import settings.
        /// </summary>
        public bool preloadAudioData => true;
        public bool loadInBackground => false;
        public bool ambisonic => false;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => Create(name, lengthSamples, channels, frequency, stream, null, null);
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream, PCMReaderCallback pcmreadercallback)
            => Create(name, lengthSamples, channels, frequency, stream, pcmreadercallback, null);
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream,
            PCMReaderCallback pcmreadercallback, PCMSetPositionCallback pcmsetpositioncallback)
        {
            if (lengthSamples <= 0) throw new ArgumentException("Length of created clip must be larger than 0");
            if (channels <= 0) throw new ArgumentException("Number of channels in created clip must be greater than 0");
            if (frequency <= 0) throw new ArgumentException("Frequency in created clip must be greater than 0");
            var clip = new AudioClip
            {
                name = name, samples = lengthSamples, channels = channels, frequency = frequency, stream = stream,
                reader = pcmreadercallback, setPosition = pcmsetpositioncallback,
                data = new float[(long)lengthSamples * channels],
            };
            // A clip that is not streamed reads all its samples from the callback at once.
            if (!stream && pcmreadercallback != null)
            {
                pcmsetpositioncallback?.Invoke(0);
                pcmreadercallback(clip.data);
            }
            return clip;
        }

        // Reads from offsetSamples on, wrapping round to the start as Unity does.
        public bool GetData(float[] data, int offsetSamples)
        {
            if (data == null || channels == 0) return false;
            if (stream && reader != null)
            {
                setPosition?.Invoke(samples > 0 ? offsetSamples % samples : 0);
                reader(data);
                return true;
            }
            int total = this.data.Length;
            if (total == 0) return false;
            int start = (int)(((long)offsetSamples * channels) % total);
            if (start < 0) start += total;
            for (int i = 0; i < data.Length; i++) data[i] = this.data[(start + i) % total];
            return true;
        }

        public bool GetData(Span<float> data, int offsetSamples)
        {
            var buffer = new float[data.Length];
            bool ok = GetData(buffer, offsetSamples);
            buffer.CopyTo(data);
            return ok;
        }

        // Writes from offsetSamples on, wrapping round to the start.
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null || this.data.Length == 0) return false;
            if (offsetSamples < 0 || offsetSamples >= samples) throw new ArgumentException("AudioClip.SetData failed; invalid offsetSamples");
            int total = this.data.Length, start = offsetSamples * channels;
            for (int i = 0; i < data.Length && i < total; i++) this.data[(start + i) % total] = data[i];
            return true;
        }

        public bool SetData(ReadOnlySpan<float> data, int offsetSamples) => SetData(data.ToArray(), offsetSamples);

        /// <summary>
        /// In this stub these two calls only change loadState and neither load nor free any
        /// samples, unlike Unity, where they load and release the clip's audio data.
        /// </summary>
        public bool LoadAudioData() { loadState = AudioDataLoadState.Loaded; return true; }
        public bool UnloadAudioData() { loadState = AudioDataLoadState.Unloaded; return true; }
    }
}
