using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using Husk.Core;
using Husk.Items;
using Husk.Figure;
using Husk.Creatures;
using Husk.Growth;
using Husk.Lighter;
using Husk.Net;
using Husk.Player;
using Husk.Audio;
using Husk.World;

namespace Husk.UI
{
    // A small panel for playing with the scene by hand while testing.  K
    // opens it: go to things, take them, look at anything from anywhere,
    // and switch the figure, the corn and the creatures on and off.
    public class DebugMode : MonoBehaviour
    {
        private static DebugMode instance;

        public static bool On { get; private set; }
        public static DebugMode Instance => instance;

        // Found again by Refresh.
        private readonly List<ItemPickup> items = new List<ItemPickup>();
        // Things dropped in the house.
        private readonly List<ThingPickup> droppedItems = new List<ThingPickup>();
        // Fluid cans.
        private readonly List<FuelPickup> fuel = new List<FuelPickup>();
        // Spray cans.
        private readonly List<SprayPickup> spray = new List<SprayPickup>();
        // Plane parts, seats and keys.
        private readonly List<ThingPickup> planeThings = new List<ThingPickup>();
        // The creatures.
        private readonly List<FenceRailDog> dogs = new List<FenceRailDog>();
        private readonly List<Mimic> mimics = new List<Mimic>();
        private readonly List<VDog> yukis = new List<VDog>();
        private PlayerController player;
        private LighterController lighter;
        private FigureDirector figure;
        private GrowthDirector growth;
        /// <summary>
        /// Far in the past, so the first Refresh always searches.
        /// </summary>
        private float lookedAt = -999f;
        private float fps;
        // Last thing done, left on screen so it can be seen to have worked.
        private string lastAction = "";
        /// <summary>
        /// Far in the past, so no message shows until something is said.
        /// </summary>
        private float lastActionAt = -999f;

        // Keys the game's own bindings use; presses of these are ignored here.
        private readonly HashSet<string> bound =
            new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Below zero so the bound keys are read on the first press.
        /// </summary>
        private int boundVersion = -1;

        // How many things are still to be found.
        public int StillToFind
        {
            get
            {
                int n = 0;
                // The lists are rebuilt only twice a second, so they can hold objects destroyed
                // since then. Unity's == null is true for those, so they are not counted.
                foreach (ItemPickup item in items)
                    if (item != null) n++;
                foreach (ThingPickup thing in droppedItems)
                    if (thing != null) n++;
                return n;
            }
        }

        // Plane parts, seats and keys still lying around.
        public int PlaneThingsMarked
        {
            get
            {
                int n = 0;
                foreach (ThingPickup thing in planeThings)
                    if (thing != null) n++;
                return n;
            }
        }

        // How many creatures are marked: the dogs, the mimics, the V dogs and
        // the river creature.
        public int CreaturesMarked
        {
            get
            {
                int n = 0;
                foreach (FenceRailDog d in dogs) if (d != null) n++;
                foreach (Mimic m in mimics) if (m != null) n++;
                foreach (VDog v in yukis) if (v != null) n++;
                // The river creature adds one when it exists, whether or not it is active.
                if (SkunkRiverCreature.Instance != null) n++;
                return n;
            }
        }

        /// <summary>
        /// Runs before any scene loads, so a play session started without a domain reload does not
        /// begin with the panel open or holding a DebugMode from the last session.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            On = false;
            instance = null;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void MakeOne()
        {
            // Only one panel is ever made. DontDestroyOnLoad keeps it, and its key handling,
            // through every scene change after the first.
            if (instance != null) return;
            GameObject go = new GameObject("Debug Mode (K)");
            Object.DontDestroyOnLoad(go);
            instance = go.AddComponent<DebugMode>();

            // A tester who loses playtester status while the panel is open has it closed at once,
            // which also puts the world back.
            Playtester.Changed += () =>
            {
                if (On && !Husk.Core.Playtester.IsPlaytester) Toggle();
            };
        }

        /// <summary>
        /// Closing resets every cheat and restores the figure, corn and bag. Opening only lifts the
        /// bag limit, since the other cheats start off and are switched by their own keys.
        /// </summary>
        public static void Toggle()
        {
            On = !On;
            if (!On)
            {
                DebugCheats.Reset();
                if (instance != null) instance.RestoreWorld();
            }
            else
            {
                BagWithNoEnd();
            }
            if (instance != null) instance.Say(On ? "Debug mode on" : "Debug mode off");
        }

