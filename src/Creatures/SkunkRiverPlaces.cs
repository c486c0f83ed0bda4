using UnityEngine;

namespace Husk.Creatures
{
    /// <summary>
    /// Where things are along the creek: the water's line, the bridge, and the
    /// spots beside the water, stated here instead of guessed by whoever walks.
    /// The CreekX ribbon is 4 m each side of the water's centre line.
    /// </summary>
    public static class SkunkRiverPlaces
    {
        /// <summary>
        /// The water spans x 246 to 254 and z -393 to 407. Every spot and helper below is measured
        /// from these.
        /// </summary>
        public const float CreekX = 250f;
        public const float CreekHalfWidth = 4f;
        public const float CreekSouth = -393f;
        public const float CreekNorth = 407f;

        public const float BridgeSouth = -48.5f;
        public const float BridgeNorth = -41.5f;
        public const float BridgeZ = -45f;

        /// <summary>The zone's west edge.</summary>
        public const float ZoneWestEdge = 121f;

        /// <summary>
        /// Built on the first read of Spots and kept from then on.
        /// </summary>
        private static Spot[] spots;
        public static System.Collections.Generic.IReadOnlyList<Spot> Spots =>
            spots ?? (spots = MakeSpots());

        private static Spot[] MakeSpots()
        {
            // The places you stand along the water. Each carries its trigger and
            // the exact centres to water and to bank, so no beast ever reasons
            // about placement again.
            var list = new System.Collections.Generic.List<Spot>();
            // The south banks, in the order you pass them.
            list.Add(Bank("south reach, west bank", -345f, -1f));
            list.Add(Bank("south reach, east bank", -262f, +1f));
            list.Add(Bank("willow bend, west bank", -178f, -1f));
            // East bank below the bridge.
            list.Add(Bank("below the bridge, east bank", -104f, +1f));
            // The bridge's water and bank points lie on the west side 7 m south of its centre, at
            // z -52, past BridgeSouth.
            list.Add(new Spot { name = "the bridge", trigger = new Vector2(CreekX, BridgeZ), radius = 12f,
                        side = -1f, water = new Vector2(CreekX - (CreekHalfWidth - 1.6f), BridgeZ - 7f),
                        bank = new Vector2(CreekX - (CreekHalfWidth + 1.2f), BridgeZ - 7f) });
            // The crossings: the stepping stones (z 20) and the old dock (z 59).
            list.Add(Crossing("the stepping stones", 19.7f, +1f));
            // A crossing's water and bank points sit 2.5 m south of it, so the dock's are at z
            // 56.3 on the west side.
            list.Add(Crossing("the old dock", 58.8f, -1f));
            // Above the dock: four banks up to the north end.
            list.Add(Bank("north meadow, east bank", 128f, +1f));
            list.Add(Bank("cottonwood stand, west bank", 205f, -1f));
            list.Add(Bank("north reach, east bank", 283f, +1f));
            list.Add(Bank("far north, west bank", 362f, -1f));
            return list.ToArray();
        }

        /// <summary>
        /// Trigger 2.5 m outside the edge, water 1.6 m inside it, bank 1.2 m outside. For side -1
        /// at z -345: trigger x 243.5, water 247.6, bank 244.8.
        /// </summary>
        private static Spot Bank(string name, float z, float side) => new Spot
        {
            name = name, side = side, radius = 9f,
            trigger = new Vector2(CreekX + side * (CreekHalfWidth + 2.5f), z),
            water = new Vector2(CreekX + side * (CreekHalfWidth - 1.6f), z),
            bank = new Vector2(CreekX + side * (CreekHalfWidth + 1.2f), z),
        };

        // A crossing is on top of the water: the foot of it is beside the water.
        private static Spot Crossing(string name, float z, float side) => new Spot
        {
            name = name, side = side, radius = 10f,
            trigger = new Vector2(CreekX, z),
            water = new Vector2(CreekX + side * (CreekHalfWidth - 1.6f), z - 2.5f),
            bank = new Vector2(CreekX + side * (CreekHalfWidth + 1.2f), z - 2.5f)
        };

        public struct Spot
        {
            public string name;
            public Vector2 trigger;     // the hot spot's centre (x, z)
            public float radius;        // trigger radius
            public Vector2 water;       // where the creature goes under: the nearest water
            public Vector2 bank;        // where it comes up: the nearest dry land
            public float side;          // -1 the west bank, +1 east
        }

        /// <summary>Distance from the water's edge: 0 while it is in the water.</summary>
        public static float FromRiver(Vector3 p)
        {
            // Uses x only, so a point past either end still measures to the edge. x 260 gives 10 -
            // 4 = 6.
            return Mathf.Max(0f, Mathf.Abs(p.x - CreekX) - CreekHalfWidth);
        }

        /// <summary>The bank beside a position (the bank on its side of the creek).</summary>
        public static Vector2 EdgeBeside(Vector3 p)
        {
            // A point exactly on the centre line counts as east.
            float side = p.x >= CreekX ? +1f : -1f;
            // z is clamped, so a point beyond either end gets the end of the creek.
            return new Vector2(CreekX + side * (CreekHalfWidth + 1.2f),
                        Mathf.Clamp(p.z, CreekSouth, CreekNorth));
        }

        /// <summary>The water beside a position: the nearest water centre.</summary>
        public static Vector2 WaterBeside(Vector3 p)
        {
            float side = p.x >= CreekX ? +1f : -1f;
            return new Vector2(CreekX + side * (CreekHalfWidth - 1.6f),
                        Mathf.Clamp(p.z, CreekSouth, CreekNorth));
        }

        public static bool InWater(Vector3 p)
        {
            // Edges count as water. Unlike FromRiver, a point past either end of the creek is
            // never in the water.
            return Mathf.Abs(p.x - CreekX) <= CreekHalfWidth && p.z >= CreekSouth
                   && p.z <= CreekNorth;
        }

        /// <summary>Index of the spot whose water is nearest a position.</summary>
        public static int NearestSpot(Vector3 p)
        {
            int best = -1; float bestSq = float.MaxValue;
            for (int i = 0; i < Spots.Count; i++)
            {
                // Compares squared distances to each spot's water point, not its trigger. A tie
                // keeps the earlier spot.
                float d = (Spots[i].water - new Vector2(p.x, p.z)).sqrMagnitude;
                if (d < bestSq) { bestSq = d; best = i; }
            }
            return best;
        }

        /// <summary>The spot whose hot-spot trigger the player stands inside, or
        /// -1; the nearest one if several overlap.</summary>
        public static int SpotTriggeredBy(Vector3 p)
        {
            int best = -1; float bestD = float.MaxValue;
            for (int i = 0; i < Spots.Count; i++)
            {
                float d = Vector2.Distance(Spots[i].trigger, new Vector2(p.x, p.z));
                // Inside means distance at most the radius. A tie keeps the earlier spot.
                if (d <= Spots[i].radius && d < bestD) { bestD = d; best = i; }
            }
            return best;
        }
    }
}
