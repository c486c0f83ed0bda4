using System.Collections.Generic;
using Husk.Core;
using Husk.Items;
using Husk.Net;
using Husk.Player;
using Husk.UI;
using UnityEngine;

namespace Husk.World
{
    /// <summary>
    /// The plane: where the parts get fitted, where the seats are found, where
    /// the plane is repaired, and where the crew gets in.
    ///
    /// Fetch, fit, repair, board. The crew takes parts out of the bags with E
    /// at the plane and fits them on.
    ///
    /// Everyone can do every step. The parts are shared, the plane knows how
    /// many it has, and two of you can stand by the plane at once.
    ///
    /// The repair belongs to nobody: whoever is holding the key when the bar
    /// fills does it, and those seats unlock for everyone at once.
    /// </summary>
    public class CessnaStation : MonoBehaviour
    {
        public bool Active { get; private set; }

        /// <summary>
        /// A part or seat is going onto the plane now. The fit completes when
        /// the timer ends.
        /// </summary>
        public bool Fitting => fitEnds >= 0f;

        /// <summary>Someone is working on the repair.</summary>
        public bool Repairing => repairing;

        /// <summary>Test hook: holds the key the way a finger does.</summary>
        public static bool TestHolding;
        /// <summary>Test hook: one interaction pressed.</summary>
        public static bool TestPressed;
        /// <summary>Test hook: E held, for holding to get out.</summary>
        public static bool TestKeyHeld;
        /// <summary>Test hook: acts as if there were someone down to help nearby.</summary>
        public static bool TestFriendDown;

        /// <summary>
        /// Runs at subsystem registration, before the scene loads, so test hooks from one play
        /// session never carry into the next when domain reload is off.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() => TestHolding = TestPressed = TestKeyHeld = TestFriendDown = false;

        private PlaneTuning tuning;
        private BagThing fitting;
        private bool repairing;
        private float askedAt;
        private bool seated;
        private float leaveHeld;
        private PlayerHealth hurtFrom;

        private static GameManager Game => GameManager.Instance;
        private static PlaneRules Plane => Game != null ? Game.Plane : null;
        private static bool Online => GameManager.Online && CoopRun.Instance != null && CoopRun.Instance.IsSpawned;
        /// <summary>
        /// Offline, the local player is id 0.
        /// </summary>
        private static ulong Me => Online && CoopNetwork.Instance != null ? CoopNetwork.Instance.LocalId : 0;

        public const string HuntLine =
            "Something out there knows. Everything is coming for you now.";

        /// <summary>
        /// After the parts and seats, in the same warning - where they are
        /// to be found.
        /// </summary>
        public const string WhereToLook =
            "They are spread over every area, a few in each: the farm, the " +
            "airstrip, the forest, the creek and the prairie. They glow faintly " +
            "in the dark.";


        /// <summary>
        /// Said when a single player tries to board without the keys.
        /// </summary>
        public const string NoKeysLine =
            "It won't start without its keys. Find a set: the keys or the spare.";

        private void Awake() => tuning = PlaneTuning.Load();

        private bool leaveArmed;

        public const float GetOutPressSeconds = 0.4f;

        private CessnaFitting model;
        private bool shownRepaired;

        /// <param name="point">Where to stand.</param>
        /// <summary>Close to the plane.</summary>
        public bool InReach(Vector3 point)
        {
            Vector3 d = point - transform.position;
            // Height and ground distance are checked separately. Within 3 units up or down, a
            // point 2 up and 4 across is in reach with reach 5.
            return Mathf.Abs(d.y) < 3f && new Vector2(d.x, d.z).magnitude <= tuning.reach;
        }

