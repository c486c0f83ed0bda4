using System;
using System.Collections.Generic;
using Husk.Core;
using Husk.Items;
using Husk.Net;
using UnityEngine;

namespace Husk.World
{
    // The crash site: once ItemSpawner has spawned, this puts the plane's parts (one each), the seats
    // and the pair of keys at the level's marker spots, and makes the plane's work spot on the
    // Cessna marker named Fit. The keys never go on a spot already used by a part or a seat.
    public class PlaneSite : MonoBehaviour
    {
        public const float KeysApart = 250f;

        public static PlaneSite Instance { get; private set; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            Instance = null;
            takenEarly.Clear();
        }

        // The pickups, in the order they were put: parts 0..Ids.Count-1 (= PlaneParts.Ids order),
        // then the seats (= PlaneParts.SeatZones order), then the keys.
        readonly List<ThingPickup> pickups = new List<ThingPickup>();
        readonly List<ZoneMarker> partMarkers = new List<ZoneMarker>();
        readonly List<ZoneMarker> seatMarkers = new List<ZoneMarker>();

        public IReadOnlyList<ThingPickup> Pickups => pickups;
        public bool Spawned { get; private set; }
        public string KeysArea { get; private set; } = "";
        public string SpareArea { get; private set; } = "";
        public Vector3 KeysAt { get; private set; }
        public Vector3 SpareAt { get; private set; }
        public CessnaStation Station { get; private set; }

        // Adds the site to the game manager, but only when the level has any ZoneMarker at all.
        public static PlaneSite MakeFor(GameManager game)
        {
            if (game == null) return null;
            // Include finds inactive markers too, so a level whose markers are all disabled still
            // gets a site.
            if (UnityEngine.Object.FindAnyObjectByType<ZoneMarker>(FindObjectsInactive.Include) == null) return null;
            PlaneSite site = game.GetComponent<PlaneSite>();
            // Reuses an existing site, so calling this twice never adds a second one.
            return site != null ? site : game.gameObject.AddComponent<PlaneSite>();
        }

        // Removes the pickup at this index, or remembers it and removes it once the site has spawned.
        public static void RemoveWhenSpawned(int index)
        {
            if (Instance != null && Instance.Spawned)
            {
                // An index out of range, or a pickup already gone, is ignored.
                if (index >= 0 && index < Instance.pickups.Count && Instance.pickups[index] != null)
                    UnityEngine.Object.Destroy(Instance.pickups[index].gameObject);
            }
            else takenEarly.Add(index);
        }
        static readonly List<int> takenEarly = new List<int>();

        void Awake()
        {
            Instance = this;
            // Only removals asked for after this point are kept; anything queued earlier is
            // dropped.
            takenEarly.Clear();
            HashSet<string> partIds = new HashSet<string>();
            HashSet<string> seatIds = new HashSet<string>();
            ZoneMarker fit = null, otherPlane = null;
            foreach (ZoneMarker m in UnityEngine.Object.FindObjectsByType<ZoneMarker>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                switch (m.kind)
                {
                    case ZoneMarker.Kind.PlanePart:
                        // A part marker without an id is skipped. A seat marker is always kept,
                        // named through SeatZoneOf.
                        if (string.IsNullOrEmpty(m.id)) continue;
                        // The sets drop duplicates: several markers with one id make one part with
                        // several candidate spots.
                        partMarkers.Add(m); partIds.Add(m.id); break;
                    case ZoneMarker.Kind.Seat:
                        string zone = SeatZoneOf(m);
                        seatMarkers.Add(m); seatIds.Add(zone); break;
                    case ZoneMarker.Kind.Cessna:
                        // A later Fit marker replaces an earlier one. Any other Cessna marker is
                        // only a fallback.
                        if (m.id == "Fit" || m.id == "Cessna_Fit" || m.name == "Cessna_Fit") fit = m;
                        else if (otherPlane == null) otherPlane = m;
                        break;
                }
            }
            // This must come before SetUpPlane, which is sized from the part count.
            PlaneParts.Set(partIds, seatIds);
            GameManager game = GetComponent<GameManager>();
            if (game != null) game.SetUpPlane(PlaneParts.Ids.Count);
            MakeStation(fit != null ? fit.transform : (otherPlane != null ? otherPlane.transform : null));
            if (CoopRun.Instance != null) CoopRun.Instance.FollowPlaneAgain();
        }

