using System.Collections.Generic;
using System.Linq;
using Husk.Core;
using Husk.Net;
using UnityEngine;

namespace Husk.Items
{
    /// <summary>
    /// Scatters the house's eight pickups around their rooms, different each visit like
    /// everything else, and remembers the pickups so the game can say 'Items 3/8'.
    /// </summary>
    public class ItemSpawner : MonoBehaviour
    {
        [SerializeField] private ItemsTuning tuning;
        /// <summary>
        /// One prefab per item, in the same order as the ItemId list (key, note, whisky bottle, ...).
        /// </summary>
        [Tooltip("One prefab per item, in the same order as the ItemId list (key, note, whisky bottle, ...).")]
        [SerializeField] private GameObject[] itemPrefabs;
        [SerializeField] private GameObject fuelCanPrefab;
        [SerializeField] private GameObject sprayCanPrefab;

        /// <summary>
        /// The item pickups spawned this visit (one per room).
        /// </summary>
        public IReadOnlyList<ItemPickup> Items { get { return items; } }
        /// <summary>
        /// The lighter-fluid cans spawned this visit.
        /// </summary>
        public IReadOnlyList<FuelPickup> FuelCans { get { return fuelCans; } }
        /// <summary>
        /// The spray cans spawned this visit.
        /// </summary>
        public IReadOnlyList<SprayPickup> SprayCans { get { return sprayCans; } }
        /// <summary>
        /// True once the items have been placed this visit.
        /// </summary>
        public bool Spawned { get; private set; }
        /// <summary>
        /// The spot each thing spawned so far was put: items, then fuel, then the rest. Spots already used are kept for this visit.
        /// </summary>
        public IReadOnlyList<Vector3> UsedSpots { get { return usedSpots; } }

        /// <summary>
        /// The spawner in the scene, or null in scenes without one (the Title scene).
        /// </summary>
        public static ItemSpawner Instance { get; private set; }

        private void Awake()
        {
            // With more than one spawner, the last one to wake becomes Instance.
            Instance = this;
        }

        private void OnDestroy()
        {
            // Clears only if this is still the registered spawner, so a newer one that woke later
            // stays.
            if (Instance == this) Instance = null;
        }

        /// <summary>
        /// The prefab that spawns for this item, using this scene's spawner (its tuning is per house). Null in scenes without one.
        /// </summary>
        public static GameObject PrefabFor(ItemId id)
        {
            // Falls back to a scene search when no spawner has run Awake yet, so a caller that
            // runs earlier still gets the prefab.
            ItemSpawner instance = Instance != null ? Instance : Object.FindAnyObjectByType<ItemSpawner>(); //@Performance-Ok:authored
            int index = (int)id;

            // Ids outside the prefab array give null rather than throwing.
            if (instance == null || instance.itemPrefabs == null || index < 0 || index >= instance.itemPrefabs.Length) return null;
            return instance.itemPrefabs[index];
        }

        private void Start()
        {
            // In a co-op session nothing spawns here; placement waits for SpawnFromSeed so every
            // peer builds from one seed.
            if (CoopNetwork.Instance != null) return;

            // A fixedSeed of 0 means a fresh seed from the tick count each run.
            int seed = tuning.fixedSeed != 0 ? tuning.fixedSeed : System.Environment.TickCount;

            // Stored before spawning so the value can be read and sent to a guest.
            Seed = seed;
            Spawn(new System.Random(seed));
        }

        /// <summary>
        /// Places every item using the seed the host sent, so a guest sees the host's layout.
        /// Nothing happens if the items are already down this visit.
        /// </summary>
        public void SpawnFromSeed(int seed)
        {
            Seed = seed;
            Spawn(new System.Random(seed));
        }

        /// <summary>
        /// The seed this visit's layout was made from; the host sends it so a guest sees the same layout.
        /// </summary>
        public int Seed { get; private set; }

        /// <summary>
        /// The HidingPlace.All indexes the items were put down at this visit, in item order, so a guest spawns its prefab on the same shelf.
        /// </summary>
        public IReadOnlyList<int> UsedPlaces { get { return usedPlaces; } }