        private void Update()
        {
            // Nobody is at the plane on the server.
            if (CoopLaunch.IsDedicatedServer) return;

            ShowWhatIsOn();

            PlayerController player = LocalPlayer.Controller;
            if (player == null || Plane == null) { Active = false; return; }
            ListenForHits(player);

            InputReader input = player.GetComponent<InputReader>();
            PlayerInteractor interactor = player.GetComponent<PlayerInteractor>();

            // A player who is down cannot fit a part or board the plane: they
            // have to be helped up first.
            NetPlayer net = player.GetComponent<NetPlayer>();
            // Without a NetPlayer, as in single player, the player counts as standing.
            bool standing = net == null || net.State == RunPlayerState.Up;

            // Right by the plane, while playing and standing.
            bool inReach = GameManager.IsPlaying && standing && InReach(player.transform.position);

            // While there is someone to help up, the plane does not take E.
            bool theyCanHelp = TestFriendDown
                || net != null && net.CanHelp != null;

            // It prompts when something is being held or there is nothing of
            // their own on it.
            Active = inReach && !theyCanHelp
                && (interactor == null || interactor.Target == null
                    || repairing || TestPressed || TestHolding);

            // A press in the same frame the game state changed is ignored. This stops the E that
            // closed a screen from also fitting or boarding.
            bool pressed = Active
                && (TestPressed || (input != null && input.InteractPressedThisFrame
                    && !GameManager.ChangedStateThisFrame));

            // E held is what holds the repair.
            bool holding = Active
                && (TestHolding || TestKeyHeld || (input != null && input.InteractHeld));
            // A test press counts for one frame only.
            TestPressed = false;

            bool aboard = Online && Plane.IsAboard(Me);

            // Seated: a seated player can only look around.
            if (aboard && !seated) { seated = true; player.LookOnly = true; }
            else if (!aboard && seated) { seated = false; player.LookOnly = false; }

            if (aboard)
            {
                // While paused, the get-out hold clears so nothing carries
                // across.
                if (!GameManager.IsPlaying) { leaveHeld = 0f; seatPress = -1f; return; }
                HoldToLeave(TestHolding || TestKeyHeld
                    || (input != null && input.InteractHeld));
                return;
            }
            // Leaving leaveArmed false means the E press that boarded the plane cannot count as a
            // get-out or take-off: HoldToLeave ignores it until one release has been seen.
            leaveHeld = 0f; seatPress = -1f; leaveArmed = false;

            // The repair finished: stop holding.
            if (repairing && Plane.IsRepaired) repairing = false;

            // Fit timing runs on inReach rather than Active. Someone going down nearby hides the
            // prompt but does not cancel a fit in progress.
            RunFit(inReach);

            // Losing Active drops the repair without a notice; only letting go of the key shows
            // one.
            if (!Active) { StopRepairing(null); return; }
            if (Fitting) return;

            // Repairing ends before anything else that might be done with E.
            if (pressed && TryStartFit()) { StopRepairing(null); return; }

            // Letting go starts the repair over.
            if (!Plane.IsRepaired)
            {
                if (Plane.ReadyToRepair)
                {
                    if (holding) HoldRepair();
                    else StopRepairing("You let go. The repair starts over.");
                }
                else if (pressed)
                {
                    PlayerNotice.Show(WhatIsMissing(), 3f);
                }
            }

            // Repaired: E gets in.
            else if (pressed) Board();
        }

        /// <summary>The next part in the bags that has not been fitted yet.</summary>
        private static int NextToFit(Bag bag)
        {
            for (int i = 0; i < bag.Spaces; i++)
            {
                BagThing thing = bag[i];
                // Returns the first slot holding a part the plane lacks, or a seat while fewer
                // than four are found. Returns -1 when nothing in the bag can be fitted.
                if (thing.kind == ThingKind.PlanePart && !Plane.HasPart(thing.sub)) return i;
                // Seats are wanted until the cabin has four.
                if (thing.kind == ThingKind.PlaneSeat && Plane.SeatsFound < PlaneRules.TotalSeats) return i;
            }
            return -1;
        }

        private bool TryStartFit()
        {
            int at = NextToFit(Bag.Mine);
            if (at < 0) return false;
            fitting = Bag.Mine[at];
            // With fitSeconds 2 started at 10 s, the fit completes on the first frame at or after
            // 12 s.
            fitEnds = Time.time + tuning.fitSeconds;
            PlayerNotice.Show(Texts.F("Fitting {0}...", ThingNames.The(fitting)), tuning.fitSeconds);
            return true;
        }

