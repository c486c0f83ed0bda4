using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Husk.Core;

namespace Husk.Net
{
    /// <summary>Who took part in a run, and for how long — the end of a run, sent once and shown to everybody.</summary>
    public class RunSummary
    {
        public readonly List<Line> Lines = new List<Line>();

        /// <summary>
        /// One slot in downs per DeathCause value, indexed by the cause's number.
        /// </summary>
        public static readonly int Causes = Enum.GetValues(typeof(DeathCause)).Length;

        /// <summary>How a run ended for one player.</summary>
        public enum End : byte { Up, Downed, Escaped, LeftBehind, Left }

        /// <summary>
        /// One player's part in the run. Times downed is kept per cause.
        /// </summary>
        public class Line
        {
            public ulong id;

            /// <summary>What they walked in as, or -1 when unknown.</summary>
            public int character = -1;
            public float seconds;
            public int items;
            public int parts;
            public int revives;
            public int TimesDowned { get { int n = 0; foreach (var d in downs) n += d; return n; } }

            public int[] downs = new int[Causes];

            public End end;

            /// <summary>Metres the player was carried. Zero for a player who never was.
            /// </summary>
            public float metres;

            /// <summary>What the gambling shop left them holding, in cents. A loss is a negative number, and
            /// <see cref="played"/> says whether the shop was played at all.</summary>
            public int winnings;
            public bool played;
        }

        // The first was 1; the second added what each player won. A result written before that field
        // existed still loads, without one.
        const byte Version = 2;

        /// <summary>The most lines a summary carries.</summary>
        public const int MostLines = 12;

        /// <summary>The last summary received.</summary>
        public static RunSummary Last;

        // Forgotten between play sessions.
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() => Last = null;

        public byte[] ToBytes()
        {
            using (var ms = new MemoryStream())
            using (var w = new BinaryWriter(ms))
            {
                w.Write(Version);
                // Lines past MostLines are dropped, which also keeps the count within one byte.
                int taken = Math.Min(Lines.Count, MostLines);
                // An entry is two bytes per cause, so the number of causes is written before the lines.
                w.Write((byte)taken);
                // Lets a reader with a different number of causes still step over each entry.
                w.Write((byte)Causes);
                for (int i = 0; i < taken; i++)
                {
                    var l = Lines[i];
                    // A line is 32 bytes plus two per cause. For example, with 7 causes it is 46
                    // bytes, after a 3-byte header.
                    w.Write(l.id);
                    w.Write(l.character);
                    w.Write(l.seconds);
                    // Clamped before the cast, so a negative or huge count cannot wrap around.
                    w.Write((ushort)Clamp(l.items, 0, ushort.MaxValue));
                    w.Write((ushort)Clamp(l.parts, 0, ushort.MaxValue));
                    w.Write((ushort)Clamp(l.revives, 0, ushort.MaxValue));
                    w.Write(l.metres);
                    // Written for every cause, so the layout does not depend on which causes happened.
                    for (int d = 0; d < Causes; d++)
                        w.Write((ushort)Clamp(d < l.downs.Length ? l.downs[d] : 0, 0, ushort.MaxValue));
                    w.Write((byte)l.end);
                    w.Write(l.winnings);
                    w.Write(l.played);
                }
                return ms.ToArray();
            }
        }

        static int Clamp(int v, int lo, int hi) => v < lo ? lo : (v > hi ? hi : v);

        /// <summary>NaN, infinity and negative values become zero, and anything else is capped.</summary>
        static float Sane(float f) => float.IsNaN(f) || float.IsInfinity(f) || f < 0f ? 0f : Math.Min(f, 1e7f);

        /// <summary>334 seconds is "5:34", and a two hour run must not be printed as "120:00" either.</summary>
        public static string Clock(float seconds)
        {
            // A negative time shows as 0:00. For example, 7384 seconds gives "2:03:04".
            int s = (int)Math.Max(0f, seconds);
            int h = s / 3600, m = s / 60 % 60; s %= 60;
            return h > 0 ? h + ":" + m.ToString("00") + ":" + s.ToString("00") : m + ":" + s.ToString("00");
        }