        private void Update()
        {
            // Each frame moves the shown rate 5% of the way toward the current one, so a single
            // slow frame barely moves it. The Max keeps a zero frame time from dividing by zero.
            fps = Mathf.Lerp(fps, 1f / Mathf.Max(0.0001f, Time.unscaledDeltaTime), 0.05f);

            Keyboard keyboard = Keyboard.current;
            if (keyboard == null) return;
            if (GameManager.Instance == null) return;
            // While any of these screens takes the keyboard, nothing here reacts, not even K.
            if (CatchEscape.BlocksKeys) return;
            if (ReportForm.BlocksEscape || TestsScreen.BlocksEscape) return;
            if (SettingsScreen.BlocksEscape) return;

            // K opens it, for playtesters only.  Online the server has to
            // allow debug mode, or it is closed again.
            bool askedToOpen = keyboard.kKey.wasPressedThisFrame && Husk.Core.Playtester.IsPlaytester;
            // Checked every frame, so if the server withdraws permission the panel closes on its
            // own.
            if (GameManager.Online)
            {
                CoopRun run = CoopRun.Instance;
                if (run == null || !run.DebugAllowed.Value)
                {
                    if (On) Toggle();
                    if (askedToOpen) Say("Debug mode is off on this server");
                    return;
                }
            }
            if (askedToOpen) Toggle();
            if (!On) return;
            // The bag has no limit while this is open; checked again in case
            // something set it back.
            if (!Bag.Mine.Unlimited) BagWithNoEnd();

            Refresh();

            // Enter while downed gets you up again.
            if (keyboard.enterKey.wasPressedThisFrame || keyboard.numpadEnterKey.wasPressedThisFrame)
                ReviveMyself();

            // Nearest item: go there, or pick it up without going.
            if (Pressed(keyboard.tKey)) GoToNearestItem();
            if (Pressed(keyboard.iKey)) TakeNearestItem();
            if (Pressed(keyboard.oKey)) TakeEverything();
            // God mode, asked of the server too when online.
            if (Pressed(keyboard.gKey))
            {
                DebugCheats.Invincible = !DebugCheats.Invincible;
                // The local flag flips first and the server is asked for the state the flag now
                // has, so both sides agree.
                if (GameManager.Online) CoopRun.Instance.AskCheat(
                    DebugCheats.Invincible ? CoopRun.Cheat.GodOn : CoopRun.Cheat.GodOff);
                Say(DebugCheats.Invincible ? "God mode on" : "God mode off");
            }
            // Only when the hands are free.
            if (keyboard.fKey.wasPressedThisFrame && !Bag.Mine.Holding) FillUp();
            // Much faster than walking.
            if (Pressed(keyboard.vKey))
            {
                // Only two speeds: three times normal, or normal.
                DebugCheats.SpeedMultiplier = DebugCheats.SpeedMultiplier > 1f ? 1f : 3f;
                Say(DebugCheats.SpeedMultiplier > 1f ? "Fast" : "Normal speed");
            }
            // The figure: sent away, or back.
            if (Pressed(keyboard.hKey)) ToggleFigure();
            // The corn: frozen and green, or left to grow.
            if (Pressed(keyboard.cKey)) ToggleGrowth();
            // The checkpoints, nearest first and then the next one along.
            if (Pressed(keyboard.nKey)) GoToNextCheckpoint();
            // One burst of distant gunfire, to judge it without going out to
            // hear it.
            if (Pressed(keyboard.jKey)) FireDistantGunfire();
            // The zones: creek, forest, prairie and the airstrip.
            if (Pressed(keyboard.zKey)) GoToNextZone();
            // The Cessna, and the plane parts and seats to put in it.
            if (Pressed(keyboard.uKey)) GoToThePlane();
            if (Pressed(keyboard.pKey)) PlanePartsIntoMyBag();
            // Every part and seat fitted at once, or the plane repaired.
            if (Pressed(keyboard.semicolonKey)) FitEverythingToThePlane();
            // Willie woken on the spot.
            if (Pressed(keyboard.digit0Key)) WakeWillie();
        }

        // A simple keypress, but not one bound to something in this game.
        // The bindings are read again whenever they change.
        private bool Pressed(KeyControl key)
        {
            if (key == null || !key.wasPressedThisFrame) return false;
            // A version below zero means the set was never filled, so the first press always
            // builds it. After that it is rebuilt only when KeyBindings.Version changes.
            if (boundVersion != KeyBindings.Version || boundVersion < 0)
            {
                bound.Clear();
                foreach (KeyBindings.Info info in KeyBindings.Table)
                {
                    string path = KeyBindings.KeyPath(info.Key);
                    const string marker = "<Keyboard>/";
                    // Only keyboard paths are kept. For example "<Keyboard>/t" is stored as "t",
                    // which matches the name of the T key. Mouse and pad bindings are ignored.
                    if (path != null && path.StartsWith(marker, System.StringComparison.OrdinalIgnoreCase))
                        bound.Add(path.Substring(marker.Length));
                }
                boundVersion = KeyBindings.Version;
            }
            // A key whose name appears in any binding never counts as pressed here.
            return !bound.Contains(key.name);
        }