        /// <summary>Walking away cancels the fit - there is no pause.</summary>
        private void RunFit(bool near)
        {
            if (!Fitting) return;
            if (!near)
            {
                fitEnds = -1f;
                PlayerNotice.Show("You stepped away from the plane.", 3f);
                return;
            }
            if (Time.time < fitEnds) return;

            // The part or seat the player was fitting leaves their bag. Find
            // the remembered thing now at fit completion; if it is already
            // gone from the bag, just do nothing.
            fitEnds = -1f;
            Bag mine = Bag.Mine;
            // The fitted thing is looked up again by kind and sub rather than by the slot used at
            // the start. The bag may have changed during the fit timer.
            int fittedIndex = mine.Find(fitting.kind, fitting.sub);
            if (fittedIndex < 0) return;

            if (Online) CoopRun.Instance.AskFit(mine[fittedIndex]);
            else Fit(mine.Take(fittedIndex), "You");
        }

        /// <summary>
        /// The plane takes a part or a seat out of a bag and the crew knows.
        /// Shared with the server, which does the same thing for a clicker.
        /// </summary>
        public static bool Fit(BagThing thing, string who)
        {
            PlaneRules plane = Plane;
            if (plane == null) return false;
            // HuntStarted is read before fitting, so the hunt warning is shown only on the fit
            // that starts the hunt and never again.
            bool huntWasOn = plane.HuntStarted;

            // Only parts and seats can be fitted; any other kind fits nothing and returns false.
            bool fitted = thing.kind == ThingKind.PlanePart
                ? plane.FitPart(thing.sub)
                : thing.kind == ThingKind.PlaneSeat && plane.FitSeat();

            // Everyone hears what was fitted and what comes next.
            if (fitted && GameManager.Instance != null)
                GameManager.Instance.Say(Texts.F("{0} fitted {1}.", who, ThingNames.The(thing)) + " " + Progress(plane));

            // The first fit starts the hunt: say so once.
            if (fitted && !huntWasOn && plane.HuntStarted)
                PlayerNotice.Show(HuntLine, 6f);

            return fitted;
        }

        /// <summary>What to do at the plane now that a part is in.</summary>
        private static string Progress(PlaneRules plane)
        {
            if (plane.IsRepaired) return Texts.T("The plane is repaired.");
            if (plane.ReadyToRepair) return Texts.F("Everything is on. Hold {0} at the plane to repair it.", KeyBindings.Key(GameKey.Interact));
            return WhatIsMissing();
        }

        /// <summary>What the plane still needs, said so the player can find it.</summary>
        private static string WhatIsMissing()
        {
            PlaneRules plane = Plane;
            if (plane == null) return "";
            // With 5 parts needed and 3 fitted, this says "two more parts", plus "and a seat" only
            // while no seat is found. When nothing is missing it returns an empty string, without
            // the where-to-look line.
            int parts = plane.PartsNeeded - plane.PartsFitted;
            string what = parts > 0
                ? (parts == 1 ? Texts.T("one more part") : Texts.F("{0} more parts", UiStyle.NumberWord(parts)))
                : "";
            if (plane.SeatsFound == 0) what = what.Length > 0 ? Texts.F("{0} and a seat", what) : Texts.T("a seat");
            return what.Length > 0
                ? Texts.F("The plane still needs {0}.", what) + " " + Texts.T(WhereToLook)
                : "";
        }

        private void HoldRepair()
        {
            // Someone else has the hold: looking at the plane does not start
            // a repair they were not doing. Their hold runs on, and having
            // asked now means we pick it up the moment they let go.
            PlaneRules plane = Plane;
            // ulong.MaxValue means nobody holds the repair. Any other id than ours means another
            // player has it.
            if (plane.Repairer != PlaneRules.Nobody && plane.Repairer != Me) return;

            if (!repairing)
            {
                repairing = true;
                askedAt = Time.unscaledTime;
                if (Online) CoopRun.Instance.AskRepair(true);
            }
            else if (Online && plane.Repairer != Me && Time.unscaledTime - askedAt > 0.5f)
            {
                // Not granted yet: ask again now and then.
                askedAt = Time.unscaledTime;
                CoopRun.Instance.AskRepair(true);
            }

            // Online, the server advances the repair and reports it. Only single player advances
            // it here with the frame's delta time.
            if (Online) return;

            // HoldRepair returns true on the frame the repair completes.
            if (plane.HoldRepair(Me, Time.deltaTime, tuning.repairSecondsBySeats))
            {
                repairing = false;
                if (GameManager.Instance != null)
                    GameManager.Instance.Say(Texts.F("The plane is repaired. Get in with {0}.", KeyBindings.Key(GameKey.Interact)));
            }
        }