        /// <summary>How far somebody walked: whole metres, or kilometres with one decimal from a thousand metres on.</summary>
        public static string Distance(float metres) =>
            metres >= 1000f ? Core.Texts.F("{0} km", (metres / 1000f).ToString("0.0", CultureInfo.InvariantCulture))
                            : Core.Texts.F("{0} m", (int)metres);

        // The end screen runs Texts.T over each of these.
        public static string CauseWords(DeathCause cause)
        {
            switch (cause)
            {
                case DeathCause.Corn: return "the corn";
                case DeathCause.Figure: return "the figure";
                case DeathCause.Dog: return "the dog";
                case DeathCause.River: return "the river";
                case DeathCause.Fall: return "a fall";
                case DeathCause.Mimic: return "a mimic";
                case DeathCause.Willie: return "Willie";
                default: return "something";
            }
        }

        /// <summary>A line of what somebody was downed by, for the end screen.</summary>
        public static string DownsWords(Line line)
        {
            int times = line.TimesDowned;
            // A player never downed gets "never" rather than an empty list.
            if (times == 0) return Texts.T("never");

            var parts = new List<string>();
            for (int d = 0; d < line.downs.Length; d++)
                if (line.downs[d] != 0)
                {
                    string what = Texts.T(CauseWords((DeathCause)d));
                    parts.Add(line.downs[d] == 1 ? what
                        : line.downs[d] == 2 ? Texts.F("{0} twice", what)
                        : Texts.F("{0} {1} times", what, line.downs[d]));
                }

            // For example, the corn twice and the dog once gives "3: the corn twice, the dog".
            return times + ": " + string.Join(", ", parts.ToArray());
        }

        public static string EndWords(End end)
        {
            switch (end)
            {
                case End.Escaped: return "flew out";
                case End.LeftBehind: return "left behind";
                case End.Downed: return "down";
                case End.Left: return "left the game";
                default: return "standing";
            }
        }

        public static RunSummary FromBytes(byte[] bytes)
        {
            // Fewer than three bytes cannot hold the version, count and cause count.
            if (bytes == null || bytes.Length < 3) return null;
            try
            {
                using (var ms = new MemoryStream(bytes))
                using (var r = new BinaryReader(ms))
                {
                    byte version = r.ReadByte();
                    // Version 1 has no winnings in it, and is read with none rather than refused.
                    if (version != 1 && version != 2) return null;

                    int count = r.ReadByte();
                    int causeCount = r.ReadByte();
                    // Sizes out of range are refused as a whole.
                    if (count > MostLines || causeCount > 32) return null;

                    // A cause not known here is read but not credited to anybody.
                    var s = new RunSummary();
                    for (int i = 0; i < count; i++)
                    {
                        var l = new Line
                        {
                            id = r.ReadUInt64(),
                            character = r.ReadInt32(),
                            seconds = Sane(r.ReadSingle()),
                            items = r.ReadUInt16(),
                            parts = r.ReadUInt16(),
                            revives = r.ReadUInt16(),
                            metres = Sane(r.ReadSingle())
                        };
                        for (int d = 0; d < causeCount; d++)
                        {
                            // Read even where there is no such cause here, so the layout stays in step.
                            int n = r.ReadUInt16();
                            // Causes past the ones known here are dropped. Causes known here but
                            // absent from the data stay at zero.
                            if (d < Causes) l.downs[d] = n;
                        }
                        byte end = r.ReadByte();
                        // An end value not known here is read as Left.
                        l.end = end > (byte)End.Left ? End.Left : (End)end;
                        if (version >= 2)
                        {
                            l.winnings = r.ReadInt32();
                            l.played = r.ReadBoolean();
                        }
                        s.Lines.Add(l);
                    }
                    return s;
                }
            }
            catch (EndOfStreamException) { return null; }
        }
    }
}