        // Look for things again.  Asking about every object in the scene each
        // frame is too much, so this is held back to about twice a second.
        public void Refresh(bool now = false)
        {
            // While there is no player yet, every frame searches again rather than waiting half a
            // second.
            if (!now && Time.unscaledTime - lookedAt < 0.5f && player != null) return;
            // Found once, the figure and growth are kept until a forced refresh. They are searched
            // for including inactive objects because ToggleFigure deactivates the figure, and an
            // active-only search would then lose it.
            if (now) { figure = null; growth = null; }
            lookedAt = Time.unscaledTime;

            player = LocalPlayer.Controller;
            lighter = LocalPlayer.Lighter;
            if (figure == null) figure = FindAnyObjectByType<FigureDirector>(FindObjectsInactive.Include);
            if (growth == null) growth = FindAnyObjectByType<GrowthDirector>(FindObjectsInactive.Include);

            items.Clear();
            // Only active pickups are found, so pickups that are switched off are neither marked
            // nor counted.
            items.AddRange(FindObjectsByType<ItemPickup>(FindObjectsSortMode.None));

            // Things dropped in the house.
            droppedItems.Clear();
            droppedItems.AddRange(ThingPickup.DroppedHouseItems);

            // Things that refill the lighter.
            fuel.Clear();
            fuel.AddRange(FindObjectsByType<FuelPickup>(FindObjectsSortMode.None));

            // Spray cans, which carry their own script.
            spray.Clear();
            spray.AddRange(FindObjectsByType<SprayPickup>(FindObjectsSortMode.None));

            // Plane parts, seats and keys.
            planeThings.Clear();
            foreach (ThingPickup thing in FindObjectsByType<ThingPickup>(FindObjectsSortMode.None))
            {
                if (thing.thing.kind == ThingKind.PlanePart ||
                    thing.thing.kind == ThingKind.PlaneSeat ||
                    thing.thing.kind == ThingKind.PlaneKeys)
                    planeThings.Add(thing);
            }

            // The creatures.
            dogs.Clear();
            dogs.AddRange(FindObjectsByType<FenceRailDog>(FindObjectsSortMode.None));
            mimics.Clear();
            mimics.AddRange(Mimic.All);
            yukis.Clear();
            yukis.AddRange(FindObjectsByType<VDog>(FindObjectsSortMode.None));
        }

        // The bag has no limit while debug mode is on; online the server is
        // asked for the same.
        private static void BagWithNoEnd()
        {
            Bag.Mine.Unlimited = true;
            CoopRun run = CoopRun.Instance;
            if (GameManager.Online && run != null && run.IsSpawned)
                run.AskCheat(CoopRun.Cheat.BagNoEnd);
        }

        // Getting up by yourself when downed in a shared run.
        public void ReviveMyself()
        {
            CoopRun run = CoopRun.Instance;
            if (!GameManager.Online || run == null || !run.IsSpawned)
            {
                Say("Alone nobody is downed (G: god mode)");
                return;
            }
            NetPlayer mine = NetPlayer.Mine();
            if (mine == null || mine.State != RunPlayerState.Downed)
            {
                Say("You are not downed");
                return;
            }
            run.AskCheat(CoopRun.Cheat.ReviveMe);
            Say("Getting up by yourself");
        }

        private void Say(string words)
        {
            lastAction = words;
            lastActionAt = Time.unscaledTime;
        }

        // The dropped item closer to the player than the given distance, or null.
        private ThingPickup NearestDropped(float within)
        {
            ThingPickup best = null;
            foreach (ThingPickup thing in droppedItems)
            {
                if (thing == null || player == null) continue;
                float d = Vector3.Distance(thing.transform.position, player.transform.position);
                // The limit shrinks to each closer find. Only something strictly nearer than the
                // given distance is returned.
                if (d < within) { within = d; best = thing; }
            }
            return best;
        }

        private static string NameOf(ThingPickup dropped)
        {
            return ThingNames.Name(dropped.thing) + " (dropped)";
        }

        // The item closest to the player, or null when there is nothing left.
        private ItemPickup NearestItem()
        {
            ItemPickup best = null;
            float bestDistance = float.MaxValue;
            foreach (ItemPickup item in items)
            {
                if (item == null || player == null) continue;
                float d = Vector3.Distance(item.transform.position, player.transform.position);
                if (d < bestDistance) { bestDistance = d; best = item; }
            }
            return best;
        }