        /// <summary>
        /// Host and guest get the same layout only while every random draw comes in the same order,
        /// so reordering steps here or in the helpers breaks the match.
        /// </summary>
        private void Spawn(System.Random random)
        {
            // A second call, from Start or from SpawnFromSeed, places nothing more.
            if (Spawned) return;

            Spawned = true;
            IReadOnlyList<HidingPlace> hiding = HidingPlace.All;

            // Floor-plan houses choose a place per (room, container) pair against the spawn
            // table. Houses with fewer hiding places use the spawn points instead.
            if (hiding.Count >= 8) SpawnInPlaces(hiding, random);
            else SpawnOnSideTables(random);

            // Outside fuel is drawn after the house from the same Random, and it skips spots near
            // cans already placed in the house.
            PlaceFuelOutside(ComfortSpawner.FarmSpots(0f, 0f), tuning.fuelCansOnFarm, random);
            PlaceFuelOutside(ThingSpawner.ZoneSpots(), tuning.fuelCansInZones, random);
        }

        /// <summary>
        /// Loose items on the floor otherwise (version 0.22.0): each one goes
        /// behind a sober closed door, in a kitchen cupboard, or on a shelf, by the rule table
        /// in <see cref="HidingPlacePicker"/>. Held ones are never put out.
        /// </summary>
        private void SpawnInPlaces(IReadOnlyList<HidingPlace> hiding, System.Random random)
        {
            // A shut place is described by its container's kind, an open one by its own kind.
            HidingPlacePicker.Place[] places = new HidingPlacePicker.Place[hiding.Count];
            for (int i = 0; i < hiding.Count; i++)
                places[i] = new HidingPlacePicker.Place(hiding[i].roomName, hiding[i].floor,
                    hiding[i].wing, hiding[i].Shut,
                    hiding[i].Shut ? hiding[i].container.kind : hiding[i].kind);

            // Indexes into hiding, one per item; fewer than 8 come back when too few rooms
            // qualify.
            List<int> item = HidingPlacePicker.PickItems(places, GameInfo.TotalItems, random);
            if (item.Count < GameInfo.TotalItems)
                Debug.LogError("[HUSK] Only " + item.Count + " rooms have a hiding place, but "
                    + GameInfo.TotalItems + " items are needed.");

            // Capped by both the picks and the prefabs, so a short prefab array leaves picks
            // unused.
            int spawned = Mathf.Min(item.Count, itemPrefabs.Length);
            List<GameObject> things = new List<GameObject>();
            // Instantiated before matching because HeightOf measures the renderers of live
            // objects.
            for (int i = 0; i < spawned; i++)
                things.Add(Object.Instantiate(itemPrefabs[i], hiding[item[i]].transform.position,
                    Quaternion.identity, transform));

            // Big tins on the high shelves, small keys where the ladders are.
            int[] order = MatchHeights(item.GetRange(0, spawned).ConvertAll(i => hiding[i].maxHeight),
                things.ConvertAll(HeightOf));
            // order[i] is the index of the thing for place item[i]; item i's prefab may end up on
            // another item's place.
            for (int i = 0; i < spawned; i++)
            {
                HidingPlace place = hiding[item[i]];
                // One rotation draw per place, kept in step with the other peer's draws.
                float turn = (float)random.NextDouble() * 360f;
                GameObject thing = things[order[i]];

                place.Put(thing, turn, false);
                usedSpots.Add(place.transform.position);
                // Indexes go in as things are put down: item places, then fuel, then spray.
                usedPlaces.Add(item[i]);
            }

            // Items is in prefab order, not in the place order of UsedPlaces.
            foreach (GameObject thing in things) items.Add(thing.GetComponent<ItemPickup>());

            List<int> taken = new List<int>(item);

            // Height-limited shelves are added to taken, so fuel and spray cans only go on places
            // without a limit.
            for (int i = 0; i < hiding.Count; i++)
                if (hiding[i].maxHeight > 0f && !taken.Contains(i)) taken.Add(i);

            // The lighter fluid and the spray can go out where the items do, but never on
            // the same place.
            foreach (int at in HidingPlacePicker.PickFree(hiding.Count, taken, tuning.fuelCanCount, random))
            {
                GameObject fuel = Object.Instantiate(fuelCanPrefab, hiding[at].transform.position,
                    Quaternion.identity, transform);

                hiding[at].Put(fuel, (float)random.NextDouble() * 360f, false);

                FuelPickup pickup = fuel.GetComponent<FuelPickup>();
                pickup.refillFraction = tuning.fuelCanRefillFraction;
                fuelCans.Add(pickup);
                usedSpots.Add(hiding[at].transform.position);
                usedPlaces.Add(at);
            }

            // With no spray prefab, no draws are made here, so the outside fuel picks that follow
            // shift.
            if (sprayCanPrefab != null)
                foreach (int at in HidingPlacePicker.PickFree(hiding.Count, taken, tuning.sprayCanCount, random))
                {
                    GameObject can = Object.Instantiate(sprayCanPrefab, hiding[at].transform.position,
                        Quaternion.identity, transform);

                    hiding[at].Put(can, (float)random.NextDouble() * 360f, false);

                    SprayPickup pickup = can.GetComponent<SprayPickup>();
                    pickup.seconds = tuning.sprayCanSeconds;
                    sprayCans.Add(pickup);
                    usedSpots.Add(hiding[at].transform.position);
                    usedPlaces.Add(at);
                }

            int shut = 0;
            foreach (int at in item) if (hiding[at].Shut) shut++;

            Debug.Log("[HUSK] Items hidden: " + item.Count + " in " + item.Count + " rooms, "
                + shut + " of them shut away; " + hiding.Count + " hiding places in the house.");
        }

