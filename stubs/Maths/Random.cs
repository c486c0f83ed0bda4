// Stand-in for UnityEngine.Random: a seedable xorshift128 generator with Unity's ranges and shapes.
using System;

namespace UnityEngine
{
    public partial class Random
    {
        [Serializable]
        public struct State
        {
            /// <summary>
            /// These four seed words are public fields here, unlike Unity, whose Random.State keeps
            /// them private, so callers there can only save and restore a whole state through
            /// Random.state.
            /// </summary>
            public int s0, s1, s2, s3;
        }

        static uint a, b, c, d;

        // Seeded from the clock at start, as Unity does; InitState makes a run repeatable.
        static Random() { InitState(Environment.TickCount); }

        public static void InitState(int seed)
        {
            a = (uint)seed;
            b = a * 1812433253u + 1u;
            c = b * 1812433253u + 1u;
            d = c * 1812433253u + 1u;
        }

        public static State state
        {
            get => new State { s0 = (int)a, s1 = (int)b, s2 = (int)c, s3 = (int)d };
            set { a = (uint)value.s0; b = (uint)value.s1; c = (uint)value.s2; d = (uint)value.s3; }
        }

        static uint Next()
        {
            uint t = a ^ (a << 11);
            a = b; b = c; c = d;
            d = d ^ (d >> 19) ^ t ^ (t >> 8);
            return d;
        }

        // 0..1, both ends included.
        public static float value => (Next() & 0x7FFFFFu) / 8388607f;

        // Float range: both ends included.
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;

        // Int range: max excluded (min when they are equal).
        public static int Range(int minInclusive, int maxExclusive)
        {
            if (minInclusive < maxExclusive) return (int)(minInclusive + (long)(Next() % (uint)((long)maxExclusive - minInclusive)));
            if (minInclusive > maxExclusive) return (int)(minInclusive - (long)(Next() % (uint)((long)minInclusive - maxExclusive)));
            return minInclusive;
        }

        public static Vector2 insideUnitCircle
        {
            get
            {
                float angle = value * 2f * Mathf.PI, r = (float)Math.Sqrt(value);
                return new Vector2(r * (float)Math.Cos(angle), r * (float)Math.Sin(angle));
            }
        }

        public static Vector3 onUnitSphere
        {
            get
            {
                float z = Range(-1f, 1f), angle = value * 2f * Mathf.PI, r = (float)Math.Sqrt(Math.Max(0f, 1f - z * z));
                return new Vector3(r * (float)Math.Cos(angle), r * (float)Math.Sin(angle), z);
            }
        }

        public static Vector3 insideUnitSphere => onUnitSphere * (float)Math.Cbrt(value);

        // A uniformly spread rotation.
        public static Quaternion rotation
        {
            get
            {
                float u1 = value, u2 = value * 2f * Mathf.PI, u3 = value * 2f * Mathf.PI;
                float s1 = (float)Math.Sqrt(1f - u1), s2 = (float)Math.Sqrt(u1);
                return new Quaternion(s1 * (float)Math.Sin(u2), s1 * (float)Math.Cos(u2), s2 * (float)Math.Sin(u3), s2 * (float)Math.Cos(u3));
            }
        }
    }
}