        // Put the player where the item is, standing on the ground that can be
        // walked on next to it.  This teleports, so the collider has to be out
        // of the way while it happens.
        public void GoToNearestItem()
        {
            ItemPickup item = NearestItem();
            // The limit is the nearest item's distance, so a dropped thing is chosen only when it
            // is strictly closer. On a tie the item wins.
            ThingPickup dropped = NearestDropped(
                item != null && player != null ? Vector3.Distance(item.transform.position, player.transform.position) : float.MaxValue);
            // && binds tighter than ||, so this reads as: nothing at all to go to, or no player.
            if (item == null && dropped == null || player == null) { Say("No items left"); return; }
            Vector3 target = dropped != null ? dropped.transform.position : item.transform.position;

            Vector3 destination = target;
            // Falls back to the item's own position when no walkable ground lies within 2.5 m.
            if (NavMesh.SamplePosition(destination, out NavMeshHit hit, 2.5f, NavMesh.AllAreas))
                destination = hit.position;

            CharacterController controller = player.GetComponent<CharacterController>();
            // While a CharacterController is enabled, setting the transform directly does not
            // stick, so it is switched off for the move.
            if (controller != null) controller.enabled = false;

            // Face it.
            Vector3 toIt = target - destination;
            // Flattened so the player turns but never tips up or down.
            toIt.y = 0f;
            // Lifted 5 cm so the player does not start inside the ground.
            player.transform.position = destination + Vector3.up * 0.05f;
            // Under 0.1 m away there is no usable direction, so the old facing is kept.
            if (toIt.sqrMagnitude > 0.01f)
                player.transform.rotation = Quaternion.LookRotation(toIt);

            if (controller != null) controller.enabled = true;
            Say("Went to the " + (dropped != null ? NameOf(dropped) : NameOf(item)));
        }

        // The checkpoints: the nearest one first, then the next one along.
        private int lastCheckpoint = -1;

        public void GoToNextCheckpoint()
        {
            CheckpointVoices stops = CheckpointVoices.Instance;
            if (stops == null || stops.PostCount == 0 || player == null)
            {
                Say("No checkpoints in this scene");
                return;
            }
            int count = stops.PostCount;

            // Nearest first; after that straight round in order.
            int next = -1;
            // Out of range also covers a scene with fewer posts than before, which starts again
            // from the nearest.
            if (lastCheckpoint < 0 || lastCheckpoint >= count)
            {
                float nearest = float.MaxValue;
                for (int i = 0; i < count; i++)
                {
                    stops.TryGetPost(i, out Vector3 place, out Vector3 aimedOutOver);
                    // Squared distances give the same order without a square root.
                    float d = (place - player.transform.position).sqrMagnitude;
                    if (d < nearest) { nearest = d; next = i; }
                }
            }
            else
            {
                // Wraps round. With five posts, the one after index 4 is index 0.
                next = (lastCheckpoint + 1) % count;
            }
            lastCheckpoint = next;

            stops.TryGetPost(next, out Vector3 spot, out Vector3 faced);
            // Stood 45 m back from the post and looking over it, so the
            // barricade itself can be watched.
            Vector3 standing = spot - faced * 45f;
            // Up to 8 m off to find walkable ground; otherwise the exact point is used even if it
            // is not walkable.
            if (NavMesh.SamplePosition(standing, out NavMeshHit reachable, 8f, NavMesh.AllAreas))
                standing = reachable.position;

            CharacterController controller = player.GetComponent<CharacterController>();
            if (controller != null) controller.enabled = false;
            player.transform.position = standing + Vector3.up * 0.05f;
            player.transform.rotation = Quaternion.LookRotation(new Vector3(faced.x, 0f, faced.z));
            if (controller != null) controller.enabled = true;

            Say("Went to checkpoint " + (next + 1) + " of " + count + ", 45 m from its barricade");
        }

        // One burst of distant gunfire, heard only here.
        public void FireDistantGunfire()
        {
            DistantGunfire guns = DistantGunfire.Instance;
            CheckpointVoices stops = CheckpointVoices.Instance;
            if (guns == null || stops == null || stops.PostCount == 0)
            {
                Say("No checkpoints in this scene");
                return;
            }
            guns.FireNow();
            Say("A burst of distant gunfire (only you hear it)");
        }

        // The zones: the creek, the forest, the prairie and the airstrip,
        // each with a point to stand on and a point to look at.
        private int lastZone = -1;
        /// <summary>
        /// Index by index these three arrays describe the same zone, so they must keep the same
        /// length and order.
        /// </summary>
        private static readonly string[] ZoneNames =
            { "creek", "forest", "prairie", "airstrip" };
        /// <summary>
        /// Fixed positions in the world, so they only make sense in the scene they were set for.
        /// </summary>
        private static readonly Vector3[] ZoneSpots =
        {
            new Vector3(232f, -0.3f, -40f),
            new Vector3(-228f, -0.3f, 22f),
            new Vector3(30f, -0.3f, -205f),
            new Vector3(96f, -0.3f, 168f),
        };
        private static readonly Vector3[] ZoneLooks =
        {
            new Vector3(250f, 0f, -45f),
            new Vector3(-250f, 0f, 30f),
            new Vector3(30f, 0f, -230f),
            new Vector3(106f, 0f, 190f),
        };