        private void StopRepairing(string why)
        {
            // A stop is only sent by a client that was repairing, so idle frames away from the
            // plane send nothing.
            if (!repairing) return;
            repairing = false;
            if (Online) CoopRun.Instance.AskRepair(false);
            else if (Plane != null) Plane.StopRepair(Me);
            if (why != null) PlayerNotice.Show(why, 3f);
        }

        /// <summary>Being hit gives the work back.</summary>
        private void ListenForHits(PlayerController me)
        {
            PlayerHealth health = me.GetComponent<PlayerHealth>();
            // The handler is re-attached only when the health component changes. The old one is
            // detached first so OnHurt never runs twice for one hit.
            if (health == hurtFrom) return;
            if (hurtFrom != null) hurtFrom.Hurt -= OnHurt;
            hurtFrom = health;
            if (hurtFrom != null) hurtFrom.Hurt += OnHurt;
        }

        private void OnHurt(float lost)
        {
            if (Online)
            {
                // The server drops our hold the same instant on GetHit; the
                // reset is only so the UI clears the bar without waiting.
                if (repairing) { repairing = false; PlayerNotice.Show("You were hit. The repair starts over.", 3f); }
                return;
            }

            if (!repairing) return;
            StopRepairing("You were hit. The repair starts over.");
        }

        /// <summary>Called by the server when we were hit.</summary>
        public void ServerStoppedMyRepair() => repairing = false;

        private void Board()
        {
            // Single player: the plane waits for the keys.
            if (!Online)
            {
                if (!HaveKeys) { PlayerNotice.Show(NoKeysLine, 4f); return; }
                if (Plane.Board(Me) && GameManager.Instance != null) GameManager.Instance.TryFlyAway();
                return;
            }

            // Online, the server decides.
            CoopRun.Instance.AskBoard();
        }

        /// <summary>Whether the local player is carrying the keys. Shared with the prompt.</summary>
        public static bool HaveKeys => Bag.Mine.Has(ThingKind.PlaneKeys, -1);

        /// <summary>Whether the plane currently has keys in it, for someone to bring.</summary>
        private static bool KeysAboard
        {
            get
            {
                // In single player, keys in the plane means keys in the local bag.
                if (!Online) return HaveKeys;
                return CoopRun.Instance.PlaneState.Value.keysAboard;
            }
        }

        // How long the key has been held in the seat, -1 when not pressed.
        private float seatPress = -1f;

        /// <summary>
        /// Take off now: Interact released inside the get-out window is get
        /// out, held past it is the key going in - one scheme from letting go
        /// to the engine running.
        /// </summary>
        private void HoldToLeave(bool held)
        {
            if (!held)
            {
                // A release only acts if an earlier release armed the hold and the key was
                // actually pressed (seatPress at or above zero). So the first release after
                // boarding, or after a take-off request, only re-arms.
                bool released = leaveArmed && seatPress >= 0f;
                bool quick = seatPress < GetOutPressSeconds;
                leaveHeld = 0f; seatPress = -1f; leaveArmed = true;
                // Released early gets out; without the keys any release does.
                if (released && (quick || !HaveKeys)) CoopRun.Instance.AskGetOut();
                return;
            }
            if (!leaveArmed) return;

            // Max turns the -1 "not pressed" marker into 0 on the first held frame, so the press
            // time starts from zero.
            seatPress = Mathf.Max(0f, seatPress) + Time.deltaTime;
            // Without the keys, leaveHeld stays at 0, so no take-off gauge appears and a long hold
            // never reaches AskLeaveNow.
            if (!HaveKeys) { leaveHeld = 0f; return; }
            leaveHeld += Time.deltaTime;
            if (leaveHeld < tuning.leaveNowSeconds) return;
            // Disarming after the request stops a still-held key from sending it again every
            // frame. The next release only re-arms.
            leaveHeld = 0f; seatPress = -1f; leaveArmed = false;
            CoopRun.Instance.AskLeaveNow();
        }

