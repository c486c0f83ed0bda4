using System.Collections.Generic;

namespace Husk.Core
{
    /// <summary>One frame that ran long.</summary>
    [System.Serializable]
    public class PerfSpike
    {
        public string area;
        public float ms;
        public float sinceLoadS;
        public int gc;
        public float rttMs;
        public string events;
    }

    /// <summary>
    /// The frames that ran past the threshold, capped so that only the worst of them are kept.
    /// </summary>
    public class LongFrameLog
    {
        /// <summary>A frame at or under this is not kept.</summary>
        public const float ThresholdMs = 50f;

        /// <summary>How many of the worst frames are kept.</summary>
        public const int Keep = 20;

        /// <summary>How much of a frame's events text is kept.</summary>
        public const int EventsLimit = 160;

        private readonly List<PerfSpike> kept = new List<PerfSpike>();

        public int Count => kept.Count;

        /// <summary>Asks about a frame, and keeps it if it is among the Keep worst.</summary>
        /// <returns>False for a frame at or under ThresholdMs, and for one no worse than all Keep already kept.</returns>
        public bool Consider(
            float seconds,
            string area,
            float sinceLoadSeconds,
            bool gcRan,
            float rttMs,
            string events)
        {
            float ms = seconds * 1000f;
            // A NaN makes the <= test false, so it needs its own check to be turned away.
            if (ms <= ThresholdMs || float.IsNaN(ms) || float.IsInfinity(ms))
            {
                return false;
            }

            if (kept.Count >= Keep)
            {
                // Linear scan for the smallest kept frame, which is cheap at Keep = 20.
                int weakest = 0;
                for (int i = 1; i < kept.Count; i++)
                {
                    if (kept[i].ms < kept[weakest].ms)
                    {
                        weakest = i;
                    }
                }

                // A tie with the weakest kept frame is turned away, so the earlier frame stays.
                if (kept[weakest].ms >= ms)
                {
                    return false;
                }

                kept.RemoveAt(weakest);
            }

            kept.Add(new PerfSpike
            {
                area = area ?? "",
                ms = (float)System.Math.Round(ms, 1),
                sinceLoadS = (float)System.Math.Round(sinceLoadSeconds, 1),
                gc = gcRan ? 1 : 0,
                rttMs = (float)System.Math.Round(System.Math.Max(0f, rttMs)),
                events = Trim(events),
            });
            return true;
        }

        // Keeps the first EventsLimit characters.
        private static string Trim(string events)
        {
            if (string.IsNullOrEmpty(events))
            {
                return "";
            }

            return events.Length <= EventsLimit ? events : events.Substring(0, EventsLimit);
        }

        /// <summary>Worst first.</summary>
        public PerfSpike[] ToArray()
        {
            // Sorts a copy, so the kept list is not reordered.
            var sorted = new List<PerfSpike>(kept);
            sorted.Sort((a, b) => b.ms.CompareTo(a.ms));
            return sorted.ToArray();
        }

        public void Clear() => kept.Clear();
    }
}