        public void GoToNextZone()
        {
            if (player == null) { Say("No player to move"); return; }
            // Starts at 0, so if no zone were closer than float.MaxValue the creek would be used.
            int next = 0;
            if (lastZone < 0 || lastZone >= ZoneSpots.Length)
            {
                float nearest = float.MaxValue;
                for (int i = 0; i < ZoneSpots.Length; i++)
                {
                    float d = (ZoneSpots[i] - player.transform.position).sqrMagnitude;
                    if (d < nearest) { nearest = d; next = i; }
                }
            }
            else next = (lastZone + 1) % ZoneSpots.Length;
            lastZone = next;

            Vector3 spot = ZoneSpots[next];
            // A wider search than for checkpoints: up to 15 m for walkable ground.
            if (NavMesh.SamplePosition(spot, out NavMeshHit reachable, 15f, NavMesh.AllAreas))
                spot = reachable.position;
            Vector3 facing = ZoneLooks[next] - spot;
            facing.y = 0f;

            CharacterController controller = player.GetComponent<CharacterController>();
            if (controller != null) controller.enabled = false;
            player.transform.position = spot + Vector3.up * 0.05f;
            if (facing.sqrMagnitude > 0.01f)
                player.transform.rotation = Quaternion.LookRotation(facing);
            if (controller != null) controller.enabled = true;
            Say("Went to the " + ZoneNames[next] + " (" + (next + 1) + " of " + ZoneSpots.Length + ")");
        }

        // Pick up the nearest item without going there.  Online the server
        // is asked to do it.
        public void TakeNearestItem()
        {
            ItemPickup item = NearestItem();
            if (item == null) { Say("No items left"); return; }
            // Outside play nothing is taken and nothing is said.
            if (!GameManager.IsPlaying) return;
            // The name is read before the item is taken, while the item is still there.
            string taken = NameOf(item);
            if (GameManager.Online)
                CoopRun.Instance.AskCheat(CoopRun.Cheat.TakeItem, (int)item.id);
            else
                item.Interact();
            Say("Took the " + taken);
        }

        // Take every item still lying around, as far as the bag allows.
        public void TakeEverything()
        {
            GameManager game = GameManager.Instance;
            if (!GameManager.IsPlaying) return;
            foreach (ItemPickup item in items)
            {
                if (item == null) continue;
                // Online, one request is sent per item and the server decides what fits.
                if (GameManager.Online)
                {
                    CoopRun.Instance.AskCheat(CoopRun.Cheat.TakeItem, (int)item.id);
                    continue;
                }
                // Offline, an item the bag refuses stays in the scene.
                if (game.CollectItem(item.id))
                {
                    game.CloseReading();
                    Object.Destroy(item.gameObject);
                }
            }
            Say(game.AllItemsFound ? "Took every item: the front door is open" : "Took what fits in the bag");
        }

        // To the Cessna.
        public void GoToThePlane()
        {
            CessnaStation plane = PlaneSite.Instance != null ? PlaneSite.Instance.Station : null;
            if (plane == null || player == null) { Say("No Cessna in this scene"); return; }
            CharacterController controller = player.GetComponent<CharacterController>();
            if (controller != null) controller.enabled = false;
            player.transform.position = plane.transform.position + Vector3.up * 0.1f;
            if (controller != null) controller.enabled = true;
            Say("At the Cessna");
        }

        // Willie woken on the spot.
        public void WakeWillie()
        {
            WillieCreature willie = WillieCreature.Instance;
            if (willie == null) { Say("No Willie in this scene"); return; }
            if (GameManager.Online) CoopRun.Instance.AskCheat(CoopRun.Cheat.WillieWake);
            else willie.WakeNow();
            Say("Willie wakes");
        }

        // Every part and seat fitted to the plane at once; the pieces still
        // lying around and those in the bag are spent.  A second press, once
        // everything is on, repairs the plane.
        public void FitEverythingToThePlane()
        {
            GameManager game = GameManager.Instance;
            PlaneSite plane = PlaneSite.Instance;
            if (game == null || plane == null) { Say("No Cessna in this scene"); return; }
            if (GameManager.Online)
            {
                CoopRun.Instance.AskDebugFitAll();
                return;
            }
            PlaneRules rules = game.Plane;
            // A second press repairs only once every part is on and at least four seats are found.
            if (rules.AllPartsOn && rules.SeatsFound >= PlaneRules.TotalSeats)
            {
                rules.RepairAtOnce();
                Say("The plane is repaired");
                return;
            }
            for (int part = 0; part < rules.PartsNeeded; part++)
                rules.FitPart(part);
            // Seats are fitted one at a time, until there is none left.
            while (rules.FitSeat()) { }
            // The pieces still lying on the site go, all but the keys.
            foreach (ThingPickup pickup in plane.Pickups)
                if (pickup != null && pickup.thing.kind != ThingKind.PlaneKeys)
                    Object.Destroy(pickup.gameObject);
            // Carried ones too, so the bag does not still hold what is on
            // the plane.
            Bag mine = Bag.Mine;
            // Any bag space holding a part or seat is emptied, since those are now on the plane.
            for (int space = 0; space < mine.Spaces; space++)
                if (mine[space].kind == ThingKind.PlanePart || mine[space].kind == ThingKind.PlaneSeat)
                    mine.Take(space);
            Say("Every part and seat is on the plane (; again: repaired)");
        }

