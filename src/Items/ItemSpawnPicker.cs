using System;
using System.Collections.Generic;

namespace Husk.Items
{
    /// <summary>Unity-free decisions for placing the items, so a plain test can check them.</summary>
    public static class ItemSpawnPicker
    {
        /// <summary>Choose which spawn points receive items: at most one item to a room.</summary>
        public static List<int> PickItemPoints(IReadOnlyList<string> roomOfEachPoint, int count, Random random)
        {
            List<int> chosen = new List<int>();
            HashSet<string> rooms = new HashSet<string>();
            // Points are seen in shuffled order and the first point of each room wins. So each
            // point in a room is equally likely, and rooms with more points are likelier to be
            // picked. Fewer than count come back when there are fewer rooms.
            foreach (int i in Shuffled(roomOfEachPoint.Count, random))
            {
                if (chosen.Count >= count)
                {
                    break;
                }

                if (rooms.Add(roomOfEachPoint[i]))
                {
                    chosen.Add(i);
                }
            }

            return chosen;
        }

        /// <summary>Choose point indexes for the rest of a batch, avoiding every index already taken.</summary>
        public static List<int> PickFreePoints(int pointCount, ICollection<int> taken, int count, Random random)
        {
            List<int> chosen = new List<int>();
            foreach (int i in Shuffled(pointCount, random))
            {
                if (chosen.Count >= count)
                {
                    break;
                }

                // taken is only read here; the chosen indexes are not added to it.
                if (!taken.Contains(i))
                {
                    chosen.Add(i);
                }
            }

            return chosen;
        }

        private static int[] Shuffled(int n, Random random)
        {
            int[] indexes = new int[n];
            for (int i = 0; i < n; i++)
            {
                indexes[i] = i;
            }
            for (int i = n - 1; i > 0; i--)
            {
                int j = random.Next(i + 1);
                int tmp = indexes[i];
                indexes[i] = indexes[j];
                indexes[j] = tmp;
            }

            return indexes;
        }
    }
}