        /// <summary>
        /// What is fitted, shown on the plane model in the level; what the
        /// model cannot show is laid beside the plane. The players see what
        /// the crew has done without reading counts.
        /// </summary>
        private void ShowWhatIsOn()
        {
            PlaneRules plane = Plane;
            if (plane == null) return;
            // The fitted looks are rebuilt only when a count or the repaired flag changes. The -1
            // starting values force the first build.
            if (plane.PartsFitted == shownParts && plane.SeatsFound == shownSeats
                && plane.IsRepaired == shownRepaired) return;
            shownParts = plane.PartsFitted;
            shownSeats = plane.SeatsFound;
            shownRepaired = plane.IsRepaired;

            foreach (GameObject gone in fittedLooks)
                if (gone != null) Destroy(gone);
            fittedLooks.Clear();

            if (model == null) model = CessnaFitting.Find();
            int n = 0;
            for (int part = 0; part < plane.PartsNeeded; part++)
            {
                bool on = plane.HasPart(part);
                // The model is told about every part, fitted or not, so it can show or hide each
                // one. A fitted part the model cannot show is laid beside the plane instead.
                if ((model == null || !model.SetPartFitted(PlaneParts.PartId(part), on)) && on)
                    Lay(new BagThing(ThingKind.PlanePart, part, 1f), n++);
            }
            for (int seat = 0; seat < PlaneRules.TotalSeats; seat++)
            {
                // Seats are counted, not named: the first SeatsFound seats show as fitted.
                bool found = seat < plane.SeatsFound;
                if ((model == null || !model.SetSeatFitted(seat, found)) && found)
                    Lay(new BagThing(ThingKind.PlaneSeat, seat, 1f), n++);
            }
            if (model != null) model.SetRepaired(plane.IsRepaired);
        }

        private void Lay(BagThing thing, int n)
        {
            GameObject look = ThingLooks.Make(thing, transform, false);
            look.name = "On the plane: " + ThingNames.Name(thing);
            // Against the side of the plane: a wheel, an engine, a wing.
            look.transform.localPosition = new Vector3(-1.8f + (n % 6) * 0.75f, 0f, 1f + (n / 6) * 0.8f);
            look.transform.localRotation = Quaternion.identity;
            fittedLooks.Add(look);
        }

        private float fitEnds = -1f;
        private readonly List<GameObject> fittedLooks = new List<GameObject>();
        private int shownParts = -1;
        private int shownSeats = -1;

        private void OnDestroy()
        {
            // Detaches from the last health component so it does not call into a destroyed
            // station.
            if (hurtFrom != null) hurtFrom.Hurt -= OnHurt;
        }