        // Everything on the plane site goes into the bag.  Online the server
        // is asked to do it.
        public void PlanePartsIntoMyBag()
        {
            PlaneSite plane = PlaneSite.Instance;
            if (plane == null) { Say("No plane parts in this scene"); return; }
            if (GameManager.Online)
            {
                CoopRun.Instance.AskCheat(CoopRun.Cheat.PlaneThingsToMe);
                Say("Asked for every plane key, part and seat still lying around");
                return;
            }
            // The limit is lifted so the whole site fits. Room is still checked for each piece.
            Bag.Mine.Unlimited = true;
            // The keys go in first.
            int taken = 0;
            // Two passes: keys on the first, everything else on the second.
            foreach (bool wantKeys in new[] { true, false })
            {
                foreach (ThingPickup pickup in plane.Pickups)
                {
                    if (pickup == null) continue;
                    if ((pickup.thing.kind == ThingKind.PlaneKeys) != wantKeys) continue;
                    if (!Bag.Mine.HasRoomFor(pickup.thing)) continue;
                    pickup.TakeHere();
                    taken++;
                }
            }
            Say(taken > 0 ? "Took " + taken + " plane things" : "No room in the bag, or nothing left lying");
        }

        // Refill the lighter and the spray can.
        public void FillUp()
        {
            if (lighter == null) return;
            lighter.Fuel.Refill(lighter.Fuel.Max);
            lighter.AddSpray(lighter.Tuning.maxSpraySeconds);
            Say("Lighter and spray can full");
        }

        // Send the figure and the river creature away, or bring them back.
        public void ToggleFigure()
        {
            if (figure == null) { Say("No figure in this scene"); return; }
            if (GameManager.Online)
            {
                // Asked of the server, so it happens for everyone.
                bool away = !CoopRun.Instance.DebugFigureAway.Value;
                CoopRun.Instance.AskCheat(away ? CoopRun.Cheat.FigureAway : CoopRun.Cheat.FigureBack);
                Say(away ? "Figure and river creature sent away (for everyone)" : "Figure and river creature back");
                return;
            }
            // activeSelf true means the figure is in the scene now, so it is switched off and both
            // creatures are sent away with it. False brings all three back.
            bool wasAway = figure.gameObject.activeSelf;
            figure.gameObject.SetActive(!wasAway);
            SkunkRiverCreature.SentAway = wasAway;
            WillieCreature.SentAway = wasAway;
            Say(wasAway ? "Figure and river creature sent away" : "Figure and river creature back");
        }

        // Stop the corn growing, or let it grow again.
        public void ToggleGrowth()
        {
            if (growth == null) { Say("No corn growth in this scene"); return; }
            if (GameManager.Online)
            {
                bool frozen = !CoopRun.Instance.DebugCornStopped.Value;
                CoopRun.Instance.AskCheat(frozen ? CoopRun.Cheat.CornStop : CoopRun.Cheat.CornGo);
                Say(frozen ? "Corn stopped (for everyone)" : "Corn growing");
                return;
            }
            growth.enabled = !growth.enabled;
            Say(growth.enabled ? "Corn growing" : "Corn stopped");
        }

        // Closing debug mode puts everything back.
        private void RestoreWorld()
        {
            CoopRun run = CoopRun.Instance;
            // Online, god mode and the bag are always asked back. The figure and corn are asked
            // back only if the server says they were changed.
            if (GameManager.Online && run != null && run.IsSpawned)
            {
                // God mode and the bag are asked back even if they are off.
                run.AskCheat(CoopRun.Cheat.GodOff);
                run.AskCheat(CoopRun.Cheat.BagNormal);
                Bag.Mine.Unlimited = false;
                if (run.DebugFigureAway.Value) run.AskCheat(CoopRun.Cheat.FigureBack);
                if (run.DebugCornStopped.Value) run.AskCheat(CoopRun.Cheat.CornGo);
                return;
            }
            // Offline, each part is restored only if it is found. The creatures' flags and the bag
            // are always reset.
            if (figure != null && !figure.gameObject.activeSelf) figure.gameObject.SetActive(true);
            if (growth != null && !growth.enabled) growth.enabled = true;
            SkunkRiverCreature.SentAway = false;
            WillieCreature.SentAway = false;
            Bag.Mine.Unlimited = false;
        }

        // The item's name from the catalog, or its id when there is none.
        private static string NameOf(ItemPickup item)
        {
            GameManager game = GameManager.Instance;
            if (game != null && game.Catalog != null) return game.Catalog.Name(item.id);
            return item.id.ToString();
        }

