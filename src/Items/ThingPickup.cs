using System.Collections.Generic;
using Husk.Core;
using Husk.Net;
using Husk.UI;
using Husk.World;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Husk.Items
{
    /// <summary>
    /// A find on the ground. Stand by it, press E, and take the [thing]
    /// ([amount]).
    /// </summary>
    public class ThingPickup : MonoBehaviour, IInteractable
    {
        public BagThing thing;

        public PickupKind source = PickupKind.Dropped;

        /// <summary>The pickup's number on the wire: a pickup from a spread
        /// is its slot in the list.</summary>
        public int index;

        static int soloIds;

        /// <summary>The house items lying out as pickups, so a save can
        /// write them down.</summary>
        public static IReadOnlyList<ThingPickup> DroppedHouseItems => droppedHouseItems;
        static readonly List<ThingPickup> droppedHouseItems = new List<ThingPickup>();

        /// <summary>The glow on a findable pickup: plane parts, the seat and
        /// the keys.</summary>
        public static readonly Color FindableGlow = new Color(0.30f, 0.24f, 0.14f);

        /// <summary>
        /// Statics are reset on load, so nothing carries over between play sessions when the editor
        /// skips the domain reload.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            soloIds = 0;
            droppedHouseItems.Clear();
        }

        static void MakeFindable(GameObject go)
        {
            // The glow goes through the model's own shader, so the texture and
            // the cloth stay what they are.
            MaterialPropertyBlock block = new MaterialPropertyBlock();
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
            {
                // The block is read first so values already set on the renderer survive. The true
                // above includes inactive children.
                r.GetPropertyBlock(block);
                block.SetColor("_GlowColor", FindableGlow);
                block.SetFloat("_Glow", 1f);
                r.SetPropertyBlock(block);
            }
            // A flat card above it, with the glint material the house
            // pickups use.
            Material glint = GlintMaterial();
            // With no glint material found, only the shader glow shows.
            if (glint == null)
            {
                return;
            }
            GameObject plate = new GameObject("Glint");
            plate.transform.SetParent(go.transform, false);
            plate.transform.localPosition = new Vector3(0f, 0.25f, 0f);
            plate.AddComponent<MeshFilter>().sharedMesh = Resources.GetBuiltinResource<Mesh>("Quad.fbx");
            MeshRenderer glintRenderer = plate.AddComponent<MeshRenderer>();
            glintRenderer.sharedMaterial = glint;
            glintRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            glintRenderer.receiveShadows = false;
        }

        static Material glintMaterial;
        static Material GlintMaterial()
        {
            if (glintMaterial != null)
            {
                return glintMaterial;
            }
            // The material is borrowed from the first ItemPickup with a Glint child that has one.
            // Once found it is cached, and while none is found every call searches the scene
            // again.
            foreach (ItemPickup pickup in Object.FindObjectsByType<ItemPickup>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                Transform plate = pickup.transform.Find("Glint");
                Renderer r = plate != null ? plate.GetComponent<Renderer>() : null;
                if (r != null && r.sharedMaterial != null)
                {
                    glintMaterial = r.sharedMaterial;
                    break;
                }
            }
            return glintMaterial;
        }

        /// <summary>The prompt: take the [thing] ([amount]).</summary>
        public string Prompt
        {
            get
            {
                // Cigarettes show a rounded count. Any other kind with an empty figure gets a
                // prompt without parentheses.
                string amount = thing.kind == ThingKind.Cigarettes ? Mathf.RoundToInt(thing.amount).ToString() : ThingNames.Figure(thing);
                return string.IsNullOrEmpty(amount) ? Texts.F("E: take {0}", ThingNames.The(thing)) : Texts.F("E: take {0} ({1})", ThingNames.The(thing), amount);
            }
        }

        public void Interact()
        {
            // Without room in the hands, nothing happens and no request goes out.
            if (!PlayerHands.RoomFor(thing))
            {
                return;
            }
            // Online, the shared run decides who takes it.
            if (GameManager.Online && CoopRun.Instance != null)
            {
                // The pickup is not destroyed here.
                CoopRun.Instance.AskToTake(this);
                return;
            }
            TakeHere();
        }

        /// <summary>Carry it: a game decided this, or the game is one-person.</summary>
        public void TakeHere()
        {
            // Offline, a house item goes to the GameManager. If it is refused, the pickup stays on
            // the ground. Online, house items go into the hands like anything else.
            if (thing.kind == ThingKind.HouseItem && !GameManager.Online)
            {
                if (GameManager.Instance == null || !GameManager.Instance.CollectItem((ItemId)thing.sub))
                {
                    return;
                }
            }
            else
            {
                PlayerHands.Receive(thing);
                PlayerNotice.Show(Texts.F("Picked up: {0}", ThingNames.Name(thing)), 3f);
            }
            // OnDestroy takes it off the house-item list.
            Object.Destroy(gameObject);
        }

        public static int NextSoloId()
        {
            // Pre-increment, so the first id after a reset is 1.
            return ++soloIds;
        }

        /// <summary>
        /// Makes the posed model and the pickup on it, at the given spot and
        /// turn.
        /// </summary>
        public static ThingPickup Make(BagThing thing, Vector3 where, float yaw, PickupKind source, int index, Transform parent)
        {
            GameObject body = ThingLooks.Make(thing, parent, true);
            body.name = (source == PickupKind.Dropped ? "Dropped: " : "") + ThingNames.ShortEnglish(thing.kind);
            body.transform.SetPositionAndRotation(where, Quaternion.Euler(0f, yaw, 0f));
            RestOn.Surface(body, where.y);
            if (parent == null && GameManager.Instance != null)
            {
                // An unparented pickup is moved into the GameManager's scene, not left in
                // whichever scene is active.
                SceneManager.MoveGameObjectToScene(body, GameManager.Instance.gameObject.scene);
            }
            ThingPickup pickup = body.AddComponent<ThingPickup>();
            pickup.thing = thing;
            pickup.source = source;
            pickup.index = index;
            if (thing.kind == ThingKind.HouseItem)
            {
                // Every house-item pickup is listed, whatever its source.
                droppedHouseItems.Add(pickup);
            }
            if (Findable(thing.kind))
            {
                MakeFindable(body);
            }
            return pickup;
        }

        /// <summary>True for a pickup it pays off to find: a plane part, its
        /// seat, and the keys.</summary>
        public static bool Findable(ThingKind kind)
        {
            return kind == ThingKind.PlanePart || kind == ThingKind.PlaneSeat || kind == ThingKind.PlaneKeys;
        }

        void OnDestroy()
        {
            droppedHouseItems.Remove(this);
        }
    }

    /// <summary>
    /// Puts out the scattered finds once the house and comfort spawners are
    /// done, from a seed taken from the house's, so every player gets the
    /// same spread.
    /// </summary>
    public class ThingSpawner : MonoBehaviour
    {
        public static ThingSpawner Instance { get; private set; }

        public IReadOnlyList<ThingPickup> Pickups => pickups;
        readonly List<ThingPickup> pickups = new List<ThingPickup>();

        public bool Spawned { get; private set; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            Instance = null;
            takenEarly.Clear();
        }

        static readonly List<int> takenEarly = new List<int>();

        /// <summary>Take this pickup of the spread out: now if it is there,
        /// else when it comes up.</summary>
        public static void RemoveWhenSpawned(int index)
        {
            if (Instance != null && Instance.Spawned)
            {
                // A pickup already destroyed compares equal to null in Unity. That means a
                // repeated or out-of-range index does nothing.
                if (index >= 0 && index < Instance.pickups.Count && Instance.pickups[index] != null)
                {
                    Object.Destroy(Instance.pickups[index].gameObject);
                }
            }
            else
            {
                // An index that arrives before the spread exists is kept and replayed at the end
                // of Spawn. Awake clears this list, so only indexes queued after this spawner
                // wakes are kept.
                takenEarly.Add(index);
            }
        }

        void Awake()
        {
            Instance = this;
            // Any indexes queued before this Awake are dropped.
            takenEarly.Clear();
        }

        void OnDestroy()
        {
            if (Instance == this)
            {
                Instance = null;
            }
        }

        void Update()
        {
            if (Spawned)
            {
                return;
            }
            ItemSpawner house = FindAnyObjectByType<ItemSpawner>();
            ComfortSpawner comfort = ComfortSpawner.Instance;
            if (house == null || !house.Spawned || comfort == null || !comfort.Spawned)
            {
                return;
            }
            // Spawning waits until both the house and comfort spawners have put their things out,
            // because their UsedSpots decide which spots are free. XORing the house seed with a
            // fixed number gives this spread its own random stream, yet the same seed on every
            // machine still rolls the same pickups in the same order.
            Spawn(new System.Random(house.Seed ^ 29719));
        }

        public const float HouseClearance = 0.9f;

        void Spawn(System.Random random)
        {
            // Spawned is set before anything else, so Update never spawns twice. It must also be
            // true before the replay loop at the end, or RemoveWhenSpawned would add to takenEarly
            // while that list is being enumerated.
            Spawned = true;
            ThingTuning t = ThingTuning.Load();
            // Free spots: the places nothing else has been put out on.
            List<Vector3> taken = new List<Vector3>();
            if (ComfortSpawner.Instance != null)
            {
                taken.AddRange(ComfortSpawner.Instance.UsedSpots);
            }
            ItemSpawner house = FindAnyObjectByType<ItemSpawner>();
            if (house != null)
            {
                taken.AddRange(house.UsedSpots);
            }
            List<Vector3> houseSpots = Free(ComfortSpawner.HouseSpots(), taken);
            List<Vector3> farm = Free(ComfortSpawner.FarmSpots(0f, 0f), taken);
            // The second spots are added after Free, so they are filtered by the wider
            // HouseClearance checks below rather than the 0.4 m one.
            houseSpots.AddRange(HouseSecondSpots());
            if (house != null)
            {
                houseSpots.RemoveAll(spot => NearAny(spot, house.UsedSpots, HouseClearance));
            }
            if (ComfortSpawner.Instance != null)
            {
                houseSpots.RemoveAll(spot => NearAny(spot, ComfortSpawner.Instance.UsedSpots, HouseClearance));
            }
            // These extra farm sets are added after Free, so they are only filtered near the house
            // zone.
            farm.AddRange(ComfortSpawner.FarmSpots(0.27f, 0.8f));
            farm.AddRange(ComfortSpawner.FarmSpots(-0.27f, 0.8f));
            farm.AddRange(ComfortSpawner.FarmSpots(0.42f, 1.2f));
            farm.AddRange(ComfortSpawner.FarmSpots(-0.42f, 1.2f));
            if (house != null)
            {
                // Farm spots near the house keep clear of what the house
                // already put out.
                farm.RemoveAll(spot => HouseZone.IsNear(spot) && NearAny(spot, house.UsedSpots, HouseClearance));
            }
            if (ComfortSpawner.Instance != null)
            {
                farm.RemoveAll(spot => HouseZone.IsNear(spot) && NearAny(spot, ComfortSpawner.Instance.UsedSpots, HouseClearance));
            }
            // The order of the Place calls, and of the kinds inside each, is part of the seeded
            // result. Every call shuffles with the same random, so reordering changes the whole
            // spread.
            int iHouse = Place(houseSpots, random, t,
                (ThingKind.Flashlight, t.flashlightsInHouse), (ThingKind.Carbide, t.carbideInHouse),
                (ThingKind.MedKit, t.medKitsInHouse), (ThingKind.Inhaler, t.inhalersInHouse),
                (ThingKind.Battery, t.batteriesInHouse), (ThingKind.Food, t.foodInHouse), (ThingKind.Water, t.waterInHouse));
            int iFarm = Place(farm, random, t,
                (ThingKind.Flashlight, t.flashlightsOnFarm), (ThingKind.Battery, t.batteriesOnFarm),
                (ThingKind.MedKit, t.medKitsOnFarm), (ThingKind.Inhaler, t.inhalersOnFarm),
                (ThingKind.Carbide, t.carbideOnFarm), (ThingKind.Food, t.foodOnFarm), (ThingKind.Water, t.waterOnFarm));
            List<Vector3> zones = Free(ZoneSpots(), taken);
            // Just outside the dense forest's edge.
            List<Vector3> denseEdge = DenseForestEdgeSpots(t.denseForestEdgeOut);
            int nHouse = houseSpots.Count;
            int nFarm = farm.Count;
            int nZones = zones.Count;
            int nDenseEdge = denseEdge.Count;
            int iZones = Place(zones, random, t,
                (ThingKind.Food, t.foodInZones), (ThingKind.Water, t.waterInZones));
            Place(denseEdge, random, t,
                (ThingKind.Food, t.foodByDenseForest), (ThingKind.Water, t.waterByDenseForest));
            // Place returned how many spots it used from the front of each shuffled list. Dropping
            // those leaves only the unused spots for the walkies.
            houseSpots.RemoveRange(0, iHouse);
            farm.RemoveRange(0, iFarm);
            zones.RemoveRange(0, iZones);
            // The walkies, last, on what is spare.
            Place(houseSpots, random, t, (ThingKind.WalkieTalkie, t.walkieTalkiesInHouse));
            Place(farm, random, t, (ThingKind.WalkieTalkie, t.walkieTalkiesOnFarm));
            Place(zones, random, t, (ThingKind.WalkieTalkie, t.walkieTalkiesInZones));
            UnityEngine.Debug.Log($"[HUSK] New finds put out: {pickups.Count} things; free places: {nHouse} in the house, {nFarm} on the farm, {nZones} out in the zones, {nDenseEdge} by the dense forest.");
            foreach (int index in takenEarly)
            {
                RemoveWhenSpawned(index);
            }
            takenEarly.Clear();
        }

        /// <summary>
        /// Second spots in the house: a little to either side of each item
        /// spawn point the house left unused, where a fixed surface lies
        /// flat at the same height.
        /// </summary>
        public static List<Vector3> HouseSecondSpots()
        {
            ItemSpawnPoint[] points = FindObjectsByType<ItemSpawnPoint>(FindObjectsSortMode.None);
            // FindObjectsByType with no sorting gives no fixed order. Sorting by name keeps the
            // spot list, and so the seeded spread, the same on every machine.
            System.Array.Sort(points, (a, b) => string.CompareOrdinal(a.name, b.name));
            List<Vector3> taken = new List<Vector3>();
            ItemSpawner house = FindAnyObjectByType<ItemSpawner>();
            if (house != null && house.Spawned)
            {
                taken.AddRange(house.UsedSpots);
            }
            List<Vector3> spots = new List<Vector3>();
            foreach (ItemSpawnPoint point in points)
            {
                Vector3 at = point.transform.position;
                bool used = false;
                foreach (Vector3 other in taken)
                {
                    // A spawn point within 0.4 m of a spot the house used counts as used.
                    if (Vector3.Distance(other, at) < 0.4f)
                    {
                        used = true;
                        break;
                    }
                }
                if (used)
                {
                    continue;
                }
                foreach (float side in new[] { 0.17f, -0.17f })
                {
                    Vector3 probe = at + point.transform.right * side;
                    // The ray starts 0.3 m above the probe and reaches 0.6 m, so it finds surfaces
                    // up to 0.3 m below the probe.
                    if (!ComfortSpawner.SurfaceBelow(probe + Vector3.up * 0.3f, 0.6f, ComfortSpawner.FixedSurface, out RaycastHit hit))
                    {
                        continue;
                    }
                    // HouseClearance doubles as a slope limit here. A normal.y of 0.9 allows a
                    // tilt of about 26 degrees. The surface must also be within 3 cm of the spawn
                    // point's height.
                    if (Mathf.Abs(hit.point.y - at.y) > 0.03f || hit.normal.y < HouseClearance)
                    {
                        continue;
                    }
                    // The spot keeps the spawn point's own height, not the hit's.
                    spots.Add(new Vector3(probe.x, at.y, probe.z));
                }
            }
            return spots;
        }

        /// <summary>The ground spots beside the zones' markers: first one
        /// side of each, then the other.</summary>
        public static List<Vector3> ZoneSpots()
        {
            List<ZoneMarker> markers = new List<ZoneMarker>();
            foreach (ZoneMarker marker in FindObjectsByType<ZoneMarker>(FindObjectsSortMode.None))
            {
                // Cessna markers and the Farmstead zone get no zone spots.
                if (marker.kind != ZoneMarker.Kind.Cessna && marker.zone != "Farmstead")
                {
                    markers.Add(marker);
                }
            }
            // Sorted by name for the same reason: the seeded shuffle needs the same starting order
            // everywhere.
            markers.Sort((a, b) => string.CompareOrdinal(a.name, b.name));
            List<Vector3> spots = new List<Vector3>();
            foreach (ZoneMarker marker in markers)
            {
                if (OnTheGround(marker.transform.position + marker.transform.right * 1.5f, 2f, out Vector3 at))
                {
                    spots.Add(at);
                }
            }
            foreach (ZoneMarker marker in markers)
            {
                // Every marker's first-side spot comes before any second-side spot. The second
                // side lies 2.2 m to the left and 0.8 m forward.
                if (OnTheGround(marker.transform.position - marker.transform.right * 2.2f + marker.transform.forward * 0.8f, 2f, out Vector3 side))
                {
                    spots.Add(side);
                }
            }
            return spots;
        }

        /// <summary>
        /// Spots a way past each dense forest's edge, on the navmesh and not
        /// inside the forest.
        /// </summary>
        public static List<Vector3> DenseForestEdgeSpots(float edgeOut)
        {
            List<Vector3> spots = new List<Vector3>();
            foreach (Rect rect in DenseForest.Regions)
            {
                // Eight probes per region: the middle of each edge, plus one more on each edge,
                // shifted 25 m or 22 m along it. The Rect's y is world z.
                Vector2[] along =
                {
                    new Vector2(rect.center.x, rect.yMin - edgeOut),
                    new Vector2(rect.center.x, rect.yMax + edgeOut),
                    new Vector2(rect.xMin - edgeOut, rect.center.y),
                    new Vector2(rect.xMax + edgeOut, rect.center.y),
                    new Vector2(rect.center.x - 25f, rect.yMin - edgeOut),
                    new Vector2(rect.center.x + 25f, rect.yMax + edgeOut),
                    new Vector2(rect.xMin - edgeOut, rect.center.y + 22f),
                    new Vector2(rect.xMax + edgeOut, rect.center.y - 22f),
                };
                foreach (Vector2 at in along)
                {
                    // SamplePosition takes a radius. A probe with no navmesh within 5 m of height
                    // 0 gives no spot.
                    if (OnTheGround(new Vector3(at.x, 0f, at.y), 5f, out Vector3 close) && !DenseForest.IsInDenseForest(close))
                    {
                        spots.Add(close);
                    }
                }
            }
            return spots;
        }

        /// <summary>The nearest navmesh point to a spot, dropped onto a flat
        /// surface below it where there is one.</summary>
        static bool OnTheGround(Vector3 near, float reach, out Vector3 spot)
        {
            spot = near;
            if (!UnityEngine.AI.NavMesh.SamplePosition(near, out UnityEngine.AI.NavMeshHit hit, reach, UnityEngine.AI.NavMesh.AllAreas))
            {
                return false;
            }
            // The spot is lifted 5 mm off the surface. The downward ray finds a surface up to 1 m
            // below the navmesh point, and keeps it only if its normal.y is above 0.7, about 45
            // degrees.
            spot = hit.position + Vector3.up * 0.005f;
            if (Physics.Raycast(hit.position + Vector3.up * 0.5f, Vector3.down, out RaycastHit down, 1.5f, ~0, QueryTriggerInteraction.Ignore) && down.normal.y > 0.7f)
            {
                spot = down.point + Vector3.up * 0.005f;
            }
            return true;
        }

        /// <summary>True when a spot is within the horizontal reach of
        /// another on about the same level.</summary>
        static bool NearAny(Vector3 spot, IReadOnlyList<Vector3> others, float reach)
        {
            foreach (Vector3 other in others)
            {
                // Spots more than 1.5 m apart in height never block each other, so another floor
                // or level does not count.
                if (Mathf.Abs(other.y - spot.y) > 1.5f)
                {
                    continue;
                }
                float dx = other.x - spot.x;
                float dz = other.z - spot.z;
                // The squared distances are compared, so no square root is needed.
                if (dx * dx + dz * dz < reach * reach)
                {
                    return true;
                }
            }
            return false;
        }

        static List<Vector3> Free(List<Vector3> spots, List<Vector3> taken)
        {
            List<Vector3> result = new List<Vector3>();
            foreach (Vector3 spot in spots)
            {
                bool used = false;
                foreach (Vector3 other in taken)
                {
                    if (Vector3.Distance(spot, other) < 0.4f)
                    {
                        used = true;
                        break;
                    }
                }
                if (!used)
                {
                    result.Add(spot);
                }
            }
            return result;
        }

        int Place(List<Vector3> spots, System.Random random, ThingTuning t, params (ThingKind kind, int count)[] wanted)
        {
            // Spots are shuffled in place and used from the front. taken counts across all kinds,
            // so earlier kinds win when spots run out. For example, 5 spots asked for 3
            // flashlights and 4 med kits give 3 flashlights and 2 med kits.
            Shuffle(spots, random);
            int taken = 0;
            foreach ((ThingKind kind, int count) in wanted)
            {
                for (int i = 0; i < count && taken < spots.Count; i++, taken++)
                {
                    float yaw = (float)random.NextDouble() * 360f;
                    float roll = (float)random.NextDouble();
                    float charge = kind == ThingKind.Flashlight ? Mathf.Lerp(t.foundChargeLow, t.foundChargeHigh, roll) : 1f;
                    int sub = kind == ThingKind.Food ? random.Next(0, ThingNames.Foods.Length) : 0;
                    // A pickup's index is its slot in pickups, and RemoveWhenSpawned looks pickups
                    // up by that slot. Each pickup draws yaw, then roll, then (for food only) a
                    // sub. Changing the number or order of these draws moves every later pickup
                    // for the same seed.
                    pickups.Add(ThingPickup.Make(new BagThing(kind, sub, charge), spots[taken], yaw, PickupKind.Thing, pickups.Count, transform));
                }
            }
            return taken;
        }

        static void Shuffle(List<Vector3> list, System.Random random)
        {
            for (int i = list.Count - 1; i > 0; i--)
            {
                int other = random.Next(0, i + 1);
                (list[i], list[other]) = (list[other], list[i]);
            }
        }
    }

    /// <summary>
    /// How things stack in one pickup: the medicine, the food, the water,
    /// the inhaler, the batteries and the carbide are counted; cigarettes
    /// stack too; everything else is one to a pickup.
    /// </summary>
    public static class ThingStacks
    {
        public static bool Counted(ThingKind kind)
        {
            return kind == ThingKind.MedKit || kind == ThingKind.Food || kind == ThingKind.Water || kind == ThingKind.Inhaler || kind == ThingKind.Battery || kind == ThingKind.Carbide;
        }

        /// <summary>
        /// The most one pickup carries, from the stack config; 1 for the
        /// kinds that do not stack.
        /// </summary>
        public static int Limit(ThingKind kind)
        {
            StackTuning t = StackTuning.Load();
            return kind switch
            {
                ThingKind.Cigarettes => Mathf.Max(1, t.cigarettes),
                ThingKind.Food => Mathf.Max(1, t.food),
                ThingKind.Water => Mathf.Max(1, t.water),
                ThingKind.MedKit => Mathf.Max(1, t.medKits),
                ThingKind.Inhaler => Mathf.Max(1, t.inhalers),
                ThingKind.Battery => Mathf.Max(1, t.batteries),
                ThingKind.Carbide => Mathf.Max(1, t.carbide),
                _ => 1
            };
        }

        static bool Whole(float amount)
        {
            // Whole means at least 0.999 and within 0.01 of an integer. For example, 2.995 counts,
            // while 0.5 and 1.02 do not.
            return amount >= 0.999f && Mathf.Abs(amount - Mathf.Round(amount)) < 0.01f;
        }

        /// <summary>True for a thing that counts to more than one.</summary>
        public static bool Stackable(BagThing t)
        {
            if (t.IsEmpty || Limit(t.kind) <= 1)
            {
                return false;
            }
            if (t.kind == ThingKind.Cigarettes)
            {
                // Cigarettes stack even with a fractional amount, once they reach 0.5.
                return t.amount >= 0.5f;
            }
            return Counted(t.kind) && Whole(t.amount);
        }

        /// <summary>How many a thing counts to: the whole count for
        /// cigarettes or a counted kind, else 1.</summary>
        public static int Units(BagThing t)
        {
            if (t.IsEmpty)
            {
                return 0;
            }
            if (t.kind == ThingKind.Cigarettes || Counted(t.kind) && Whole(t.amount))
            {
                // Mathf.RoundToInt rounds halves to even, and the floor is 1. So 2.5 gives 2, and
                // 0.5 gives 1.
                return Mathf.Max(1, Mathf.RoundToInt(t.amount));
            }
            return 1;
        }

        /// <summary>The same thing holding the given number of units, or
        /// nothing for none.</summary>
        public static BagThing WithUnits(BagThing t, int units)
        {
            // Zero or fewer units give Nothing, never a thing with amount 0.
            if (units <= 0)
            {
                return BagThing.Nothing;
            }
            t.amount = units;
            return t;
        }

        /// <summary>True for two of the same stackable kind and sub.</summary>
        public static bool CanCombine(BagThing a, BagThing b)
        {
            // Kind and sub must match, and both sides must be stackable, so a fractional amount
            // never merges.
            return a.kind == b.kind && a.sub == b.sub && Stackable(a) && Stackable(b);
        }

        /// <summary>The units taken off one thing at a time: the whole count
        /// for cigarettes, else one.</summary>
        public static int OneOff(BagThing t)
        {
            if (t.kind != ThingKind.Cigarettes)
            {
                return 1;
            }
            return Units(t);
        }

        /// <summary>The units split off a stack: 0 unless 2 or more, one of a
        /// counted kind, half of the cigarettes.</summary>
        public static int SplitOff(BagThing t)
        {
            int units = Units(t);
            if (!Stackable(t) || units < 2)
            {
                return 0;
            }
            // 7 cigarettes split off 3. A stack of 5 med kits splits off 1.
            return t.kind != ThingKind.Cigarettes ? 1 : units / 2;
        }

        /// <summary>"x3" for a counted kind with more than one, else "".</summary>
        public static string CountFigure(BagThing t)
        {
            return !Counted(t.kind) || Units(t) <= 1 ? "" : "x" + Units(t);
        }
    }
}
