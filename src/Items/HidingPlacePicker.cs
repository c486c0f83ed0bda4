using System;
using System.Collections.Generic;

namespace Husk.Items
{
    /// <summary>The picking of hiding places, apart from Unity so a plain test can check it.</summary>
    public static class HidingPlacePicker
    {
        /// <summary>How many of the items should be shut away: a third, rounded up.</summary>
        public static int ShutWanted(int items)
        {
            // Rounds up: 8 items give 10 / 3 = 3 shut places, 3 items give 1, and 0 items give 0.
            return (items + 2) / 3;
        }

        /// <summary>
        /// One spot an item could lie in. Two places are in the same room only when room, floor and
        /// wing all match.
        /// </summary>
        public struct Place
        {
            public string room;
            /// <summary>Which floor the room is on, so two rooms can share a name without being the same room.</summary>
            public int floor;
            /// <summary>Which wing of that floor the room is in. A wing of a floor is a part of the house.</summary>
            public string wing;
            public bool shut;
            /// <summary>What kind of thing it is.</summary>
            public PlaceKind kind;
            public Place(string room, int floor, string wing, bool shut)
                : this(room, floor, wing, shut, PlaceKind.SideTable)
            {
            }

            public Place(string room, int floor, string wing, bool shut, PlaceKind kind)
            {
                this.room = room;
                this.floor = floor;
                // Places built here never carry a null wing.
                this.wing = wing ?? "";
                this.shut = shut;
                this.kind = kind;
            }

            /// <summary>A whole part of the house an item might be hidden in: one wing of one floor.</summary>
            public string Part { get { return wing + "/" + floor; } }
        }

        /// <summary>Choose the places an item may be in, at most one item to a room, and shuttable
        /// hiding places kept to a third and spread so no kind of place is used for more items than
        /// another.
        ///
        /// Each pass goes through the parts of the house in a shuffled order and takes one room from
        /// each. When a pass places nothing, first the spreading of kinds is dropped, and then the
        /// quota of shut places.
        /// </summary>
        public static List<int> PickItems(IReadOnlyList<Place> places, int count, Random random)
        {
            // Group place indexes by room, and rooms by part. The room key carries the part, so
            // "east/1/kitchen" and "west/1/kitchen" are two different rooms.
            Dictionary<string, List<int>> placesOfRoom = new Dictionary<string, List<int>>();
            Dictionary<string, List<string>> roomsOfPart = new Dictionary<string, List<string>>();
            List<string> parts = new List<string>();
            for (int i = 0; i < places.Count; i++)
            {
                string roomKey = places[i].Part + "/" + places[i].room;
                List<int> inRoom;
                if (!placesOfRoom.TryGetValue(roomKey, out inRoom))
                {
                    placesOfRoom[roomKey] = inRoom = new List<int>();
                    string part = places[i].Part;
                    List<string> rooms;
                    if (!roomsOfPart.TryGetValue(part, out rooms))
                    {
                        roomsOfPart[part] = rooms = new List<string>();
                        parts.Add(part);
                    }
                    rooms.Add(roomKey);
                }
                inRoom.Add(i);
            }

            // The parts are sorted so that the pass order depends on the seed and the set of
            // parts, not on the order the places came in.
            parts.Sort(StringComparer.Ordinal);

            List<int> chosen = new List<int>();
            Dictionary<PlaceKind, int> used = new Dictionary<PlaceKind, int>();
            // With 8 items, 3 shut places are owed.
            int shutLeft = Math.Min(ShutWanted(count), count);
            bool balance = true;
            // Each pass either takes rooms, removing them, or drops a rule. Once both rules are
            // dropped every visited part yields a room, so at most two passes can place nothing
            // and the loop ends. Fewer than count come back when the rooms run out.
            while (chosen.Count < count)
            {
                // These are the parts that still have an untouched room.
                List<string> rooms = parts.FindAll(p => roomsOfPart[p].Count > 0);
                if (rooms.Count == 0)
                {
                    break;
                }

                Shuffle(rooms, random);

                int before = chosen.Count;
                foreach (string part in rooms)
                {
                    if (chosen.Count >= count)
                    {
                        break;
                    }

                    int remaining = count - chosen.Count;
                    List<string> todo = roomsOfPart[part];
                    // This is int.MaxValue when no shut place is left, which lets every kind pass
                    // the filters below.
                    int least = LeastUse(roomsOfPart, placesOfRoom, places, used);
                    bool relax = !balance;
                    // Every remaining pick must be shut to meet the quota, e.g. 2 shut places owed
                    // with 2 items left.
                    bool mustShut = shutLeft > 0 && shutLeft >= remaining;
                    // Also lean to shut rooms once the rooms with any shut place left are no more
                    // than the shut places still owed.
                    bool preferShut = mustShut || (shutLeft > 0 && ShutRoomsLeft(roomsOfPart, placesOfRoom, places) <= shutLeft);
                    List<string> candidates = todo;
                    if (preferShut)
                    {
                        candidates = todo.FindAll(r => placesOfRoom[r].Exists(i => places[i].shut && (relax || Use(used, places[i].kind) <= least)));
                        if (candidates.Count == 0 && mustShut)
                        {
                            // This part gives no room on this pass. If no part does, the pass
                            // places nothing and a rule is dropped.
                            continue;
                        }
                        if (candidates.Count == 0)
                        {
                            // no shuttable place of a least-used kind is left here: any shuttable one will do,
                            // and failing that any room.
                            relax = true;
                            candidates = todo.FindAll(r => placesOfRoom[r].Exists(i => places[i].shut));
                            if (candidates.Count == 0)
                            {
                                candidates = todo;
                                // This lets the room's open places be picked below.
                                preferShut = false;
                            }
                        }
                    }

                    // The list is never empty here: a part is only visited while it has rooms, and
                    // each fallback keeps a non-empty list.
                    string room = candidates[random.Next(candidates.Count)];
                    todo.Remove(room);

                    List<int> inRoom = placesOfRoom[room];
                    List<int> unused = inRoom.FindAll(i => places[i].shut && (relax || Use(used, places[i].kind) <= least));
                    List<int> open = inRoom.FindAll(i => !places[i].shut);
                    // a shut place is always used when shut ones are wanted or nothing else is there; otherwise
                    // half the rooms use one while the quota lasts, and a fifth of the rest.
                    bool useShut = unused.Count > 0 && (preferShut || open.Count == 0 || (shutLeft > 0 && random.NextDouble() < 0.5) || random.NextDouble() < 0.2);
                    // A room with neither an eligible shut place nor an open one still gives one
                    // of its shut places, and that counts toward the quota below.
                    List<int> pool = useShut ? unused : open.Count > 0 ? open : inRoom;
                    int id = pool[random.Next(pool.Count)];
                    chosen.Add(id);
                    if (places[id].shut)
                    {
                        // Only shut places are counted per kind, so the spreading of kinds applies
                        // to shut places alone.
                        used[places[id].kind] = Use(used, places[id].kind) + 1;
                        // Shut picks beyond the quota are allowed; the count just stays at zero.
                        if (shutLeft > 0)
                        {
                            shutLeft--;
                        }
                    }
                }

                // First stop spreading kinds. If a pass still places nothing after that, stop
                // requiring shut places.
                if (chosen.Count == before)
                {
                    if (balance)
                    {
                        balance = false;
                    }
                    else
                    {
                        shutLeft = 0;
                    }
                }
            }

            return chosen;
        }