        // Which level of the house a height is on.
        private static string Floor(float y)
        {
            // Heights in metres. For example y = 3 is above 2.8 and below 6, so it reads as
            // upstairs.
            if (y < -1f) return "cellar";
            if (y < 2.8f) return "ground floor";
            if (y < 6f) return "upstairs";
            return "attic";
        }

        private void OnGUI()
        {
            // The last thing done stays on screen for a moment after the
            // panel has been closed.
            if (!On && GameManager.Instance != null && Time.unscaledTime - lastActionAt < 2.5f)
            {
                float scale = UiStyle.Scale;
                UiStyle.ShadowedLabel(new Rect(16 * scale, 16 * scale, 740 * scale, 30 * scale), lastAction,
                    UiStyle.Text(17, new Color(0.9f, 1f, 0.85f), TextAnchor.UpperLeft), 1f);
            }

            if (!On || GameManager.Instance == null) return;
            // A lower depth draws on top, so the panel sits above the game's other OnGUI drawing.
            GUI.depth = -100;
            float s = UiStyle.Scale;

            // Where things are, seen from the camera.
            Camera eyes = Camera.main;
            // With no camera or no player there are no markers, but the text panel is still drawn.
            if (eyes != null && player != null)
            {
                foreach (ItemPickup item in items)
                {
                    if (item == null) continue;
                    Marker(eyes, item.transform.position, NameOf(item), new Color(1f, 0.85f, 0.3f), s);
                }
                // Dropped things get the same marker as the others.
                foreach (ThingPickup thing in droppedItems)
                {
                    if (thing == null) continue;
                    Marker(eyes, thing.transform.position, NameOf(thing), new Color(1f, 0.85f, 0.3f), s);
                }
                foreach (FuelPickup fluid in fuel)
                {
                    if (fluid == null) continue;
                    Marker(eyes, fluid.transform.position, "fluid", new Color(1f, 0.55f, 0.2f), s);
                }
                foreach (SprayPickup can in spray)
                {
                    if (can == null) continue;
                    Marker(eyes, can.transform.position, "spray can", new Color(0.55f, 0.8f, 1f), s);
                }
                // The figure, when it is in the house.
                if (figure != null && figure.gameObject.activeSelf && figure.IsInTheHouse)
                    Marker(eyes, figure.transform.position + Vector3.up * 1.5f,
                        "FIGURE (" + figure.Phase + ")", new Color(1f, 0.25f, 0.2f), s);
                // The creatures, and the plane things.
                Color dangerous = new Color(1f, 0.35f, 0.6f);
                Color deposit = new Color(0.55f, 1f, 0.55f);
                foreach (FenceRailDog dog in dogs)
                {
                    if (dog == null || !dog.isActiveAndEnabled) continue;
                    Marker(eyes, dog.transform.position + Vector3.up * 1.2f,
                        "FENCE RAIL DOG (" + dog.State + ")", dangerous, s);
                }
                foreach (Mimic mimic in mimics)
                {
                    if (mimic == null || !mimic.isActiveAndEnabled) continue;
                    Marker(eyes, mimic.transform.position + Vector3.up * 1.6f,
                        "MIMIC " + (mimic.Index + 1), dangerous, s);
                }
                SkunkRiverCreature river = SkunkRiverCreature.Instance;
                if (river != null && river.isActiveAndEnabled)
                    Marker(eyes, river.transform.position + Vector3.up * 0.8f, river.MarkLabel, dangerous, s);
                // Willie, while he is awake.
                WillieCreature willie = WillieCreature.Instance;
                if (willie != null && willie.IsAwake)
                    Marker(eyes, willie.transform.position + Vector3.up * 1.7f, willie.MarkLabel, dangerous, s);
                foreach (VDog yuki in yukis)
                {
                    if (yuki == null || !yuki.isActiveAndEnabled) continue;
                    Marker(eyes, yuki.transform.position + Vector3.up * 0.6f,
                        VDog.DogName, new Color(0.6f, 0.8f, 1f), s);
                }
                // Parts and seats still to put on the plane.
                foreach (ThingPickup part in planeThings)
                {
                    if (part == null) continue;
                    Marker(eyes, part.transform.position, ThingNames.Name(part.thing), deposit, s);
                }
            }

            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.Append("DEBUG MODE (K to close)   ").Append(Mathf.RoundToInt(fps)).Append(" fps\n");
            sb.Append("T go to nearest item    I take nearest item    O take every item\n");
            sb.Append("G god mode ").Append(DebugCheats.Invincible ? "[ON]" : "[off]")
              .Append("    V fast ").Append(DebugCheats.SpeedMultiplier > 1f ? "[ON]" : "[off]")
              .Append("    F fill lighter + spray\n");
            sb.Append("H figure ").Append(figure == null ? "[none]" : figure.gameObject.activeSelf ? "[in]" : "[AWAY]")
              .Append("    C corn ").Append(growth == null ? "[none]" : growth.enabled ? "[growing]" : "[STOPPED]")
              .Append("    N go to a checkpoint (again: the next)\n");
            sb.Append("J distant gunfire now    Z go to a zone (again: the next)\n");
            sb.Append("U go to the Cessna    P plane keys and parts into my bag    ; fit everything (again: repaired)\n");
            sb.Append("0 wake Willie now ").Append(WillieCreature.Instance == null ? "[none]" : WillieCreature.Instance.IsAwake ? "[awake]" : "[asleep]").Append("\n");
            sb.Append("Enter get up when downed    Bag: no end (").Append(Bag.Mine.Spaces).Append(" spaces now)\n");
            if (player != null)
            {
                Vector3 p = player.transform.position;
                sb.Append("You: ").Append(p.x.ToString("0.0")).Append(", ")
                  .Append(p.y.ToString("0.0")).Append(", ").Append(p.z.ToString("0.0"))
                  .Append(" (").Append(Floor(p.y)).Append(")\n");
            }

            // Dropped things count towards what is still to be found.
            int droppedLeft = 0;
            foreach (ThingPickup thing in droppedItems) if (thing != null) droppedLeft++;
            sb.Append("Still to find (").Append(items.Count + droppedLeft).Append("):\n");

            // Dropped things first, then the items.
            foreach (ThingPickup thing in droppedItems)
            {
                if (thing == null || player == null) continue;
                float distance = Vector3.Distance(thing.transform.position, player.transform.position);
                sb.Append("   ").Append(NameOf(thing)).Append("  ")
                  .Append(distance.ToString("0")).Append(" m, ")
                  .Append(Floor(thing.transform.position.y)).Append('\n');
            }
            foreach (ItemPickup item in items)
            {
                if (item == null || player == null) continue;
                float distance = Vector3.Distance(item.transform.position, player.transform.position);
                sb.Append("   ").Append(NameOf(item)).Append("  ")
                  .Append(distance.ToString("0")).Append(" m, ")
                  .Append(Floor(item.transform.position.y)).Append('\n');
            }

            if (Time.unscaledTime - lastActionAt < 2.5f)
                sb.Append('\n').Append(lastAction);

            // Sized to the text, since the list gets shorter as things are taken.
            string text = sb.ToString();
            GUIStyle textStyle = UiStyle.Text(17, new Color(0.9f, 1f, 0.85f), TextAnchor.UpperLeft);
            // 720 is the 740 panel width less 10 on each side. The extra 20 is that same padding
            // above and below.
            float height = textStyle.CalcHeight(new GUIContent(text), 720f * s) + 20f * s;
            Rect row = new Rect(16 * s, 16 * s, 740 * s, height);
            UiStyle.Fill(row, new Color(0f, 0f, 0f, 0.6f));
            GUI.Label(new Rect(row.x + 10 * s, row.y + 10 * s, row.width - 20 * s, row.height - 20 * s), text, textStyle);
        }