        void OnDestroy() { if (Instance == this) Instance = null; }

        // The seat zone a Seat marker names: its `zone` text, else its id, else its GameObject name.
        static string SeatZoneOf(ZoneMarker m) => string.IsNullOrEmpty(m.zone) ? (string.IsNullOrEmpty(m.id) ? m.name : m.id) : m.zone;

        void MakeStation(Transform fit)
        {
            Vector3 at; Quaternion rotation = Quaternion.identity;
            if (fit != null) { at = fit.position; rotation = fit.rotation; }
            else
            {
                GameObject body = GameObject.Find("Cessna 182");
                // With no Fit marker, no other Cessna marker and no such object, no work spot is
                // made and Station stays null.
                if (body == null) return;
                // The bounds start empty at the pivot and are replaced by the first renderer's
                // bounds, so the pivot is not forced inside. With no renderers the spot is
                // measured from the pivot.
                Bounds bodyBounds = new Bounds(body.transform.position, Vector3.zero); bool first = false;
                foreach (Renderer r in body.GetComponentsInChildren<Renderer>(true))
                { if (!first) { bodyBounds = r.bounds; first = true; } else bodyBounds.Encapsulate(r.bounds); }
                // The spot is 1.6 m to the body's left of its bounds centre, at the pivot's
                // height, facing back at the plane.
                Vector3 left = -body.transform.right;
                at = new Vector3(bodyBounds.center.x, body.transform.position.y, bodyBounds.center.z) + left * 1.6f;
                rotation = Quaternion.LookRotation(-left, Vector3.up);
            }
            GameObject go = new GameObject("Cessna work spot");
            go.transform.SetPositionAndRotation(at, rotation);
            go.transform.SetParent(transform, true);
            Station = go.AddComponent<CessnaStation>();
        }

        void Update()
        {
            if (Spawned) return;
            if (items == null) items = UnityEngine.Object.FindAnyObjectByType<ItemSpawner>();
            // Wait for the item spawn and take its seed, so every client picks the same spots.
            if (items == null || !items.Spawned) return;
            // The XOR gives the site its own seed. It is still equal on every client as long as
            // the item seed is.
            Spawn(items.Seed ^ 0x51A7E);
        }

        ItemSpawner items;

        // The plane's part and seat spots are keyed "part:<id>" and "seat:<zone>".
        const string PartPrefix = "part:", SeatPrefix = "seat:";

        public void Spawn(int seed)
        {
            if (Spawned) return;
            // Set first, so a repeated call returns at once.
            Spawned = true;
            System.Random random = new System.Random(seed);
            // These locals hide the marker list fields of the same name.
            Dictionary<string, List<ZoneMarker>> partMarkers = Group(this.partMarkers, m => m.id);
            Dictionary<string, List<ZoneMarker>> seatMarkers = Group(this.seatMarkers, SeatZoneOf);
            Dictionary<string, int> counts = new Dictionary<string, int>();
            foreach (KeyValuePair<string, List<ZoneMarker>> group in partMarkers) counts[PartPrefix + group.Key] = group.Value.Count;
            foreach (KeyValuePair<string, List<ZoneMarker>> group in seatMarkers) counts[SeatPrefix + group.Key] = group.Value.Count;
            // Each key maps to an index into that key's group, which Group sorts the same way on
            // every client. Every id in Ids has a group, because both come from the same markers.
            Dictionary<string, int> picked = PlaneSpotPicker.Pick(seed, counts);
            for (int part = 0; part < PlaneParts.Ids.Count; part++)
            {
                string id = PlaneParts.Ids[part];
                ZoneMarker at = partMarkers[id][picked[PartPrefix + id]];
                // All yaws come from one shared sequence: parts, then seats, then the two keys.
                // Any extra draw in between shifts every later yaw.
                Put(new BagThing(ThingKind.PlanePart, part, 1f), at.transform.position, (float)random.NextDouble() * 360f);
            }
            HashSet<ZoneMarker> used = new HashSet<ZoneMarker>();
            foreach (string id in PlaneParts.Ids) used.Add(partMarkers[id][picked[PartPrefix + id]]);
            for (int s = 0; s < PlaneParts.SeatZones.Count; s++)
            {
                string zone = PlaneParts.SeatZones[s];
                ZoneMarker at = seatMarkers[zone][picked[SeatPrefix + zone]];
                used.Add(at);
                Put(new BagThing(ThingKind.PlaneSeat, s, 1f), at.transform.position, (float)random.NextDouble() * 360f);
            }
            PutTheKeys(seed, used, random);
            foreach (int index in takenEarly) RemoveWhenSpawned(index);
            takenEarly.Clear();
        }

