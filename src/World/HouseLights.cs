using System.Collections.Generic;
using System.Linq;
using Husk.Items;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Husk.World
{
    /// <summary>
    /// The ceiling lights: each room's own ceiling light comes and goes, on its
    /// own, tens of seconds each way, with a little flicker at every change
    /// (owner's picks).
    ///
    /// The fittings are found by name in the house ("Room: Ceiling Light");
    /// each gets a real light under it and its own copy of the glass material,
    /// which glows along with it.
    ///
    /// The schedule is a function of the run's seed and the room, computed by
    /// every client for itself (HouseLightSchedule): no network traffic, and
    /// nothing shared to fall out of step.
    /// </summary>
    public class HouseLights : MonoBehaviour
    {
        public static HouseLights Instance { get; private set; }

        /// <summary>One fitting: the bulb on the ceiling and the light it gives.</summary>
        public sealed class RoomLight
        {
            public string room;             // "Bedroom Right Up"
            public Transform fitting;       // "Bedroom Right Up: Ceiling Light"
            public Light light;             // the real light, on this PC only
            public Material glass;          // the bowl or the bare bulb, lit with it
            public HouseLightSchedule schedule; // when it is on, from the run's seed
            public float level;             // what it gives now, 0..1
            public float range;             // the reach, measured to the room's walls and floor
        }

        public const string FittingSuffix = ": Ceiling Light";

        private HouseLightTuning tuning;
        private readonly List<RoomLight> rooms = new List<RoomLight>();
        private double soloClock;          // the clock while there is no host's to read
        private int seedUsed;              // the run's seed, once it is known
        private bool found;                // the fittings have been looked for
        private float madeAt;              // when the house came up, for a single-player boot too

        /// <summary>The clock the schedules share (tests set it before building).</summary>
        public static double? TestClock;

        /// <summary>
        /// Clears Instance and TestClock at play start, so neither carries over from an earlier
        /// session.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            Instance = null;
            hooked = false;
            TestClock = null;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Hook()
        {
            // The handler is an anonymous lambda, which cannot be removed with -=. The flag stands
            // in for that.
            if (hooked) return;
            hooked = true;
            SceneManager.sceneLoaded += (scene, mode) => MaybeMake(scene);
            MaybeMake(SceneManager.GetActiveScene());
        }
        private static bool hooked;

        private static void MaybeMake(Scene scene)
        {
            // Keyed on the scene's name. Only one instance exists at a time.
            if (scene.name != "Mansion" || Instance != null) return;
            // a dedicated server has nobody to light for: no lights, no
            // material copies and no measuring rays are paid for nothing
            if (Net.CoopLaunch.IsDedicatedServer) return;
            var go = new GameObject("House lights (flickering on and off)");
            // Placed in the house's scene, so unloading it destroys this, and OnDestroy frees the
            // glass copies.
            SceneManager.MoveGameObjectToScene(go, scene);
            go.AddComponent<HouseLights>();
        }

        public IReadOnlyList<RoomLight> Rooms => rooms;
        public HouseLightTuning Tuning => tuning;
        public int Seed => seedUsed;
        public int LitNow { get; private set; }

        /// <summary>The clock the schedules run on: online that is the network's
        /// server time, so everyone is in step; otherwise it is counted here.</summary>
        public double Clock
        {
            get
            {
                if (TestClock.HasValue) return TestClock.Value;
                // Online with a NetworkManager, every client reads the shared server time.
                // Otherwise each machine counts its own clock.
                if (Core.GameManager.Online && Unity.Netcode.NetworkManager.Singleton != null)
                    return Unity.Netcode.NetworkManager.Singleton.ServerTime.Time;
                return soloClock;
            }
        }

        private void Awake()
        {
            Instance = this;
            // Start of the five-second grace period before a fallback seed is used.
            madeAt = Time.time;
            tuning = Resources.Load<HouseLightTuning>(HouseLightTuning.ResourcePath);
            // A fresh instance carries the field defaults shown in HouseLightTuning.
            if (tuning == null) tuning = ScriptableObject.CreateInstance<HouseLightTuning>(); // the defaults, where the asset is not shipped
        }

        private void OnDestroy()
        {
            // the glass was copied when the house was dressed: give the copies
            // back rather than leaving them behind a house going away
            if (Instance == this) Instance = null;
            // Each copy belongs to this component alone, so destroying it leaves the house's
            // shared materials alone.
            foreach (var fitting in rooms)
                if (fitting.glass != null) Destroy(fitting.glass);
        }

        // the run's seed, if this client knows it yet (0 in an editor test)
        private static int RunSeed() => ItemSpawner.Instance != null ? ItemSpawner.Instance.Seed : 0;

        private void Update()
        {
            // Scaled delta time: the solo clock stops while timeScale is 0.
            soloClock += Time.deltaTime;
            // Searched once only. Fittings inactive at that moment are never picked up.
            if (!found) Find();
            // a client with no seed after a few seconds gets one of its own
            // rather than no lights at all
            int seed = RunSeed();
            // Seed 0 means not known yet. The fallback of 1 applies once only; a real seed
            // arriving later differs from it and rebuilds the schedules.
            if (seed == 0 && Time.time - madeAt > 5f && seedUsed == 0) seed = 1;
            if (seed != 0 && seed != seedUsed) MakeSchedules(seed);
            if (seedUsed == 0) return;
            Show(Clock);
        }

        public void Find()
        {
            if (found) return;
            found = true;
            var names = new HashSet<string>();
            foreach (var t in FindObjectsByType<Transform>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
            {
                if (!t.name.EndsWith(FittingSuffix)) continue;
                // "Kitchen: Ceiling Light" gives the room "Kitchen".
                string room = t.name.Substring(0, t.name.Length - FittingSuffix.Length);
                if (!names.Add(room)) continue; // twice: the one already taken
                var r = Make(room, t);
                if (r != null) rooms.Add(r);
            }
            // An ordinal sort gives Rooms the same order on every machine, whatever order the
            // search returned.
            rooms.Sort((a, b) => string.CompareOrdinal(a.room, b.room));
            Debug.Log("[HUSK lights] " + rooms.Count + " rooms with a ceiling light that comes and goes");
        }

        // one fitting: a real light under the bowl and the found glass to
        // match, lifted on its own copy of the material so the lit state
        // shows only on this light's own bulb
        private RoomLight Make(string room, Transform fitting)
        {
            var rs = fitting.GetComponentsInChildren<Renderer>(true);
            // A fitting with no renderer gets no light and no room entry.
            if (rs.Length == 0) return null;
            // Starts from the first renderer's bounds, so the union never includes the world
            // origin.
            var bounds = rs[0].bounds;
            foreach (var r in rs) bounds.Encapsulate(r.bounds);
            // 6 cm below the fitting's lowest point, so the light sits outside the bowl mesh.
            var at = new Vector3(bounds.center.x, bounds.min.y - 0.06f, bounds.center.z);
            var go = new GameObject(room + ": Room Light");
            go.transform.SetParent(transform, false);
            go.transform.position = at;
            var light = go.AddComponent<Light>();
            light.type = LightType.Point;
            light.shadows = LightShadows.None; // a bulb per room: no shadow budget
            light.color = tuning.colour;
            // Dark and disabled until Show decides from the schedule.
            light.intensity = 0f;
            light.range = MeasureRange(at, tuning.range);
            light.renderMode = LightRenderMode.Auto;
            light.enabled = false;
            // the glass is copied: the house's own material is shared across
            // every fitting, so lifting it would light them all
            Material copy = null;
            foreach (var r in rs)
            {
                var mats = r.sharedMaterials;
                bool any = false;
                for (int i = 0; i < mats.Length; i++)
                {
                    if (mats[i] == null || !IsGlass(mats[i].name)) continue;
                    // One copy per fitting, shared by every glass slot on its renderers.
                    if (copy == null)
                    {
                        copy = new Material(mats[i]) { name = mats[i].name + " (" + room + ", lit)" };
                        // Emission is switched on here, so the later SetColor calls show. It
                        // starts black to match the unlit light.
                        copy.EnableKeyword("_EMISSION");
                        copy.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
                        copy.SetColor("_EmissionColor", Color.black);
                    }
                    mats[i] = copy;
                    any = true;
                }
                // sharedMaterials hands back an array copy, so the edited array has to be assigned
                // back.
                if (any) r.sharedMaterials = mats; // the copy, this renderer's alone
            }
            return new RoomLight { room = room, fitting = fitting, light = light, glass = copy, range = light.range };
        }

        // the glass bowl and the bare bulb ("ceiling_light", "bare_bulb"),
        // never the metal socket's materials ("metal_ceiling"): matching those
        // lit the round thing beside the bulb as well
        public static bool IsGlass(string material) =>
            (material.Contains("ceiling_light") || material.Contains("bare_bulb")) && !material.Contains("metal");

        // how far the walls and the floor are from the bulb, so the light's
        // reach fits the room it is in
        private static readonly RaycastHit[] hits = new RaycastHit[1];

        private static float MeasureRange(Vector3 at, Vector2 limits)
        {
            var sides = new List<float>(8);
            // Eight horizontal rays, 45 degrees apart.
            for (int i = 0; i < 8; i++)
            {
                float a = i * Mathf.PI / 4f;
                var dir = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a));
                int n = Physics.RaycastNonAlloc(at, dir, hits, 12f, ~0, QueryTriggerInteraction.Ignore);
                // A ray that hits nothing counts as the 12 m cast length.
                sides.Add(n > 0 ? hits[0].distance : 12f);
            }
            sides.Sort();
            // Sorted ascending, index 5 is the third-longest of eight, so the short rays into a
            // near wall or corner are passed over.
            float toWall = sides[5]; // the sixth of eight: not the corner's point-blank few
            // The ray points down, and 2.4 m is used when nothing is hit within 6 m.
            float toFloor = Physics.RaycastNonAlloc(at, Vector3.down, hits, 6f, ~0, QueryTriggerInteraction.Ignore) > 0
                ? hits[0].distance : 2.4f;
            // Example: 4 m to the wall and 3 m down give 5 + 0.3 = 5.3, inside 3.5-8.
            return Mathf.Clamp(Mathf.Sqrt(toWall * toWall + toFloor * toFloor) + 0.3f, limits.x, Mathf.Max(limits.x, limits.y));
        }

        // every room's own schedule on one seed (the run's once it is known, a
        // stand-in until then), so two machines on one seed pick the same run too
        private void MakeSchedules(int seed)
        {
            // Recorded first, so Update rebuilds only when the seed changes.
            seedUsed = seed;
            var n = tuning.Numbers;
            foreach (var r in rooms) r.schedule = new HouseLightSchedule(seed, r.room, n);
        }

        /// <summary>The schedule a seed draws from, for the tests.</summary>
        public HouseLightSchedule ScheduleFor(int seed, string room) =>
            new HouseLightSchedule(seed, room, tuning.Numbers);

        // who gets a real light: only fittings on this PC's camera's floor and
        // within the tuning's near distance of it (the glass still glows
        // everywhere, so a far corner is still seen coming and going)
        private void Show(double clock)
        {
            var eye = Eye();
            // Squared, to compare with sqrMagnitude without a square root.
            float near = tuning.nearMetres * tuning.nearMetres;
            int lit = 0;
            foreach (var fitting in rooms)
            {
                if (fitting.schedule == null || fitting.light == null) continue;
                float level = fitting.schedule.Level(clock);
                fitting.level = level;
                var at = fitting.light.transform.position - eye;
                // Levels at or below 0.001 count as dark. The same floor means the light is
                // between 1.6 m below and 3.2 m above the eye.
                bool giveIt = level > 0.001f && at.y > SameFloorBelow && at.y < SameFloorAbove && at.sqrMagnitude <= near;
                // enabled is written only when it changes.
                if (fitting.light.enabled != giveIt) fitting.light.enabled = giveIt;
                if (giveIt) { fitting.light.intensity = tuning.intensity * level; lit++; }
                // The glass follows the level for every fitting, near or far, lit or not.
                if (fitting.glass != null) fitting.glass.SetColor("_EmissionColor", tuning.colour * (tuning.glow * level));
            }
            LitNow = lit;
        }

        private static Vector3 Eye()
        {
            Camera cam = null;
            // The local player's camera first, then Camera.main, and the world origin if neither
            // exists.
            if (Player.LocalPlayer.Controller != null)
                cam = Player.LocalPlayer.Controller.GetComponentInChildren<Camera>();
            if (cam == null || !cam.isActiveAndEnabled)
                cam = Camera.main != null ? Camera.main : cam;
            return cam != null ? cam.transform.position : Vector3.zero;
        }

        // a storey above or below does not give light, whatever its
        // point-blank reach across the stairwell would
        public const float SameFloorBelow = -1.6f;
        public const float SameFloorAbove = 3.2f;

        /// <summary>The fitting whose bulb this is, for the editor tests.</summary>
        public RoomLight Of(string room) => rooms.Find(r => r.room == room);
    }
}
