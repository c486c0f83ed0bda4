using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using Husk.Core;
using Husk.Net;

namespace Husk.Items
{
    /// <summary>
    /// Puts a few packs of cigarettes and a few bottles somewhere it is likely to
    /// take a while to find — the house, or the farmstead.
    ///
    /// How many of each and what is in them are all in ComfortTuning, not here.
    /// </summary>
    public class ComfortSpawner : MonoBehaviour
    {
        public static ComfortSpawner Instance { get; private set; }
        public IReadOnlyList<ComfortPickup> Pickups => pickups;

        /// <summary>Whether these are out in this run yet. Until this is true whatever
        /// takes one is noted by listing and removed when there is a pickup to remove.</summary>
        public bool Spawned { get; private set; }

        /// <summary>Where one of these has gone.</summary>
        public IReadOnlyList<Vector3> UsedSpots => usedSpots;

        readonly List<ComfortPickup> pickups = new List<ComfortPickup>();
        readonly List<Vector3> usedSpots = new List<Vector3>();

        // A pickup taken before these are out is noted by its index and removed once
        // they are.
        public static void RemoveWhenSpawned(int index)
        {
            if (Instance != null && Instance.Spawned)
            {
                // An index out of range or a pickup already gone is ignored.
                if (index >= 0 && index < Instance.pickups.Count && Instance.pickups[index] != null)
                    Destroy(Instance.pickups[index].gameObject);
            }
            else takenEarly.Add(index);
        }

        static readonly List<int> takenEarly = new List<int>();

        /// <summary>
        /// SubsystemRegistration runs before BeforeSceneLoad, so with domain reloading off the
        /// guard is cleared before Hook runs and the handler is added again for the new session.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            hooked = false;
            Instance = null;
            takenEarly.Clear();
        }

        static bool hooked;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Hook()
        {
            // Only one handler is ever added per session.
            if (hooked) return;
            hooked = true;
            SceneManager.sceneLoaded += (scene, mode) =>
            {
                MaybeMake(scene);
            };
            MaybeMake(SceneManager.GetActiveScene());
        }

        static void MaybeMake(Scene scene)
        {
            if (scene.name != "Mansion") return;
            // The first scene is reached both by Hook's own call and by sceneLoaded; set up once.
            if (Instance != null && Instance.gameObject.scene == scene) return;

            // What a run is carrying is taken away with a run.
            ComfortStash.StartNewRun();
            // Indices noted in an earlier run would otherwise remove pickups of this one.
            takenEarly.Clear();

            var go = new GameObject("Cigarettes and bottles");
            // A new GameObject goes into the active scene; moving it makes it go with the Mansion
            // scene when that unloads.
            SceneManager.MoveGameObjectToScene(go, scene);
            go.AddComponent<ComfortSpawner>();

            // The keys are to do with pressing, which a dedicated server never does.
            if (!CoopLaunch.IsDedicatedServer) go.AddComponent<ComfortKeys>();

            var things = new GameObject("Things to find");
            SceneManager.MoveGameObjectToScene(things, scene);
            things.AddComponent<ThingSpawner>();
        }

        void Awake()
        {
            Instance = this;
        }

        void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        /// <summary>Waits for ItemSpawner to have put its items out, and seeds from it.</summary>
        void Update()
        {
            // Polled every frame until the item spawner has finished, since which spots and hiding
            // places are free depends on where it put its items.
            if (Spawned) return;
            var items = FindAnyObjectByType<ItemSpawner>();
            if (items == null || !items.Spawned) return;
            // Seeded from the item spawner's seed, so the same seed in the same scene gives the
            // same spots, kinds, fills and indices.
            Spawn(new System.Random(items.Seed ^ 24301));
        }