        private void OnGUI()
        {
            PlaneRules plane = Plane;
            PlayerController player = LocalPlayer.Controller;
            if (plane == null || player == null) return;

            // The bags are open: the prompt and the bars are not useful there.
            if (BagScreen.Showing) return;

            // Outside play, only an online run still shows this, while
            // reading or paused.
            if (GameManager.Instance != null && GameManager.Instance.State != GameState.Playing)
            {
                // This reads as: leave unless online and reading or paused, since && binds tighter
                // than ||.
                if (!GameManager.Online || GameManager.Instance.State != GameState.Reading
                    && GameManager.Instance.State != GameState.Paused) return;
            }

            float k = UiStyle.Scale;

            // Somebody's repair, for the crew nearby to watch.
            float away = Vector3.Distance(player.transform.position, transform.position);
            // Within 40 units, the repair bar shows to everyone, even players who cannot act at
            // the plane.
            if (plane.Repairer != PlaneRules.Nobody && away < 40f)
            {
                string who = plane.Repairer == Me
                    ? Texts.T("You are repairing the plane")
                    : Texts.F("{0} is repairing the plane", NameOf(plane.Repairer));
                float at = plane.RepairProgress(tuning.repairSecondsBySeats);

                UiStyle.ShadowedLabel(new Rect(0, Screen.height * 0.7f, Screen.width, 34 * k), who,
                    UiStyle.Text(24, UiStyle.Pale, TextAnchor.MiddleCenter));
                float w = 420f * k;
                UiStyle.Gauge(new Rect((Screen.width - w) * 0.5f, Screen.height * 0.7f + 40 * k, w, 16 * k),
                    at, UiStyle.Amber);
            }

            if (!Active)
            {
                // Seated still shows the prompt.
                bool aboard = Online && plane.IsAboard(Me);
                if (!aboard) return;
            }

            string prompt = Prompt();
            if (prompt.Length > 0)
                UiStyle.ShadowedLabel(new Rect(0, Screen.height * 0.62f, Screen.width, 36 * k),
                    Texts.Show(prompt), UiStyle.Text(27, UiStyle.Pale, TextAnchor.MiddleCenter));

            // The take-off hold.
            if (leaveHeld > GetOutPressSeconds && Online && plane.IsAboard(Me))
            {
                float w = 340f * k;
                UiStyle.Gauge(new Rect((Screen.width - w) * 0.5f, Screen.height * 0.62f + 76 * k, w, 14 * k),
                    Mathf.Clamp01(leaveHeld / tuning.leaveNowSeconds), UiStyle.Amber);
            }

            // The cabin always has four seats, matching the checks in NextToFit and ShowWhatIsOn.
            string progress = Texts.F("{0} of {1} parts    {2} of {3} seats",
                plane.PartsFitted, plane.PartsNeeded, plane.SeatsFound, PlaneRules.TotalSeats);

            UiStyle.ShadowedLabel(new Rect(0, Screen.height * 0.62f + 40 * k, Screen.width, 28 * k), progress,
                UiStyle.Text(UiStyle.Face.Typed, 17, UiStyle.Muted, TextAnchor.MiddleCenter));
        }

        public string Prompt()
        {
            PlaneRules plane = Plane;
            if (plane == null) return "";

            // In the plane: get out by releasing the key inside the window;
            // hold it with the keys and the engine starts. Without the keys
            // the plane waits.
            if (Online && plane.IsAboard(Me))
            {
                string key = KeyBindings.Key(GameKey.Interact);
                if (HaveKeys)
                    return Texts.F("In the plane, with the keys.  Hold {0}: take off now    {0}: get out", key);
                if (KeysAboard)
                    return Texts.F("In the plane. Whoever has the keys can start it.  {0}: get out", key);
                return Texts.F("In the plane. Nobody aboard has the keys: it waits.  {0}: get out", key);
            }

            if (Fitting) return Texts.F("Fitting {0}...", ThingNames.The(fitting));

            int next = NextToFit(Bag.Mine);
            if (next >= 0) return Texts.F("E: fit {0}", ThingNames.The(Bag.Mine[next]));

            if (!plane.IsRepaired)
            {
                if (plane.ReadyToRepair)
                {
                    if (plane.Repairer != PlaneRules.Nobody && plane.Repairer != Me)
                        return Texts.F("{0} is repairing it", NameOf(plane.Repairer));
                    return Texts.F("Hold {0}: repair the plane", KeyBindings.Key(GameKey.Interact));
                }
                return WhatIsMissing();
            }

            int seats = plane.SeatsLeft;
            // Single player: the plane waits for the keys.
            if (!Online && !HaveKeys) return "It needs its keys to start. Find a set.";
            if (seats <= 0) return "Every seat is taken";
            string left = seats == 1
                ? Texts.T("(one seat left)")
                : Texts.F("({0} seats left)", UiStyle.NumberWord(seats));
            if (HaveKeys) return Texts.F("E: get in {0}, you have the keys", left);
            if (!KeysAboard) return Texts.F("E: get in {0}. It will not start until someone brings the keys", left);
            return Texts.F("E: get in {0}", left);
        }

        private static string NameOf(ulong id)
        {
            NetPlayer net = NetPlayer.Of(id);
            return net != null ? net.DisplayName : "Someone";
        }

    }
}