        /// <summary>
        /// How tall a loose thing is: the height of everything in it apart from its glowing
        /// core, so a tin and its glow count as one thing.
        /// </summary>
        public static float HeightOf(GameObject thing)
        {
            // Tracks whether bounds are set, since a default Bounds sits at the origin and
            // Encapsulate would stretch it there.
            bool first = false;
            Bounds all = new Bounds();

            foreach (Renderer one in thing.GetComponentsInChildren<Renderer>())
            {
                if (one.name == "Glint") continue;
                // Only mesh renderers count; particles and other renderers add no height.
                if (!(one is MeshRenderer || one is SkinnedMeshRenderer)) continue;

                if (!first)
                {
                    all = one.bounds;
                    first = true;
                }
                else
                {
                    all.Encapsulate(one.bounds);
                }
            }

            // A thing with no mesh reports 0 and fits under any shelf.
            return first ? all.size.y : 0f;
        }

        /// <summary>
        /// Which thing goes on which shelf: every shelf with a height limit
        /// gets the first thing left that fits under it, or the smallest left if none fits;
        /// shelves without a limit take whatever is left, every shelf taken.
        /// Returns, for each shelf, the index of the thing to put on it.
        /// </summary>
        public static int[] MatchHeights(IList<float> maxHeight, IList<float> height)
        {
            // height needs at least as many entries as maxHeight. Example: limits {0.3, 0, 0.5},
            // heights {0.6, 0.2, 0.4} give {1, 0, 2}.
            int count = maxHeight.Count;
            int[] onShelf = new int[count];
            bool[] used = new bool[count];

            for (int i = 0; i < count; i++) onShelf[i] = -1;

            for (int shelf = 0; shelf < count; shelf++)
            {
                // A limit of 0 or less means none; those shelves are filled in the second pass,
                // after the limited ones have chosen.
                if (maxHeight[shelf] <= 0f) continue;

                // The first thing left that fits under this shelf.
                int pick = -1;
                for (int thing = 0; thing < count && pick < 0; thing++)
                    if (!used[thing] && height[thing] <= maxHeight[shelf]) pick = thing;

                // None fits (thing taller than every shelf left) - take the smallest left.
                if (pick < 0)
                    for (int thing = 0; thing < count; thing++)
                        if (!used[thing] && (pick < 0 || height[thing] < height[pick])) pick = thing;

                onShelf[shelf] = pick;
                // Each limited shelf takes a thing, so every index is used once.
                used[pick] = true;
            }

            // Shelves without a height limit - whatever is unused goes there.
            int remaining = 0;
            for (int shelf = 0; shelf < count; shelf++)
            {
                // remaining only moves forward, because used entries never clear.
                if (onShelf[shelf] >= 0) continue;
                while (used[remaining]) remaining++;
                onShelf[shelf] = remaining;
                used[remaining] = true;
            }

            return onShelf;
        }