        void Spawn(System.Random random)
        {
            // Set before anything else: the replay at the end calls RemoveWhenSpawned, which has
            // to see Spawned true and destroy rather than add to takenEarly while that list is
            // being looped over, which would throw.
            Spawned = true;

            // The tuning sits in Resources so it can be balanced without a rebuild; if
            // it is absent the class defaults are what every run would get.
            var tuning = ComfortTuning.Load();

            var houseSpots = HouseSpots();
            var farmSpots = FarmSpots();

            // Not where ItemSpawner has already put something.
            var items = FindAnyObjectByType<ItemSpawner>();
            if (items != null) farmSpots.RemoveAll(s =>
            {
                foreach (var taken in items.UsedSpots)
                    if (Vector3.Distance(taken, s) < 0.4f) return true;
                return false;
            });

            // Into the hiding places the item spawner left free where there are any,
            // otherwise onto the house's own spots.
            var houseChosen = FreeHidingPlaces();
            if (houseChosen != null)
            {
                // Only null falls back to the house spots; an empty list of free hiding places
                // puts nothing in the house.
                Place(null, tuning.packsInHouse, tuning.bottlesInHouse, random, tuning, houseChosen);
            }
            else
            {
                Place(houseSpots, tuning.packsInHouse, tuning.bottlesInHouse, random, tuning);
            }
            // House before farm: every draw comes from one stream and indices follow the order of
            // placing, so swapping these changes what lands where and which index names which
            // pickup.
            Place(farmSpots, tuning.packsOnFarm, tuning.bottlesOnFarm, random, tuning);

            // Anything taken before these were out is removed now, by its index.
            foreach (int index in takenEarly) RemoveWhenSpawned(index);
            takenEarly.Clear();
        }

        void Place(List<Vector3> spots, int packs, int bottles, System.Random random, ComfortTuning tuning, List<HidingPlace> places = null)
        {
            // A hiding place, where there are any, instead of a spot on the floor.
            if (places != null)
            {
                Shuffle(places, random);
                spots = places.ConvertAll(p => p.transform.position);
            }
            else Shuffle(spots, random);
            // Packs come first, so where spots run short it is bottles that go missing: 2 packs
            // and 2 bottles on 3 spots make 2 packs and 1 bottle.
            for (int i = 0, made = 0; made < packs + bottles && i < spots.Count; made++, i++)
            {
                bool bottle = made >= packs;
                // All four draws are made for every pickup, pack or bottle, so each one takes the
                // same share of the stream.
                float turn = (float)random.NextDouble() * 360f;
                // The upper bound of Next is exclusive, hence the plus one: 1 and 20 give anything
                // from 1 to 20.
                int count = random.Next(tuning.fewestInPack, tuning.mostInPack + 1);
                var kind = (BottleKind)random.Next(0, 3);
                // Quarter, half or full.
                float fill = new[] { 0.25f, 0.5f, 1f }[random.Next(0, 3)];
                usedSpots.Add(spots[i]);
                // The count before adding is the index it will have in pickups, which
                // RemoveWhenSpawned goes by.
                var pickup = ComfortPickup.Make(transform, spots[i], turn, bottle, count, kind, fill, pickups.Count);
                if (places != null)
                {
                    // Onto the hiding place's own spot.
                    places[i].Put(pickup.gameObject, turn, true);
                }
                pickups.Add(pickup);
            }
        }

        /// <summary>The hiding places the item spawner has not used and that have no
        /// height limit, or null where there are none to go by.</summary>
        static List<HidingPlace> FreeHidingPlaces()
        {
            var all = HidingPlace.All;
            var items = FindAnyObjectByType<ItemSpawner>();
            // Null when there are no hiding places, no item spawner, or the spawner used none.
            if (all.Count == 0 || items == null || items.UsedPlaces.Count == 0) return null;
            var used = new HashSet<int>(items.UsedPlaces);
            var free = new List<HidingPlace>();
            for (int i = 0; i < all.Count; i++)
                if (!used.Contains(i) && all[i].maxHeight <= 0f)
                    free.Add(all[i]);
            return free;
        }

        /// <summary>The house's item spawn points, in name order, minus those the item
        /// spawner has already put something on.</summary>
        internal static List<Vector3> HouseSpots()
        {
            var housePoints = FindObjectsByType<ItemSpawnPoint>(FindObjectsSortMode.None);
            // Unsorted FindObjectsByType has no fixed order; sorting by name keeps the seeded
            // shuffle giving the same spots everywhere.
            System.Array.Sort(housePoints, (a, b) => string.CompareOrdinal(a.name, b.name));
            var items = FindAnyObjectByType<ItemSpawner>();
            var takenHere = new List<Vector3>();
            if (items != null && items.Spawned) takenHere.AddRange(items.UsedSpots);
            var spots = new List<Vector3>();
            foreach (var h in housePoints)
            {
                bool taken = false;
                // Within 0.4 m of something the item spawner put out counts as taken.
                foreach (var t in takenHere) if (Vector3.Distance(t, h.transform.position) < 0.4f) { taken = true; break; }
                if (!taken) spots.Add(h.transform.position);
            }
            return spots;
        }

