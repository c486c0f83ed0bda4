using UnityEngine;

namespace Husk.Core
{
    /// <summary>
    /// What the player's machine did during a round, kept so a player can see
    /// it and send it to whoever is asking about performance.
    /// </summary>
    public class FrameStats
    {
        // 0.25 ms buckets to 250 ms; the last bucket also holds everything slower.
        const float BucketMs = 0.25f;
        /// <summary>
        /// 1000 buckets × 0.25 ms reaches 250 ms.
        /// </summary>
        const int Buckets = 1000;
        readonly int[] counts = new int[Buckets];

        public int Frames { get; private set; }
        public double Seconds { get; private set; }

        /// <summary>Slowest single frame seen.</summary>
        public float WorstMs { get; private set; }

        public void Add(float seconds)
        {
            float ms = seconds * 1000f;
            // 16.7 ms lands in bucket 66; negative times clamp to 0, and anything from 250 ms up
            // lands in the last bucket.
            counts[Mathf.Clamp((int)(ms / BucketMs), 0, Buckets - 1)]++;
            Frames++;
            Seconds += seconds;
            if (ms > WorstMs) WorstMs = ms;
        }

        public float AverageFps => Seconds > 0 ? (float)(Frames / Seconds) : 0f;

        /// <summary>Worst network round trip seen, in milliseconds.</summary>
        public float RttWorstMs { get; private set; }

        public float RttAverageMs => rttSamples > 0 ? (float)(rttTotal / rttSamples) : 0f;

        int rttSamples;
        double rttTotal;

        public void AddRtt(float ms)
        {
            // Zero and negative round trips are ignored.
            if (ms <= 0) return;
            rttSamples++;
            rttTotal += ms;
            if (ms > RttWorstMs) RttWorstMs = ms;
        }

        /// <summary>The frame rate achieved during the slowest fraction of the
        /// round, i.e. 0.01 for the low 1% ("1 percentile low"). 0 before the
        /// first frame.</summary>
        public float LowFps(float fraction)
        {
            if (Frames == 0) return 0f;
            // 1000 frames at 0.01 gives the 10 slowest; at least one frame is always wanted.
            int wanted = Mathf.Max(1, Mathf.CeilToInt(Frames * fraction));
            int seen = 0;
            // Walks from the slowest bucket down until enough frames are counted.
            for (int b = Buckets - 1; b >= 0; b--)
            {
                seen += counts[b];
                if (seen >= wanted)
                    return 1000f / ((b + 0.5f) * BucketMs);
            }
            // Reached only when fraction asks for more frames than were counted, e.g. above 1.
            return AverageFps;
        }
    }

    /// <summary>One phase of the round.</summary>
    [System.Serializable]
    public class PerfArea
    {
        public string name;
        public float seconds;
        public float frames;
        public float avgFps;
        public float low1Fps;   // 1st percentile low
        public float low01Fps;  // 0.1% low
        public float worstMs;
        public float rttAvgMs;   // round trip to the host
        public float rttWorstMs;
    }

    [System.Serializable]
    public class PerfReport
    {
        public string version;
        public string clientId;
        public string os;
        public string gpu;
        public string cpu;
        public string mode;
        public string quality;
        public float memoryMB;
        public float gpuMemoryMB;
        public float cpuCores;
        public float width, height;
        // Display capabilities.
        public float refreshHz;
        public float frameCap;     // Application.targetFrameRate, -1 if uncapped
        public float vsync;        // QualitySettings.vSyncCount
        public float online;
        public float players;
        public PerfArea[] areas;
        public PerfSpike[] spikes;
    }
}
