using System;
using System.Collections.Generic;
using UnityEngine;

namespace Husk.Audio
{
    public class GunfirePlan
    {
        /// <summary>
        /// The barrage bit of a gunfire seed. Both machines need the same draws to make the
        /// same barrage, so whether a seed means a barrage is carried in the seed itself;
        /// seeds without the bit keep every draw they have always had.
        /// </summary>
        public const int BarrageBit = 1 << 30;

        public bool IsEmpty
        {
            get { return recorded < 0 && shots.Count == 0; }
        }

        public static bool IsBarrage(int seed) { return (seed & BarrageBit) != 0; }

        /// <summary>Any seed, made to say "a barrage".</summary>
        public static int BarrageSeed(int any) { return (any & ~BarrageBit) | BarrageBit; }

        /// <summary>
        /// A barrage: the recorded burst when there is one, plus several guns firing single
        /// shots for the barrage's length, each from its own place — several guns, not one
        /// metronome. The shots are sorted by time. The seed says which (see <see cref="BarrageBit"/>).
        /// </summary>
        public static GunfirePlan MakeBarrage(int seed, GunfireTuning tuning, int recordedBursts, int singleShots)
        {
            // The plan is the sequence of draws, so their order and count must not change or two
            // machines with one seed hear different barrages. recordedBursts and singleShots must
            // be equal on both.
            var random = new System.Random(seed);
            var plan = new GunfirePlan();
            if (recordedBursts > 0)
            {
                plan.recorded = random.Next(recordedBursts);
                plan.pitch = Between(random, tuning.pitch.x, tuning.pitch.y);
            }
            // With no single shots, only the recorded burst plays, or nothing.
            if (singleShots == 0) return plan;
            // At least one gun, even if barrageGuns is 0 or less.
            for (int gun = 0; gun < Math.Max(1, tuning.barrageGuns); gun++)
            {
                var position = new Vector3(Between(random, -tuning.spread, tuning.spread), 0f, Between(random, -tuning.spread, tuning.spread));
                float pitch = Between(random, tuning.pitch.x, tuning.pitch.y);
                // Each gun starts within the first half second, and every shot is before
                // barrageSeconds.
                float delay = Between(random, 0f, 0.5f);
                while (delay < tuning.barrageSeconds)
                {
                    plan.shots.Add(new GunfireShot
                    {
                        delay = delay,
                        clip = random.Next(singleShots),
                        pitch = pitch * Between(random, 0.98f, 1.02f),
                        volume = Between(random, 0.55f, 0.95f),
                        offset = position + new Vector3(Between(random, -2f, 2f), 0f, Between(random, -2f, 2f)),
                    });
                    delay += Between(random, tuning.barrageGap.x, tuning.barrageGap.y);
                }
            }
            plan.shots.Sort((a, b) => a.delay.CompareTo(b.delay));
            return plan;
        }

        public static GunfirePlan Make(int seed, GunfireTuning tuning, int recordedBursts, int singleShots)
        {
            var random = new System.Random(seed);
            var plan = new GunfirePlan();
            // NextDouble is drawn only when both kinds exist, which changes every later draw.
            bool useRecorded = recordedBursts > 0 && (singleShots == 0 || random.NextDouble() < tuning.chanceOfRecordedBurst);
            if (useRecorded)
            {
                plan.recorded = random.Next(recordedBursts);
                plan.pitch = Between(random, tuning.pitch.x, tuning.pitch.y);
                return plan;
            }
            if (singleShots == 0) return plan;

            int a = Math.Min(tuning.shotsInABurst.x, tuning.shotsInABurst.y);
            int b = Math.Max(tuning.shotsInABurst.x, tuning.shotsInABurst.y);
            // The bounds work either way round, with at least one shot. Next's upper bound is
            // exclusive, hence + 1, so (3, 6) gives 3 to 6 shots.
            int count = random.Next(Math.Max(1, a), Math.Max(1, b) + 1);
            float delay = 0f;
            for (int i = 0; i < count; i++)
            {
                plan.shots.Add(new GunfireShot
                {
                    delay = delay,
                    clip = random.Next(singleShots),
                    pitch = Between(random, tuning.pitch.x, tuning.pitch.y),
                    volume = Between(random, 0.65f, 1f),
                    offset = new Vector3(Between(random, -tuning.spread, tuning.spread), 0f, Between(random, -tuning.spread, tuning.spread)),
                });
                delay += Between(random, tuning.secondsBetweenShots.x, tuning.secondsBetweenShots.y);
            }
            return plan;
        }

        /// <summary>
        /// Where a burst's guns are: past the end of the barricaded street, somewhere along it —
        /// so it is heard as gunfire down there rather than off one speaker where this one lies.
        /// `towardsTheEdge` need not be horizontal or a unit: only its flat direction is kept.
        /// </summary>
        public static Vector3 PickSource(Vector3 barricade, Vector3 towardsTheEdge, GunfireTuning tuning, System.Random random)
        {
            var out2d = new Vector3(towardsTheEdge.x, 0f, towardsTheEdge.z);
            // A vertical or zero direction uses world forward.
            out2d = out2d.sqrMagnitude > 0.0001f ? out2d.normalized : Vector3.forward;
            // Horizontal and at a right angle to out2d: the guns spread sideways along the street.
            // The height stays the barricade's.
            var along = Vector3.Cross(Vector3.up, out2d);
            float beyond = Between(random, tuning.beyondTheEdge.x, tuning.beyondTheEdge.y);
            float side = Between(random, -tuning.alongTheEdge, tuning.alongTheEdge);
            return barricade + out2d * beyond + along * side;
        }

        /// <summary>
        /// Where a burst is heard from: `source` itself when it is at least `nearest` away
        /// on the flat, otherwise the point that far from the listener in the same direction,
        /// at the source's height.
        /// </summary>
        public static Vector3 AudiblePosition(Vector3 listener, Vector3 source, float nearest)
        {
            Vector3 flat = source - listener;
            flat.y = 0f;
            float distance = flat.magnitude;
            if (distance >= nearest) return source;
            // A source straight above the listener is pushed towards world forward.
            Vector3 direction = distance > 0.01f ? flat / distance : Vector3.forward;
            // For example, a listener at the origin, a source at (3, 5, 4) and nearest = 10 give a
            // flat distance of 5, so the point is (6, 5, 8).
            return new Vector3(listener.x + direction.x * nearest, source.y, listener.z + direction.z * nearest);
        }

        private static float Between(System.Random random, float a, float b)
        {
            float low = Math.Min(a, b);
            float high = Math.Max(a, b);
            // NextDouble is below 1, so high itself is never returned. Equal ends give that value.
            return low + (float)random.NextDouble() * (high - low);
        }

        /// <summary>Which recorded burst plays (`-1`: none).</summary>
        public int recorded = -1;
        /// <summary>The recorded burst's pitch.</summary>
        public float pitch = 1f;
        public readonly List<GunfireShot> shots = new List<GunfireShot>();
        public GunfirePlan() {}
    }
}
