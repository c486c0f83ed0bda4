using UnityEngine;

namespace Husk.Creatures
{
    /// <summary>
    /// The world Willie knows: the Creek, the prairie and its standing spots.
    ///
    /// Pure arithmetic - nothing in here may touch the scene.
    /// </summary>
    public static class WilliePlaces
    {
        /// The Creek: X of its centre line.
        public static float CreekX => 250f;
        public static float CreekHalfWidth => 4f;

        /// The free prairie plateau - the wander area, by design.
        public static readonly Rect Prairie = new(-95f, -393f, 216f, 322.5f);
        /// Standing places - plateau corners and far edge, spread out.
        public static readonly Vector2[] Spots =
        {
            new(-60f, -120f), new(-30f, -160f), new(10f, -130f), new(60f, -150f), new(95f, -200f),
            new(-70f, -220f), new(-20f, -250f), new(40f, -240f), new(80f, -290f),
            new(-55f, -310f), new(0f, -330f), new(55f, -350f),
        };

        public struct Plan { public int whistleSpot, wakeSpot; public float wakeAt; }

        /// Both halves of the night, alike on every copy with the same seed.
        public static Plan From(int seed, WillieTuning tuning)
        {
            // Every copy must draw Next, Next, then NextDouble in this order; adding or reordering
            // a draw changes the plan on every copy at once.
            var random = new System.Random(seed ^ 0x57EA3B);
            var whistle = random.Next(Spots.Length);
            // A different spot for the wake - one at each, never two at one.
            var wake = (whistle + 1 + random.Next(Spots.Length - 1)) % Spots.Length;
            var earliest = tuning != null ? tuning.wakeEarliestSeconds : 300f;
            var latest = tuning != null ? tuning.wakeLatestSeconds : 600f;
            // Swapped bounds collapse to earliest rather than give a time before it.
            if (latest < earliest)
            {
                latest = earliest;
            }
            // With 300 and 600 and a draw of 0.5 the wake comes at 450.
            var at = earliest + (float)random.NextDouble() * (latest - earliest);
            return new Plan { whistleSpot = whistle, wakeSpot = wake, wakeAt = at };
        }

        public static bool InHouse(Vector2 p, float margin = 0f)
        {
            return p.x >= -14f - margin && p.x <= 30f + margin
                && p.y >= -6f - margin && p.y <= 20f + margin;
        }

        /// Straight to the nearest wall (and a little through
        /// it) - whatever side of it he was on.
        public static Vector2 OutOfTheHouse(Vector2 p)
        {
            if (!InHouse(p, 1.5f))
            {
                return p;
            }
            // Pushed 1.6 past the wall, just beyond the 1.5 test, so a second call returns the
            // point unchanged. On a tie west wins, then east, then south.
            float west = -14f - 1.6f, east = 30f + 1.6f, south = -6f - 1.6f, north = 20f + 1.6f;
            float d0 = p.x - west, d1 = east - p.x, d2 = p.y - south, d3 = north - p.y;
            float min = Mathf.Min(Mathf.Min(d0, d1), Mathf.Min(d2, d3));
            if (min == d0)
            {
                return new Vector2(west, p.y);
            }

            if (min == d1)
            {
                return new Vector2(east, p.y);
            }

            if (min == d2)
            {
                return new Vector2(p.x, south);
            }

            return new Vector2(p.x, north);
        }

        /// If the thing between them is the Creek: where to stop and
        /// where he drops in. False if they are on the same side.
        /// (nearEdge is how far from the Creek's edge he may be.)
        public static bool AcrossTheCreek(Vector2 me, Vector2 target,
            float nearEdge, out Vector2 from, out Vector2 to)
        {
            from = to = default;
            float wx = CreekX, half = CreekHalfWidth + 0.8f, sx = me.x - wx, tx = target.x - wx;
            // No crossing if either end is in the water or its 0.8 clearance, both are on one
            // side, he is more than nearEdge from the bank, or the target is more than 80 past the
            // far bank.
            if (Mathf.Abs(sx) < half || Mathf.Abs(tx) < half
                || Mathf.Sign(sx) == Mathf.Sign(tx)
                || Mathf.Abs(sx) - half > nearEdge || Mathf.Abs(tx) - half > 80f)
            {
                return false;
            }

            // Y is taken where the line meets the near bank: me at x 240, target at 270, bank at
            // 245.2 gives 5.2 of 30, about 17% of the way.
            float side = Mathf.Sign(sx), y = Mathf.Lerp(me.y, target.y,
                Mathf.Clamp01((Mathf.Abs(sx) - half) / Mathf.Max(0.1f, Mathf.Abs(target.x - me.x))));
            from = new Vector2(wx + side * half, y);
            to = new Vector2(wx - side * half, y);
            return true;
        }

        /// A wander goal around him (X/Y in 2D), kept inside the map
        /// and out of the house.
        public static Vector2 WanderGoal(Vector2 me, float angle01, float distance01, float radius)
        {
            float ang = angle01 * Mathf.PI * 2f;
            // The step is 40% to 100% of radius, before the map clamp and the house push.
            float d = Mathf.Lerp(radius * 0.4f, radius, distance01);
            var g = me + new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * d;
            g.x = Mathf.Clamp(g.x, -385f, 400f);
            g.y = Mathf.Clamp(g.y, -385f, 400f);
            return OutOfTheHouse(g);
        }

        public static System.Collections.Generic.IEnumerable<Vector2> AllSpots => Spots;
    }
}