        // The keys go on the part and seat spots not already used, sorted by name so every client
        // offers KeySpotPicker the same list.
        void PutTheKeys(int seed, HashSet<ZoneMarker> used, System.Random random)
        {
            List<ZoneMarker> spots = new List<ZoneMarker>();
            foreach (ZoneMarker m in partMarkers) if (!used.Contains(m)) spots.Add(m);
            foreach (ZoneMarker m in seatMarkers) if (!used.Contains(m)) spots.Add(m);
            spots.Sort((a, b) => string.CompareOrdinal(a.name, b.name));
            List<KeySpotPicker.Spot> candidates = new List<KeySpotPicker.Spot>();
            foreach (ZoneMarker m in spots)
                candidates.Add(new KeySpotPicker.Spot { area = string.IsNullOrEmpty(m.zone) ? m.name : m.zone, x = m.transform.position.x, z = m.transform.position.z });
            (int first, int second) = KeySpotPicker.Pick(seed ^ 0x4B3E, candidates, KeysApart);
            // With no candidates the keys are not put, and KeysArea and SpareArea stay empty.
            if (first < 0) { Debug.LogWarning("[HUSK plane] No spare spots for the Cessna's keys."); return; }
            KeysAt = spots[first].transform.position;
            KeysArea = candidates[first].area;
            SpareAt = spots[second].transform.position;
            SpareArea = candidates[second].area;
            // Sub 0 is the keys; sub 1 is the spare.
            Put(new BagThing(ThingKind.PlaneKeys, 0, 1f), KeysAt, (float)random.NextDouble() * 360f);
            Put(new BagThing(ThingKind.PlaneKeys, 1, 1f), SpareAt, (float)random.NextDouble() * 360f);
        }

        void Put(BagThing thing, Vector3 where, float yaw)
        {
            // Every plane pickup (part, seat or key) is a PlanePart pickup, indexed by its place in the list.
            pickups.Add(ThingPickup.Make(thing, where, yaw, PickupKind.PlanePart, pickups.Count, transform));
        }

        static Dictionary<string, List<ZoneMarker>> Group(List<ZoneMarker> markers, Func<ZoneMarker, string> key)
        {
            Dictionary<string, List<ZoneMarker>> groups = new Dictionary<string, List<ZoneMarker>>();
            foreach (ZoneMarker m in markers)
            {
                string groupKey = key(m);
                if (!groups.TryGetValue(groupKey, out List<ZoneMarker> list)) groups[groupKey] = list = new List<ZoneMarker>();
                list.Add(m);
            }
            foreach (List<ZoneMarker> list in groups.Values)
                list.Sort((a, b) => a.spot != b.spot ? a.spot.CompareTo(b.spot) : string.CompareOrdinal(a.name, b.name));
            return groups;
        }

        // The plane piece of that kind and index that is still lying here.
        public ThingPickup Lying(ThingKind kind, int sub)
        {
            // Destroyed pickups compare equal to null and are passed over. The result is null when
            // nothing of that kind and index is left.
            for (int i = 0; i < pickups.Count; i++)
            {
                ThingPickup p = pickups[i];
                if (p != null && p.thing.kind == kind && p.thing.sub == sub) return p;
            }
            return null;
        }
    }
}