        // Pieces of the farmstead with somewhere to stand something on them.
        static readonly string[] FarmSurfaces = { "Workbench", "Crate", "Barrel", "Bench", "Shelf", "Table" };

        internal static List<Vector3> FarmSpots(float along = 0, float atLeast = 0)
        {
            var spots = new List<Vector3>();
            var farm = GameObject.Find("Farmstead (walkable)");
            if (farm == null) return spots;
            var surfaces = new List<Transform>();
            foreach (var t in farm.GetComponentsInChildren<Transform>())
                foreach (var key in FarmSurfaces)
                    if (t.name.IndexOf(key, System.StringComparison.OrdinalIgnoreCase) >= 0
                        && t.GetComponent<Collider>() != null)                 // colliders only, no shells
                    { surfaces.Add(t); break; }
            surfaces.Sort((a, b) =>    // stable spots regardless of iteration order
                a.position.x == b.position.x ? a.position.z.CompareTo(b.position.z)
                                             : a.position.x.CompareTo(b.position.x));
            foreach (var t in surfaces)
            {
                var c = t.GetComponent<Collider>();
                var b = c.bounds;
                // Too narrow or too tall a piece is not somewhere a cigarette or a bottle can stand.
                if (b.size.x < 0.25f || b.size.z < 0.25f || b.size.y > 1.6f
                    || Mathf.Max(b.size.x, b.size.z) < atLeast) continue;
                // Half a metre above the top of the bounds, with a 2 m ray, reaches 1.5 m below
                // the top. Any collider under the same root counts, not only this piece, and a
                // normal.y above 0.9 allows a slope of up to about 26 degrees.
                var top = new Vector3(b.center.x, b.max.y + 0.5f, b.center.z);
                // A fraction of the longer side from the centre: 0.25 on a 2 m bench moves the
                // point 0.5 m.
                if (along != 0)     // along the longer side
                    top += b.size.x >= b.size.z
                        ? new Vector3(b.size.x * along, 0, 0)
                        : new Vector3(0, 0, b.size.z * along);
                // The first upward-facing surface of the same piece below the point, measured
                // rather than assumed.
                if (!SurfaceBelow(top, 2f,
                        c => c.transform.IsChildOf(t.root),
                        out var surfaceHit) || surfaceHit.normal.y <= 0.9f) continue;
                // A whisper above what it lands on.
                spots.Add(surfaceHit.point + Vector3.up * 0.005f);
            }
            return spots;
        }

        /// <summary>
        /// The nearest surface below a point, within a distance, that the filter accepts;
        /// triggers are ignored. False if there is none.
        /// </summary>
        internal static bool SurfaceBelow(Vector3 from, float distance,
                                          System.Func<Collider, bool> isSurface,
                                          out RaycastHit nearest)
        {
            nearest = default;
            float best = float.MaxValue;
            // Hits come back in no set order, hence the search for the nearest; past 24 hits the
            // rest are dropped. The shared buffer keeps this to the main thread.
            int found = Physics.RaycastNonAlloc(from, Vector3.down, belowHits,
                                                distance, ~0, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < found; i++)
                if (belowHits[i].distance < best && isSurface(belowHits[i].collider))
                { best = belowHits[i].distance; nearest = belowHits[i]; }
            return best < float.MaxValue;
        }

        static readonly RaycastHit[] belowHits = new RaycastHit[24];

        /// <summary>
        /// Whether a surface is part of the scene itself rather than of something that
        /// can be interacted with.
        /// </summary>
        internal static bool FixedSurface(Collider c) => c.GetComponentInParent<IInteractable>() == null;

        static void Shuffle<T>(List<T> list, System.Random random)
        {
            // j runs from 0 to i inclusive, so every order is equally likely.
            for (int i = list.Count - 1; i > 0; i--)
            {
                int j = random.Next(0, i + 1);
                (list[i], list[j]) = (list[j], list[i]);
            }
        }
    }
}
