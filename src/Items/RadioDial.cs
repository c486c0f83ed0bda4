using UnityEngine;

namespace Husk.Items
{
    /// <summary>
    /// The tuning of the emergency radio: a row of stations along the dial. Turn the dial and there is only
    /// a noise; the closer the needle comes, the clearer the station.
    /// </summary>
    public class RadioDial
    {
        /// <summary>How far from a station's position the needle must be for it to come in at all.</summary>
        public const float Reach = 0.4f;

        private readonly int stationCount;

        public RadioDial(int stationCount, int start = 0)
        {
            // A count of zero or less becomes a one-station dial, so every later clamp to
            // stationCount - 1 has an upper bound of at least zero.
            this.stationCount = Mathf.Max(1, stationCount);
            Target = Mathf.Clamp(start, 0, this.stationCount - 1);
            // The needle starts on the station, so a new dial is not Tuning and plays no static.
            Needle = Target;
        }

        /// <summary>How many stations the dial has.</summary>
        public int StationCount => stationCount;

        /// <summary>The station the dial points at.</summary>
        public int Target { get; private set; }

        /// <summary>Where the needle is now (fractional while it is turning).</summary>
        public float Needle { get; private set; }

        /// <summary>True while the needle has not yet reached where the dial points.</summary>
        public bool Tuning => !Mathf.Approximately(Needle, Target);

        /// <summary>The station the needle is nearest, whether it can be heard or not.</summary>
        public int Nearest => Mathf.Clamp(Mathf.RoundToInt(Needle), 0, stationCount - 1);

        /// <summary>Turn the dial up one station, stopping at the last.</summary>
        public void Up() => Target = Mathf.Min(Target + 1, stationCount - 1);

        /// <summary>Turn the dial down one station, stopping at the first.</summary>
        public void Down() => Target = Mathf.Max(Target - 1, 0);

        /// <summary>Point the dial at a station, for example one another player turned to. Clamped to the
        /// dial; with jump the needle goes there at once, otherwise it glides.</summary>
        public void Follow(int target, bool jump)
        {
            Target = Mathf.Clamp(target, 0, stationCount - 1);
            if (jump)
            {
                // Jumping puts the needle on the station at once, so Tuning is false and the
                // switch carries no static.
                Needle = Target;
            }
        }

        /// <summary>Move the needle towards the dial. Zero or less does nothing.</summary>
        public void Tick(float seconds, float speed)
        {
            if (seconds <= 0f)
            {
                return;
            }
            // A speed of zero or less still moves at 0.01 stations per second. At 1.2 stations per
            // second, half a second moves the needle 0.6 stations.
            Needle = Mathf.MoveTowards(Needle, Target, Mathf.Max(0.01f, speed) * seconds);
        }

        /// <summary>How strongly the station at that position comes in, 0 to 1, with a curve from the
        /// station's middle to the edge of its reach.</summary>
        public float Signal(int station)
        {
            float distance = Mathf.Abs(Needle - station);
            if (distance >= Reach)
            {
                return 0f;
            }
            float x = distance / Reach;
            // The curve falls from 1 at the station's middle to 0 at the edge of Reach. At
            // distance 0.1, x is 0.25 and the signal is about 0.84. At 0.2, x is 0.5 and the
            // signal is 0.5.
            return 1f - (x * x * (3f - (2f * x)));
        }

        /// <summary>How strongly the noise between stations comes in: nothing when a station comes in
        /// cleanly, all of it when out of reach of any.</summary>
        public float Static => 1f - Signal(Nearest);

        /// <summary>
        /// Where a broadcast is, given a running clock: which record in the pile and how far into it. The
        /// pile plays round and round, so where you tune in is where the show happens to be.
        /// </summary>
        public static bool Locate(double clock, float[] lengths, out int record, out float offset)
        {
            record = 0;
            offset = 0f;
            if (lengths == null || lengths.Length == 0)
            {
                return false;
            }
            // The sum is kept in double so that a large running clock keeps its precision.
            // Negative lengths count as zero.
            double total = 0.0;
            foreach (float length in lengths)
            {
                total += Mathf.Max(0f, length);
            }
            if (total <= 0.0)
            {
                return false;
            }
            // C# % keeps the sign of the clock, so a negative clock is brought back into 0..total.
            // With lengths 120 and 60, clock 200 gives record 0 at 20 s, and clock -30 gives
            // record 1 at 30 s.
            double into = clock % total;
            if (into < 0.0)
            {
                into += total;
            }
            for (int i = 0; i < lengths.Length; i++)
            {
                float length = Mathf.Max(0f, lengths[i]);
                // A zero-length record never matches here, so it is never chosen while any record
                // is longer.
                if (into < length)
                {
                    record = i;
                    offset = (float)into;
                    return true;
                }
                into -= length;
            }
            // Floating point left us at the very end: the last moment of the last record.
            record = lengths.Length - 1;
            // The offset sits 0.01 s before the record's end and never goes below zero.
            offset = Mathf.Max(0f, lengths[record] - 0.01f);
            return true;
        }

        /// <summary>How much crackle the broadcast gets: three times as much in the cellar, clamped to 0..1.</summary>
        public static float Crackle(float crackle, bool inCellar)
            => Mathf.Clamp01(crackle * (inCellar ? 3f : 1f));
    }
}
