/*
 * Runs a blackjack table in the scene. In single player it ticks a local BlackjackTable each frame
 * and shows a fresh TableView whenever the version changes; online it takes serialized views
 * through ShowFromServer. Show stores the view, updates the safe-seat list and the saved balance,
 * then rebuilds every card and chip under one child transform, queuing unseen cards to fly out of
 * the shoe. Seated turns the view's seat for the local id into local seated state, pins the player
 * to the chair and maps button presses to table actions, which go to the server online or straight
 * to the local table. The static Instance exposes the seating state to other code.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Husk.Cards
{
    /// <summary>The table. centre marks the middle of the felt, shoe is where the cards spawn,
    /// bulb is the hanging one. Each CardChair tells where a seat is.</summary>
    public class CardTable : MonoBehaviour
    {
        [Tooltip("The middle of the felt, on its surface. Its +z points at the shoe's side.")]
        public Transform centre;
        [Tooltip("Where the cards come from (the shoe's mouth).")]
        public Transform shoe;
        [Tooltip("The hanging bulb's light: a plain point light with no shadows.")]
        public Light bulb;
        [Tooltip("The bulb's glass (glows while the light is on).")]
        public Renderer bulbGlass;
        [Tooltip("A lit material for the cards: its picture is painted when the game runs " +
                 "(CardFaces), cut out at the corners.")]
        public Material cardMaterial;
        [Tooltip("A lit material for the chips (each stack gets its colour).")]
        public Material chipMaterial;
        /// <summary>
        /// Indexed by seat number, so its length matches BlackjackTable.Seats; an empty slot falls
        /// back to a default direction in SeatFrame and skips placement in PutOnChair.
        /// </summary>
        public CardChair[] chairs = new CardChair[BlackjackTable.Seats];

        BlackjackTuning tuning;
        /// <summary>
        /// Created lazily, by Update or AskToSit, whichever comes first.
        /// </summary>
        BlackjackTable local;                 // single-player only
        TableView view;
        /// <summary>
        /// Starts at int.MinValue so the local table's first version always differs and gets shown.
        /// </summary>
        int shownVersion = int.MinValue;
        /// <summary>
        /// -1 means not seated; it is set only in Seated, once a view confirms the seat.
        /// </summary>
        int mySeat = -1;
        float pendingSitUntil = -1f;
        /// <summary>
        /// An online sit request waiting for the server's view; it lapses at pendingSitUntil, three
        /// seconds after asking.
        /// </summary>
        int pendingSeat = -1;
        /// <summary>
        /// Frame on which Pause stood the player up, so BlocksEscape still claims Escape for the
        /// rest of that frame.
        /// </summary>
        int stoodUpFrame = -1;
        int satFrame = -1;
        /// <summary>
        /// Starting at -10 lets the first sit pass both the 0.4 s check in AskToSit and the 0.2 s
        /// check in Seated.
        /// </summary>
        float lastStoodUpAt = -10f;            // no instant re-sit
        /// <summary>
        /// Records whether this component turned LookOnly on, so only that change is undone later.
        /// </summary>
        bool lookOnlySetHere;
        /// <summary>
        /// Last frame's stick x, so a bet step fires once per push rather than every frame it is
        /// held.
        /// </summary>
        float moveWas;
        /// <summary>
        /// -1 guarantees that the first real balance gets written.
        /// </summary>
        int lastSavedBalance = -1;
        Material cardsLook;
        Transform onTheFelt;
        AudioClip flick;
        AudioClip clack;
        /// <summary>
        /// Keyed by slot name (e.g. "s0h1c2") and cleared each round; a key missing from it marks a
        /// card that should fly from the shoe.
        /// </summary>
        readonly Dictionary<string, float> seenCards = new Dictionary<string, float>();
        int seenRound = -1;
        /// <summary>
        /// Each entry holds a card's transform, its target position, its target rotation and the
        /// time it leaves the shoe.
        /// </summary>
        readonly List<(Transform, Vector3, Quaternion, float)> sliding = new List<(Transform, Vector3, Quaternion, float)>();

        public static CardTable Instance { get; private set; }
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() { Instance = null; }
        public TableView View => view;
        public int MySeat => mySeat;
        /// <summary>True while the local player is at a seat.</summary>
        public static bool LocalSeated => Instance != null && Instance.mySeat >= 0;
        /// <summary>True while Escape belongs to the table: while the local player is seated, and
        /// on the frame they stood up with it.</summary>
        public static bool BlocksEscape =>
            Instance != null && (Instance.mySeat >= 0 || Instance.stoodUpFrame == Time.frameCount);
        /// <summary>The local simulation in single player. Online there is none (null).</summary>
        public BlackjackTable LocalTable => local;

        static bool Online => Core.GameManager.Online;
        /// <summary>
        /// Offline this is 0, the same id the local table is given in Sit, Leave and Act.
        /// </summary>
        public static ulong MyId => Online && Unity.Netcode.NetworkManager.Singleton != null
            ? Unity.Netcode.NetworkManager.Singleton.LocalClientId : 0UL;
        /// <summary>
        /// Online it uses server time, so panel timers follow the server's clock.
        /// </summary>
        public static float Clock => Online && Unity.Netcode.NetworkManager.Singleton != null
            ? (float)Unity.Netcode.NetworkManager.Singleton.ServerTime.Time : Time.time;

        void Awake()
        {
            Instance = this;
            tuning = BlackjackTuning.Load();
            // Sets the grace time and clears the safe-seat list before any view can fill it.
            Core.SafeSeat.GraceSeconds = tuning.graceSeconds;
            Core.SafeSeat.Clear();
            if (cardMaterial != null)
            {
                // Painting a copy keeps the assigned material asset unchanged.
                cardsLook = new Material(cardMaterial) { name = "CardsPainted" };
                // The atlas is set both as _BaseMap and as mainTexture, so it shows under shaders
                // that read either.
                if (cardsLook.HasProperty("_BaseMap")) cardsLook.SetTexture("_BaseMap", CardFaces.Atlas);
                cardsLook.mainTexture = CardFaces.Atlas;
            }
            // Every card and chip is parented here, so LayOut can wipe the felt by destroying this
            // object's children.
            onTheFelt = new GameObject("On the felt").transform;
            onTheFelt.SetParent(transform, false);
            flick = Audio.ProceduralAudio.Rustle("CardFlick", 0.07f, 7311);
            clack = Audio.ProceduralAudio.Click("ChipClack", 7312);
            if (bulb != null) { bulb.shadows = LightShadows.None; bulb.intensity = tuning.bulbIntensity; bulb.range = tuning.bulbRange; }
        }
        void OnDestroy()
        {
            // Another table may have replaced Instance; only clear it if it still points here.
            if (Instance == this) Instance = null;
            Core.SafeSeat.Clear();
            // Hands LookOnly back only if this table took it.
            if (lookOnlySetHere)
            {
                var me = Husk.Player.LocalPlayer.Controller;
                if (me != null) me.LookOnly = false;
            }
        }

        // --- state in ------------------------------------------------------------

        public void ShowFromServer(byte[] bytes)
        {
            var v = TableView.FromBytes(bytes);
            // An unreadable packet is dropped and the current view stays.
            if (v == null) return;
            // A packet is shown if its version is the same or newer, or if it belongs to another
            // round. Example: shown version 40 of round 3; version 2 of round 4 is shown, but
            // version 39 of round 3 is dropped.
            if (view == null || v.Version >= view.Version || v.Round != view.Round) Show(v);
        }

        void Show(TableView v)
        {
            var before = view;
            view = v;
            shownVersion = v.Version;
            var taken = new List<ulong>();
            foreach (var s in v.Seats) if (s.Taken) taken.Add(s.Id);
            // Tells SafeSeat the ids of everyone currently seated.
            Core.SafeSeat.SetSeated(taken);
            int mine = v.SeatOf(MyId);
            if (mine >= 0) SaveMoney(v.Seats[mine].Balance);
            if (mine >= 0) Husk.Core.AchievementWatch.AtTheTable(BlackjackFeats.From(v, MyId));
            // The previous view is passed on so LayOut can spot the change into Results.
            LayOut(before);
        }

        void Update()
        {
            if (!Online)
            {
                // Seeded from 1 up to int.MaxValue - 1.
                if (local == null) local = new BlackjackTable(tuning.Numbers(), UnityEngine.Random.Range(1, int.MaxValue));
                local.Tick(Time.time, mySeat >= 0);
                // Rebuilds only when the simulation reports a new version, not every frame.
                if (local.Version != shownVersion) Show(TableView.Of(local));
            }
            // Runs after the possible Show above, so seating reacts to this frame's view.
            Seated();
            Slide();
            Bulb();
        }

        /// <summary>Why this seat cannot be taken right now, or null if it can.</summary>
        public string WhyNotSit(int seat)
        {
            // An empty string still blocks the sit but carries no message; only null means the
            // seat can be taken.
            if (mySeat >= 0) return "";
            if (view != null && view.Phase == TablePhase.Closed) return Husk.Core.Texts.T("The table is closed for now.");
            if (view != null && seat >= 0 && seat < view.Seats.Length && view.Seats[seat].Taken) return Husk.Core.Texts.T("That seat is taken.");
            // Online, a player who is not on their feet is refused without a message.
            if (Online && !IAmUp()) return "";
            return null;
        }

        /// <summary>True when the local player has no networked player yet or is on their feet.</summary>
        static bool IAmUp()
        {
            var mine = Net.NetPlayer.Mine();
            return mine == null || mine.State == Net.RunPlayerState.Up;
        }

        public void AskToSit(int seat)
        {
            if (WhyNotSit(seat) != null || seat < 0 || seat >= BlackjackTable.Seats) return;
            // Ignores a sit request within 0.4 s of standing up.
            if (Time.time - lastStoodUpAt < 0.4f) return;
            int bank = BlackjackMoney.Balance;
            BlackjackMoney.Balance = bank;
            if (Online)
            {
                if (Net.CoopRun.Instance == null) return;
                Net.CoopRun.Instance.AskToSitAtTable(seat, bank);
                pendingSeat = seat;
                // The seat is claimed only when the server's view lists this player there;
                // pendingSeat holds the request until then.
                pendingSitUntil = Time.time + 3f;
            }
            else
            {
                if (local == null) local = new BlackjackTable(tuning.Numbers(), UnityEngine.Random.Range(1, int.MaxValue));
                // Offline the player is seated at once, with id 0, and shown straight away.
                if (local.Sit(seat, 0ul, bank, Time.time)) Show(TableView.Of(local));
            }
        }

        public void StandUp()
        {
            if (mySeat < 0) return;
            if (Online)
            {
                // Online the seat is released locally at once, without waiting for the server to
                // confirm.
                if (Net.CoopRun.Instance != null) Net.CoopRun.Instance.AskToLeaveTable();
            }
            else
            {
                // Leave returns the cents taken from the table, which become the saved balance.
                if (local != null && local.Leave(0ul, Time.time, out int cents))
                {
                    SaveMoney(cents);
                    Show(TableView.Of(local));
                }
            }
            // Also stamps lastStoodUpAt, which gates both AskToSit and Seated.
            Release();
        }

        void Release()
        {
            mySeat = -1;
            pendingSeat = -1;
            lastStoodUpAt = Time.time;
            var me = Husk.Player.LocalPlayer.Controller;
            if (me != null && lookOnlySetHere) me.LookOnly = false;
            lookOnlySetHere = false;
        }

        void SaveMoney(int cents)
        {
            // Seated calls this every frame, so unchanged balances are not rewritten.
            if (cents == lastSavedBalance) return;
            lastSavedBalance = cents;
            BlackjackMoney.Balance = cents;
        }

        // --- behaving at a seat ---------------------------------------------------

        void Seated()
        {
            var me = Husk.Player.LocalPlayer.Controller;
            int seat = view != null ? view.SeatOf(MyId) : -1;
            if (seat >= 0)
            {
                SaveMoney(view.Seats[seat].Balance);
                // The seat is adopted only when it was asked for online (or always offline), and
                // only after 0.2 s since standing, so an older view that still lists the player
                // does not sit them again.
                if (mySeat < 0 && (pendingSeat == seat || !Online) && Time.time - lastStoodUpAt > 0.2f)
                {
                    pendingSeat = -1;
                    mySeat = seat;
                    // Remembered so the press that sat the player is not also read as a table
                    // action.
                    satFrame = Time.frameCount;
                    if (me != null)
                    {
                        if (!me.LookOnly) { me.LookOnly = true; lookOnlySetHere = true; }
                        PutOnChair(me, now: true);
                    }
                    Audio.OneShotAudio.Play(clack, centre.position, 0.5f, 1f, 6f, 0f, 1f, Audio.SoundKind.Effects);
                }
            }
            if (pendingSeat >= 0 && Time.time > pendingSitUntil) pendingSeat = -1; // refused or dropped

            if (mySeat >= 0 && seat < 0) { Release(); return; }    // no longer at the table
            if (mySeat < 0 || me == null) return;

            // With now false the player is moved only after drifting from the chair.
            PutOnChair(me, now: false);
            var input = me.GetComponent<Core.InputReader>();
            if (input == null || !Core.GameManager.IsPlaying || Core.GameManager.ChangedStateThisFrame) return;
            if (Time.frameCount == satFrame) return;             // pressed to sit; not a choice yet
            // Pause and Interact both stand the player up; only Pause is recorded for
            // BlocksEscape.
            if (input.PausePressedThisFrame || input.InteractPressedThisFrame)
            {
                if (input.PausePressedThisFrame) stoodUpFrame = Time.frameCount;
                StandUp(); return;
            }
            var phase = view != null ? view.Phase : TablePhase.Waiting;
            if (input.UsePressedThisFrame)
            {
                // Use means Yes during insurance, placing the bet while betting, and Hit
                // otherwise.
                TableAction a = phase == TablePhase.Insurance ? TableAction.InsuranceYes
                              : phase == TablePhase.Betting ? TableAction.PlaceBet : TableAction.Hit;
                Act(a);
            }
            if (input.PutAwayPressedThisFrame)
                Act(phase == TablePhase.Insurance ? TableAction.InsuranceNo : TableAction.Stand);
            if (input.DropPressedThisFrame) Act(TableAction.Double);
            if (input.CrouchPressedThisFrame) Act(TableAction.Split);

            // The stake: move the stick right to add a chip, left to take one off.
            float stickX = input.Move.x;
            // Fires only when the stick crosses 0.5. Example: 0.2 to 0.8 raises the bet once; 0.8
            // to 0.9 on the next frame does nothing.
            if (stickX > 0.5f && moveWas <= 0.5f) Act(TableAction.BetUp);
            if (stickX < -0.5f && moveWas >= -0.5f) Act(TableAction.BetDown);
            moveWas = stickX;
        }

        public void Act(TableAction action)
        {
            if (mySeat < 0) return;
            if (Online)
            {
                // Online nothing changes here; the result comes back through ShowFromServer.
                if (Net.CoopRun.Instance != null) Net.CoopRun.Instance.AskTableAction(action);
                return;
            }
            // The clack and the redraw happen only when the local table accepts the action.
            if (local != null && local.Act(0ul, action, Time.time))
            {
                // A clack plays for the actions that put chips out.
                if (action == TableAction.PlaceBet || action == TableAction.Double || action == TableAction.Split || action == TableAction.InsuranceYes)
                    Audio.OneShotAudio.Play(clack, centre.position, 0.45f, UnityEngine.Random.Range(0.9f, 1.1f), 6f, 0f, 1f, Husk.Audio.SoundKind.Effects);
                Show(TableView.Of(local));
            }
        }

        /// <summary>Stand at the seat's chair so the others see you there. Turned to face the centre.</summary>
        void PutOnChair(Husk.Player.PlayerController me, bool now)
        {
            // Callers reach this only while mySeat >= 0, so the index is a real seat.
            var chair = chairs[mySeat];
            if (chair == null || chair.sitPoint == null) return;
            var p = chair.sitPoint.position;
            var at = me.transform.position;
            if (!now)
            {
                var away = new Vector3(at.x - p.x, 0f, at.z - p.z);
                // Skipped while within 0.2 m across the floor (0.04 squared) and 0.6 m in height
                // of the seat point.
                if (away.sqrMagnitude < 0.04f && Mathf.Abs(at.y - p.y) < 0.6f) return;
            }
            var cc = me.GetComponent<CharacterController>();
            bool was = cc != null && cc.enabled;
            if (cc != null) cc.enabled = false;                  // a transform jump would be argued back
            // The facing is kept flat; if the seat point sits right at the centre, the current
            // rotation is kept.
            var toward = centre.position - p; toward.y = 0f;
            me.transform.SetPositionAndRotation(p, toward.sqrMagnitude > 0.0001f ? Quaternion.LookRotation(toward) : me.transform.rotation);
            if (cc != null) cc.enabled = was;
        }

        // --- laying it out ---------------------------------------------------------
        // Everything on the felt is rebuilt each time the view changes, so nothing is doubled.

        /// <summary>Each seat's own axes on the felt: toward the shoe, and across to your right
        /// (the same axes the seat's bet and your card panel use).</summary>
        void SeatFrame(int i, out Vector3 toward, out Vector3 across)
        {
            var pos = centre.position;
            // A missing chair stands in as a point one unit behind the centre.
            var cp = chairs[i] != null ? chairs[i].transform.position : pos + Vector3.back;
            toward = (cp - pos); toward.y = 0f;
            toward = toward.sqrMagnitude > 0.0001f ? toward.normalized : Vector3.back;
            // Horizontal and at right angles to toward: for toward along +z, across is +x.
            across = Vector3.Cross(Vector3.up, toward);
        }

        void LayOut(TableView before)
        {
            if (centre == null) return;
            // A new round forgets the seen cards, so cards in reused slots fly from the shoe
            // again.
            if (view.Round != seenRound) { seenCards.Clear(); seenRound = view.Round; }
            // Walks backwards through the children while destroying them.
            for (int i = onTheFelt.childCount - 1; i >= 0; i--) Destroy(onTheFelt.GetChild(i).gameObject);
            // The queued transforms were just destroyed, so the queue is emptied.
            sliding.Clear();
            float felt = centre.position.y;
            int newCards = 0;
            var across = centre.right;
            var away = -centre.forward;
            for (int c = 0; c < view.Dealer.Count; c++)
            {
                // Dealer cards are centred on the felt, spaced 0.045 apart: three cards sit at
                // -0.045, 0 and +0.045 across.
                var at = centre.position + across * ((c - (view.Dealer.Count - 1) * 0.5f) * 0.045f)
                       + centre.forward * 0.02f;
                PlaceCard("d" + c, view.Dealer[c], at, away, c, ref newCards);
            }
            for (int s = 0; s < view.Seats.Length; s++)
            {
                var sv = view.Seats[s];
                if (!sv.Taken) continue;
                SeatFrame(s, out var toward, out var seatAcross);
                int n = sv.Hands.Count;
                for (int h = 0; h < n; h++)
                {
                    var hand = sv.Hands[h];
                    // Exactly two hands (a split) sit 0.085 to either side; any other count sits
                    // on the centre line.
                    float side = n == 2 ? (h == 0 ? -0.085f : 0.085f) : 0f;
                    for (int c = 0; c < hand.Cards.Count; c++)
                    {
                        // Each card steps 0.012 toward the centre and 0.022 across. Example: a
                        // two-card hand puts card 0 at 0.26 and -0.011, and card 1 at 0.248 and
                        // +0.011.
                        var at = centre.position + toward * (0.26f - c * 0.012f) + seatAcross * (side + (c - (hand.Cards.Count - 1) * 0.5f) * 0.022f);
                        // Each later card sits 0.0008 higher, so overlapping cards stack in
                        // dealing order.
                        at.y = felt + 0.0008f * (c + 1);
                        PlaceCard("s" + s + "h" + h + "c" + c, hand.Cards[c], at, toward, c, ref newCards);
                    }
                    if (hand.Bet > 0) Chips(centre.position + toward * 0.39f + seatAcross * side, hand.Bet);
                }
                // When Insurance is 2, a pile for half the first hand's bet goes beside it, using
                // integer halving (1500 becomes 750).
                if (sv.Insurance == 2 && sv.Hands.Count > 0)
                    Chips(centre.position + toward * 0.36f + seatAcross * 0.15f, sv.Hands[0].Bet / 2);
                if (view.Phase == TablePhase.Betting && sv.BetPlaced)
                    Chips(centre.position + toward * 0.39f, sv.Bet);            // out on the layout
            }
            // A snap when cards land on the felt, and a dull click when the round is settled.
            if (newCards > 0 && flick != null) Audio.OneShotAudio.Play(flick, centre.position, 0.35f, UnityEngine.Random.Range(0.95f, 1.1f), 6f, 0f, 1f, Husk.Audio.SoundKind.Effects);
            // The clack plays only on the view where the phase changes into Results, not on every
            // later redraw in that phase.
            if (before != null && before.Phase != TablePhase.Results && view.Phase == TablePhase.Results && clack != null)
                Audio.OneShotAudio.Play(clack, centre.position, 0.4f, 0.9f, 6f, 0f, 1f, Husk.Audio.SoundKind.Effects);
        }

        /// <summary>One card. New ones fly out of the shoe to their place; old ones stay put.</summary>
        void PlaceCard(string key, byte card, Vector3 at, Vector3 topAway, int order, ref int newCards)
        {
            var go = new GameObject("Card " + Husk.Cards.Card.Short(card));
            go.transform.SetParent(onTheFelt, false);
            // The card's forward points against topAway.
            var rot = Quaternion.LookRotation(-topAway, Vector3.up);
            // Keeps every card at least 0.0006 above the felt.
            at.y = Mathf.Max(at.y, centre.position.y + 0.0006f);
            go.AddComponent<MeshFilter>().sharedMesh = CardMeshes.CardMesh(card);
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = cardsLook;                      // the painted suit and rank, cut out at the corners
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            // Read before the timestamp is written, so a card is fresh only the first time its
            // slot appears.
            bool fresh = !seenCards.ContainsKey(key);
            seenCards[key] = Time.time;
            if (fresh && shoe != null)
            {
                go.transform.SetPositionAndRotation(shoe.position, shoe.rotation);
                // New cards leave 0.12 s apart in layout order: the third new card leaves 0.24 s
                // after the first. Without a shoe, fresh cards are placed directly.
                sliding.Add((go.transform, at, rot, Time.time + newCards * 0.12f));
                newCards++;
            }
            else go.transform.SetPositionAndRotation(at, rot);
        }

        /// <summary>A pile of chip cylinders on the felt: twenty-fives first, then fives, at most fourteen.</summary>
        void Chips(Vector3 at, int cents)
        {
            // Counts 25.00 chips, then 5.00 chips from what remains; anything under 5.00 is not
            // drawn. Example: 6200 cents gives 2 big and 2 small, and the 200 left over is not
            // shown.
            int big = cents / 2500, small = (cents % 2500) / 500;
            int n = 0;
            for (int i = 0; i < big + small && i < 14; i++)
            {
                var go = new GameObject("Chip");
                go.transform.SetParent(onTheFelt, false);
                // Each chip sits 0.0033 above the one below it.
                go.transform.position = new Vector3(at.x, centre.position.y + n * 0.0033f + 0.0005f, at.z);
                // Each chip is turned a further 37 degrees.
                go.transform.rotation = Quaternion.Euler(0f, i * 37f, 0f);
                go.AddComponent<MeshFilter>().sharedMesh = CardMeshes.ChipMesh();
                var mr = go.AddComponent<MeshRenderer>();
                mr.sharedMaterial = chipMaterial;
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                // A property block colours this chip alone and leaves the shared material
                // untouched.
                var mpb = new MaterialPropertyBlock();
                mpb.SetColor("_BaseColor", i < big ? CardMeshes.TwentyFive : CardMeshes.Five);
                mr.SetPropertyBlock(mpb);
                n++;
            }
        }

        /// <summary>Move the cards that are arriving towards their places, on a little arc.</summary>
        void Slide()
        {
            // Walks backwards so RemoveAt does not skip entries.
            for (int i = sliding.Count - 1; i >= 0; i--)
            {
                var (tr, to, rotTo, leavesAt) = sliding[i];
                if (tr == null) { sliding.RemoveAt(i); continue; }
                // Goes from 0 to 1 over the 0.28 s after leavesAt; before that it clamps to 0.
                float t = Mathf.Clamp01((Time.time - leavesAt) / 0.28f);
                if (t <= 0f) continue;                            // waiting its turn to leave the shoe
                float k = t * t * (3f - 2f * t);                  // ease in and out
                // The arc lifts the card by up to 0.03, at the midpoint of the flight.
                var p = Vector3.Lerp(shoe.position, to, k) + Vector3.up * Mathf.Sin(k * Mathf.PI) * 0.03f;
                tr.SetPositionAndRotation(p, Quaternion.Slerp(shoe.rotation, rotTo, k));
                if (t >= 1f) sliding.RemoveAt(i);
            }
        }

        /// <summary>The bulb's light is on only while the camera is near enough to it.</summary>
        void Bulb()
        {
            if (bulb == null) return;
            var cam = Camera.main;
            bool near = cam != null && (cam.transform.position - bulb.transform.position).sqrMagnitude < tuning.bulbOnWithin * tuning.bulbOnWithin;
            // The light is switched only when its state changes.
            if (bulb.enabled != near) { bulb.enabled = near; }
        }

        // --- the card panel --------------------------------------------------------
        public bool Watching
        {
            get
            {
                if (mySeat >= 0) return true;
                var cam = Camera.main;
                // A seated player always sees the panel; anyone else must have the camera within
                // watchDistance of the centre.
                return cam != null && centre != null && (cam.transform.position - centre.position).sqrMagnitude < tuning.watchDistance * tuning.watchDistance;
            }
        }
        void OnGUI()
        {
            if (view == null || !Watching || !Husk.Core.GameManager.IsPlaying) return;
            // A dedicated server draws no panel.
            if (Husk.Net.CoopLaunch.IsDedicatedServer) return;
            CardPanel.Draw(view, mySeat, Clock, tuning);
        }
    }
}