        // A dot and a name where something is, kept at the edge if it has
        // slipped out of the screen.
        private void Marker(Camera eyes, Vector3 where, string label, Color colour, float s)
        {
            Vector3 onScreen = eyes.WorldToScreenPoint(where);
            // A negative z means the point is behind the camera.
            bool behind = onScreen.z < 0f;
            // Behind the camera the projection comes out mirrored, so x is flipped to point to the
            // side the thing is really on.
            float x = behind ? Screen.width - onScreen.x : onScreen.x;
            // Screen points count up from the bottom and GUI rects count down from the top. For
            // example, on a 1080 px screen a point at y = 1000 is drawn at y = 80.
            float y = behind ? 0f : Screen.height - onScreen.y;
            float margin = 30f * s;
            x = Mathf.Clamp(x, margin, Screen.width - margin);
            y = Mathf.Clamp(y, margin, Screen.height - margin);
            // Anything behind is pinned to the bottom edge.
            if (behind) y = Screen.height - margin;

            float distance = player != null ? Vector3.Distance(where, player.transform.position) : 0f;
            float dot = 12f * s;
            // A black square 2 px larger on each side frames the coloured dot.
            UiStyle.Fill(new Rect(x - dot * 0.5f - 2f, y - dot * 0.5f - 2f, dot + 4f, dot + 4f), new Color(0f, 0f, 0f, 0.7f));
            UiStyle.Fill(new Rect(x - dot * 0.5f, y - dot * 0.5f, dot, dot), colour);
            UiStyle.ShadowedLabel(new Rect(x - 150 * s, y + dot * 0.6f, 300 * s, 24 * s),
                label + "  " + distance.ToString("0") + " m" + (behind ? " (behind)" : ""),
                UiStyle.Text(15, colour, TextAnchor.UpperCenter), 1f);
        }
    }
}