        /// <summary>How many rooms nothing has been placed in yet still have a shuttable hiding place.</summary>
        private static int ShutRoomsLeft(Dictionary<string, List<string>> roomsOfPart, Dictionary<string, List<int>> placesOfRoom, IReadOnlyList<Place> places)
        {
            int left = 0;
            foreach (List<string> rooms in roomsOfPart.Values)
            {
                foreach (string room in rooms)
                {
                    if (HasShut(places, placesOfRoom[room]))
                    {
                        left++;
                    }
                }
            }
            return left;
        }

        private static int Use(Dictionary<PlaceKind, int> used, PlaceKind kind)
        {
            int count;
            return used.TryGetValue(kind, out count) ? count : 0;
        }

        /// <summary>How often the least-used shuttable kind has been used so far, over every
        /// place still to be looked at.</summary>
        private static int LeastUse(Dictionary<string, List<string>> roomsOfPart, Dictionary<string, List<int>> placesOfRoom, IReadOnlyList<Place> places, Dictionary<PlaceKind, int> used)
        {
            int least = int.MaxValue;
            foreach (List<string> rooms in roomsOfPart.Values)
            {
                foreach (string room in rooms)
                {
                    foreach (int i in placesOfRoom[room])
                    {
                        if (places[i].shut)
                        {
                            least = Math.Min(least, Use(used, places[i].kind));
                        }
                    }
                }
            }
            return least;
        }

        private static bool HasShut(IReadOnlyList<Place> places, List<int> inRoom)
        {
            foreach (int i in inRoom)
            {
                if (places[i].shut)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Fisher–Yates in place: each order is equally likely when Next is uniform.
        /// </summary>
        private static void Shuffle<T>(List<T> list, Random random)
        {
            for (int i = list.Count - 1; i > 0; i--)
            {
                int j = random.Next(i + 1);
                T tmp = list[i];
                list[i] = list[j];
                list[j] = tmp;
            }
        }

        /// <summary>Choose point indexes for the rest of a batch, avoiding every index already taken,
        /// and mark the chosen ones as taken.</summary>
        public static List<int> PickFree(int placeCount, ICollection<int> taken, int count, Random random)
        {
            List<int> order = new List<int>(placeCount);
            for (int i = 0; i < placeCount; i++)
            {
                order.Add(i);
            }
            Shuffle(order, random);

            List<int> chosen = new List<int>();
            foreach (int i in order)
            {
                if (chosen.Count >= count)
                {
                    break;
                }

                if (!taken.Contains(i))
                {
                    chosen.Add(i);
                    taken.Add(i);
                }
            }
            return chosen;
        }
    }
}