        private void SpawnOnSideTables(System.Random random)
        {
            ItemSpawnPoint[] spots = Object.FindObjectsByType<ItemSpawnPoint>(FindObjectsSortMode.None);

            // FindObjectsByType gives no guaranteed order, so sort by name to make the
            // picks deterministic.
            System.Array.Sort(spots, (a, b) => string.CompareOrdinal(a.name, b.name));

            string[] rooms = new string[spots.Length];
            for (int i = 0; i < spots.Length; i++) rooms[i] = spots[i].roomName;

            List<int> item = ItemSpawnPicker.PickItemPoints(rooms, GameInfo.TotalItems, random);

            if (item.Count < GameInfo.TotalItems)
                Debug.LogError("[HUSK] Only " + item.Count + " rooms have a spawn point, but "
                    + GameInfo.TotalItems + " items are needed.");

            // Side-table items get no Put call and add nothing to UsedPlaces.
            for (int i = 0; i < item.Count && i < itemPrefabs.Length; i++)
            {
                Quaternion turn = Quaternion.Euler(0f, (float)random.NextDouble() * 360f, 0f);
                GameObject one = Object.Instantiate(itemPrefabs[i], spots[item[i]].transform.position, turn, transform);
                items.Add(one.GetComponent<ItemPickup>());
                usedSpots.Add(one.transform.position);
            }

            List<int> taken = new List<int>(item);

            // The fuel cans go in rooms that do not already hold an item.
            foreach (int at in ItemSpawnPicker.PickFreePoints(spots.Length, taken, tuning.fuelCanCount, random))
            {
                // Added so the spray can cannot land on a fuel can's point.
                taken.Add(at);

                GameObject fuel = Object.Instantiate(fuelCanPrefab, spots[at].transform.position,
                    Quaternion.identity, transform);

                FuelPickup pickup = fuel.GetComponent<FuelPickup>();
                pickup.refillFraction = tuning.fuelCanRefillFraction;
                fuelCans.Add(pickup);
                usedSpots.Add(fuel.transform.position);
            }

            // The spray can in a third room of its own.
            if (sprayCanPrefab != null)
                foreach (int at in ItemSpawnPicker.PickFreePoints(spots.Length, taken, tuning.sprayCanCount, random))
                {
                    taken.Add(at);

                    GameObject can = Object.Instantiate(sprayCanPrefab, spots[at].transform.position,
                        Quaternion.identity, transform);

                    SprayPickup pickup = can.GetComponent<SprayPickup>();
                    pickup.seconds = tuning.sprayCanSeconds;
                    sprayCans.Add(pickup);
                    usedSpots.Add(can.transform.position);
                }
        }

        /// <summary>
        /// Extras scattered outside: a hand of the given spots chosen at random, where
        /// no fuel can already is.
        /// </summary>
        private void PlaceFuelOutside(List<Vector3> spots, int count, System.Random random)
        {
            // Shuffle so the same spots are not picked every run.
            for (int i = spots.Count - 1; i > 0; i--)
            {
                // Shuffles the caller's list in place.
                int j = random.Next(0, i + 1);
                Vector3 swap = spots[i]; spots[i] = spots[j]; spots[j] = swap;
            }

            int placed = 0;

            foreach (Vector3 spot in spots)
            {
                if (placed >= count) break;

                bool taken = false;

                // Any fuel can within 6 units, house ones included, rules a spot out, so fewer
                // than count may be placed.
                foreach (FuelPickup one in fuelCans)
                    if (one != null && Vector3.Distance(one.transform.position, spot) < 6f)
                    {
                        taken = true;
                        break;
                    }

                if (taken) continue;

                GameObject fuel = Object.Instantiate(fuelCanPrefab, spot,
                    Quaternion.Euler(0f, (float)random.NextDouble() * 360f, 0f), transform);
                RestOn.Surface(fuel, spot.y);

                FuelPickup pickup = fuel.GetComponent<FuelPickup>();
                pickup.refillFraction = tuning.fuelCanRefillFraction;
                fuelCans.Add(pickup);
                usedSpots.Add(fuel.transform.position);
                placed++;
            }
        }

        /// <summary>
        /// Never cleared; the Spawned guard keeps a second spawn from adding to them.
        /// </summary>
        private readonly List<ItemPickup> items = new List<ItemPickup>();
        private readonly List<FuelPickup> fuelCans = new List<FuelPickup>();
        private readonly List<SprayPickup> sprayCans = new List<SprayPickup>();
        private readonly List<Vector3> usedSpots = new List<Vector3>();
        private readonly List<int> usedPlaces = new List<int>();
    }
}
