using System;
using System.Collections.Generic;
using Husk.Core;
using Husk.Player;
using Husk.UI;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Husk.Items
{
    /// <summary>
    /// What is in the player's left hand, and the keys that act with it:
    /// one uses what is held, the next puts it away into the bag, and the
    /// third drops it in front of you.
    ///
    /// The keys are read from the player's InputReader, and only while the
    /// game is being played.
    /// </summary>
    public class PlayerHands : MonoBehaviour
    {
        // The look sub that marks a lit cigarette in the hand.
        const int LitCigaretteSub = -2;

        PlayerController controller;
        Net.NetPlayer     net;
        Lighter.LighterController lighter;
        Core.InputReader input;
        Transform         eyes;

        GameObject look;
        int        lookSub = -1;
        ThingKind  lookKind;
        Light      beam;

        // the thing being used, its slot, its plan and when the use is done.
        BagThing useThing;
        UsePlan  plan;
        int      useSlot = -1;
        float    useEnds;
        bool     lightOn;
        int      lightSlot = -1;
        float    charge;
        float    nearShare = 1f;
        Radio    radio;
        float    nextRadioLook;
        ThingTuning tuning;

        // the little exhale at the end of a cigarette, loaded from
        // Resources and played in first person.
        float          useElapsed;
        float          useSeconds;
        ParticleSystem breath;

        // hold the radio as soon as the bag brings it.
        static bool holdRadioWhenItArrives;

        // The HUD text, rebuilt only when what it says changes, since
        // OnGUI runs every frame this shows.
        (ThingKind kind, int sub, bool lit, int words) shownWordsFor;
        string shownName;
        string shownKeys;

        // where a thing sits before you use it: low and in front.
        static Vector3 HandOffset => FirstPersonUse.RestPosition;

        /// <summary>
        /// True when the bag may be used: not seated at the card table,
        /// up in this run, and not aboard the plane. Without a NetPlayer
        /// there is no run at all and the bag is always usable.
        /// </summary>
        public static bool CanUseTheBag(PlayerController player)
        {
            if (player == null) return false;
            if (player == LocalPlayer.Controller && Cards.CardTable.LocalSeated) return false;
            var net = player.GetComponent<Net.NetPlayer>();
            // With no NetPlayer these checks do not apply.
            if (net == null) return true;                       // solo: no run at all
            if (net.State != Net.RunPlayerState.Up) return false;
            var rules = GameManager.Instance != null ? GameManager.Instance.Plane : null;
            // With no plane rules nobody counts as aboard.
            return rules == null || !rules.IsAboard(net.OwnerClientId);
        }


        // — for the HUD —

        public static PlayerHands Mine
        {
            get
            {
                var c = LocalPlayer.Controller;
                return c != null ? c.GetComponent<PlayerHands>() : null;
            }
        }

        public bool Busy        => useSlot >= 0;

        /// <summary>What this body is doing right now. For the local player
        /// it follows the thing being used; someone else's arrives over the
        /// network.</summary>
        public PlayerAction Action
        {
            get
            {
                // Someone else's action comes from the network.
                if (!IsLocal) return net != null ? net.Action : PlayerAction.None;
                if (useSlot < 0) return PlayerAction.None;
                return ThingUse.ActionFor(useThing.kind);
            }
        }
        public bool FlashlightOn => lightOn;
        public Light Beam        => beam != null && beam.enabled ? beam : null;

        public GameObject HeldLook => look;
        public ThingKind  HeldLookKind => lookKind;
        public bool       HeldLookIsLitCigarette => lookSub == LitCigaretteSub;

        void Awake()
        {
            controller = GetComponent<PlayerController>();
            net        = GetComponent<Net.NetPlayer>();
            input      = GetComponent<Core.InputReader>();
            lighter    = GetComponentInChildren<Lighter.LighterController>(true);
            var cam    = GetComponentInChildren<Camera>(true);
            eyes       = cam != null ? cam.transform : transform;
            tuning     = ThingTuning.Load();

            // Every player's body gets first-person arms.
            if (GetComponent<FirstPersonArms>() == null) gameObject.AddComponent<FirstPersonArms>();
        }

        /// <summary>
        /// With no NetPlayer the body is local when its controller is enabled.
        /// </summary>
        bool IsLocal => net != null ? net.IsSpawned && net.IsOwner
                                    : controller != null && controller.enabled;

        void Update()
        {
            // Spawn can land a frame behind Awake; until then it is not
            // known whose player this is, so wait.
            if (net != null && !net.IsSpawned) return;

            if (!IsLocal) { ShowSomeoneElse(); return; }

            var bag = Bag.Mine;

            // A key press on the frame the game state changed is not acted on.
            if (Core.GameManager.IsPlaying && !Core.GameManager.ChangedStateThisFrame
                && input != null && input.isActiveAndEnabled && !input.Held
                && (lighter == null || !lighter.Blocked)
                && CanUseTheBag(controller))
            {
                // In debug mode this same key picks things up instead.
                bool noThing = Husk.UI.DebugMode.On && !bag.Holding;

                if (input.UsePressedThisFrame && !noThing) UseHeld();

                if (input.PutAwayPressedThisFrame) PutAway();

                if (input.DropPressedThisFrame) DropHeld();
            }

            // A blocked lighter stops the use and puts the flashlight out;
            // holding the input stops the use.
            if (lighter != null && lighter.Blocked) { CancelUse(); SetLight(false); }
            // Cancelling comes after the input block, which already refuses to start anything
            // while blocked or held.
            if (input != null && input.Held) CancelUse();

            RunUse();
            RunFlashlight(bag);

            // Runs after RunUse, so a use that ended this frame already shows unlit.
            ShowHeld(bag.HeldThing, Action == PlayerAction.Smoking);
            TellTheOthers(bag);
        }

        void LateUpdate()
        {
            // Runs before the spawn check, so it happens every frame for every body.
            FlashlightBeams.Push(tuning.beamOutdoorStrength);

            // See Update: wait for the spawn.
            if (net != null && !net.IsSpawned) return;

            if (!IsLocal)
            {
                // For someone else the lighter's off hand follows the held kind sent over the
                // network.
                if (lighter != null && net != null) lighter.OffHandBusy = net.HeldKind != ThingKind.None;
                AimTheirFlashlight();
                return;
            }

            var bag = Bag.Mine;
            if (lighter != null) lighter.OffHandBusy = bag.Holding;
            KeepTheRadioInStep(bag);

            // Last, so the pose written here is the one that is seen.
            MoveInMyView();
        }

        /// <summary>
        /// Pose the held thing in the local view for the current action and
        /// how far into it the use is, and breathe out when the pose says so.
        /// </summary>
        void MoveInMyView()
        {
            // Only a look parented to the eyes, the local view, is posed. A look on a body's grip
            // is left where it is.
            if (look == null || look.transform.parent != eyes) return;

            var action  = Action;
            // The previous elapsed value is kept so ExhalesBetween can see the pose cross its
            // exhale point between two frames, even when a single frame jumps past it.
            var before  = useElapsed;
            // Elapsed time is worked back from the end time, clamped so it never passes the plan's
            // length. Example: a 4 s plan started at 10 s ends at 14 s; at 11.5 s this gives 4 −
            // 2.5 = 1.5, and from 14 s on it stays at 4. With no use running it is 0.
            useElapsed  = useSlot >= 0 ? useSeconds - Mathf.Max(0f, useEnds - Time.time) : 0f;

            FirstPersonUse.Pose(action, useElapsed, useSeconds,
                out var hold, out var turn);
            look.transform.localPosition = hold;
            look.transform.localRotation = turn;

            // The exhale when the cigarette is taken away.
            if (FirstPersonUse.ExhalesBetween(action, before, useElapsed, useSeconds)) BreatheOut();
        }

        void BreatheOut()
        {
            // The puff's material comes from Resources, and the particle
            // system is built once on first use.
            if (breath == null)
            {
                var mat = Resources.Load<Material>("Comforts/Breath Smoke");
                // With no material there is no puff, and the load is tried again next time.
                if (mat == null) return;
                var obj = new GameObject("Breath of smoke");
                obj.transform.SetParent(transform, false);
                breath = obj.AddComponent<ParticleSystem>();
                // Stopped and cleared before its modules are set. Emission is off, so particles
                // only come from Emit below.
                breath.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

                var main = breath.main;
                main.loop             = false;
                main.playOnAwake      = false;
                main.simulationSpace  = ParticleSystemSimulationSpace.World;
                main.maxParticles     = 60;
                // Slightly negative gravity makes the smoke drift upward.
                main.gravityModifier  = new ParticleSystem.MinMaxCurve(-0.01f);

                // Emitted by hand below, not over time.
                var em = breath.emission;
                em.enabled = false;

                var size = breath.sizeOverLifetime;
                size.enabled = true;
                size.size    = new ParticleSystem.MinMaxCurve(
                    1f, AnimationCurve.Linear(0f, 0.4f, 1f, 2.6f));

                var col     = breath.colorOverLifetime;
                col.enabled = true;
                var fade    = new Gradient();
                // Alpha rises to full by 12% of the lifetime and fades to zero at the end.
                fade.SetKeys(
                    new[] { new GradientColorKey(Color.white, 0f),
                            new GradientColorKey(Color.white, 1f) },
                    new[] { new GradientAlphaKey(0f, 0f),
                            new GradientAlphaKey(1f, 0.12f),
                            new GradientAlphaKey(0f, 1f) });
                col.color = new ParticleSystem.MinMaxGradient(fade);

                var rend        = obj.GetComponent<ParticleSystemRenderer>();
                // A copy, so setting the texture does not change the material loaded from
                // Resources.
                var mine        = new Material(mat);
                mine.SetTexture("_BaseMap", Core.GeneratedTextures.SoftBlob());
                rend.sharedMaterial     = mine;
                rend.shadowCastingMode  = UnityEngine.Rendering.ShadowCastingMode.Off;
                breath.Play();
            }

            // Straight out the mouth, in the head's frame.
            var p = default(ParticleSystem.EmitParams);
            // Nine puffs, about 7 cm below and 16 cm in front of the eyes, moving mostly forward
            // at 0.35–0.6 m/s.
            for (int i = 0; i < 9; i++)
            {
                p.position = eyes.TransformPoint(new Vector3(
                    UnityEngine.Random.Range(-0.02f, 0.02f),
                    -0.07f,
                    0.16f));
                p.velocity = eyes.TransformDirection(new Vector3(
                    UnityEngine.Random.Range(-0.06f, 0.06f),
                    UnityEngine.Random.Range(0.02f, 0.10f),
                    UnityEngine.Random.Range(0.35f, 0.6f)));
                p.startSize      = UnityEngine.Random.Range(0.06f, 0.14f);
                p.startLifetime  = UnityEngine.Random.Range(1.4f, 2.2f);
                p.rotation       = UnityEngine.Random.Range(0f, 360f);
                breath.Emit(p, 1);
            }
        }

        // — actions, also callable by the HUD and other machinery —

        /// <summary>True when the hand took hold of the thing in that
        /// slot; false for no slot or a thing too big to hold.</summary>
        public bool Hold(int slot)
        {
            var bag = Bag.Mine;
            slot = bag.HeadOf(slot);
            if (slot < 0) return false;
            if (!Bag.CanHold(bag[slot].kind))
            {
                // Too big for a hand: say what to do with it instead.
                PlayerNotice.Show(Core.Texts.F("{0} is too big to hold. Take it to the plane and fit it with E.",
                    ThingNames.Capital(ThingNames.The(bag[slot]))), 3f);
                return false;
            }

            // Holding the same slot again keeps a running use going.
            if (bag.Held != slot) CancelUse();
            return bag.Hold(slot);
        }

        public void PutAway()
        {
            var bag = Bag.Mine;
            if (!bag.Holding) return;

            CancelUse();
            bag.PutAway();
        }

        public bool DropHeld()
        {
            var bag = Bag.Mine;
            if (!bag.Holding) return false;
            return Drop(bag.Held, true);
        }

        /// <summary>
        /// Put something down in front of your feet, or, when
        /// <paramref name="whereLooking"/>, where your eyes are pointing.
        /// </summary>
        public bool Drop(int slot, bool whereLooking)
        {
            var bag  = Bag.Mine;
            slot     = bag.HeadOf(slot);
            var thing = bag[slot];
            if (thing.IsEmpty) return false;

            // The use and the light are stopped before the thing leaves its slot.
            if (useSlot == slot) CancelUse();
            if (slot == lightSlot) SetLight(false);

            Vector3 spot = whereLooking ? LookSpot() : FeetSpot(transform);
            // Turned to face back toward the player.
            Quaternion rot = Quaternion.Euler(0f, transform.eulerAngles.y + 180f, 0f);

            if (thing.kind == ThingKind.Radio)
            {
                // The radio in the world is dropped by the radio itself.
                FindRadio();
                if (radio != null && radio.CarriedByMe)
                {
                    // If dropping where looking fails, the radio is dropped at the chosen spot
                    // instead.
                    if (!whereLooking || !radio.DropWhereLooking()) radio.DropAt(spot, rot);
                }
                else
                {
                    // A radio in the bag that this player is not carrying
                    // is only a stale copy.
                    if (!OnServer) bag.Take(slot);
                }
                PlayerNotice.Show("You put the radio down.", 3f);
                return true;
            }

            if (thing.kind == ThingKind.HouseItem
                && GameManager.Instance != null && GameManager.Instance.FrontDoorOpened)
            {
                PlayerNotice.Show("The front door is open: the house's things stay with you.", 3f);
                return false;
            }

            if (OnServer)
            {
                // Online the host does the dropping.
                Net.CoopRun.Instance.AskDropSlot(slot, thing, spot, rot.eulerAngles.y);
                // The bag is not changed here. The notice shows one unit for a stackable and the
                // whole thing otherwise.
                PlayerNotice.Show(Core.Texts.F("Dropped: {0}", ThingNames.Name(ThingStacks.WithUnits(
                    thing, ThingStacks.Stackable(thing) ? ThingStacks.OneOff(thing) : ThingStacks.Units(thing)))), 3f);
                return true;
            }

            // Only one unit leaves a stack.
            var one = bag.TakeOne(slot);
            PlaceInWorld(one, spot, rot.eulerAngles.y);
            PlayerNotice.Show(Core.Texts.F("Dropped: {0}", ThingNames.Name(one)), 3f);
            return true;
        }

        /// <summary>Dropping or handing one over, when someone is running
        /// the game, is a move through the host rather than something each
        /// machine does by itself.</summary>
        static bool OnServer => Core.GameManager.Online
                             && Net.CoopRun.Instance != null && Net.CoopRun.Instance.IsSpawned;

        void PlaceInWorld(BagThing thing, Vector3 spot, float yaw)
        {
            // A house item that is dropped is lost to the house.
            if (thing.kind == ThingKind.HouseItem && GameManager.Instance != null)
                GameManager.Instance.LoseItem((ItemId)thing.sub);

            ThingPickup.Make(thing, spot, yaw, Net.PickupKind.Dropped,
                ThingPickup.NextSoloId(), null);
        }

        /// <summary>The ground just in front of a body's feet, or failing
        /// that just above where it stands.</summary>
        public static Vector3 FeetSpot(Transform body)
        {
            // The ray starts 0.45 ahead and 0.6 up, and reaches 1.6 down, so it finds ground from
            // 0.6 above to 1.0 below the feet.
            if (Ground(body.position + body.forward * 0.45f + Vector3.up * 0.6f, 1.6f,
                       body, out var ground)) return ground;
            // Fallback: 2 cm above where the body stands.
            return body.position + Vector3.up * 0.02f;
        }

        /// <summary>
        /// Where your eyes are pointing, within reach, or failing that the
        /// spot at your feet.
        /// </summary>
        Vector3 LookSpot()
        {
            float reach = tuning.dropReach;

            // The nearest thing the line meets, not counting yourself.
            if (Nearest(eyes.position, eyes.forward, reach, transform, out var in_the_way))
            {
                // A normal.y above 0.6 means a slope under about 53°, flat enough for a thing to
                // rest on. The 5 mm lift sets it just above the surface.
                if (in_the_way.normal.y > 0.6f)
                    return in_the_way.point + Vector3.up * 0.005f;

                // A wall, or something steep: drop it at its foot on the
                // near side.
                if (Ground(in_the_way.point + in_the_way.normal * 0.2f, 3f,
                           transform, out var at_the_wall)) return at_the_wall;
            }
            else if (Ground(eyes.position + eyes.forward * reach, 3f,
                            transform, out var in_the_open))
                return in_the_open;

            return FeetSpot(transform);
        }

        /// <summary>The ground under a point, or nothing when there is no
        /// flat ground there to take it.</summary>
        static bool Ground(Vector3 from, float distance, Transform ignore,
            out Vector3 point)
        {
            point = default;
            // The same 0.6 test as LookSpot: steeper hits are not ground.
            if (!Nearest(from, Vector3.down, distance, ignore, out var under)
             || under.normal.y < 0.6f) return false;

            point = under.point + Vector3.up * 0.005f;
            return true;
        }

        static bool Nearest(Vector3 from, Vector3 direction, float distance,
            Transform ignore, out RaycastHit nearest)
        {
            nearest = default;
            float nearestHere = float.MaxValue;
            // All layers are hit, triggers are skipped, and the results come back in no set order.
            // The nearest hit is therefore picked by hand, skipping the ignored body and all of
            // its children.
            foreach (var hit in Physics.RaycastAll(from, direction, distance,
                         ~0, QueryTriggerInteraction.Ignore))
            {
                if (ignore != null && hit.collider.transform.IsChildOf(ignore)) continue;
                if (hit.distance >= nearestHere) continue;
                nearestHere = hit.distance;
                nearest     = hit;
            }

            return nearestHere < float.MaxValue;
        }

        // ─────────────────────────────────────────────────────────────
        // Taking things held out, from the bag screen
        // ─────────────────────────────────────────────────────────────

        /// <summary>Could this go in the bag. A radio already in the bag
        /// makes room for itself; otherwise the player is told what to do.</summary>
        public static bool RoomFor(BagThing thing)
        {
            var bag = Bag.Mine;
            // A radio already in the bag passes without a room check.
            if (thing.kind == ThingKind.Radio && bag.Has(ThingKind.Radio)) return true;
            if (bag.HasRoomFor(thing)) return true;

            int need = Bag.SpacesFor(thing.kind);
            string key = Core.KeyBindings.Key(Core.GameKey.Bag);
            PlayerNotice.Show(need > 1
                ? Core.Texts.F("{0} takes {1} spaces in your bag. Drop something first (hold {2}).",
                      ThingNames.Capital(ThingNames.The(thing)), Husk.UI.UiStyle.NumberWord(need), key)
                : Core.Texts.F("Your bag is full. Drop something first (hold {0}).", key),
                3f);
            return false;
        }

        /// <summary>Something handed over by the plane. It goes in the bag,
        /// and if there is no room it is dropped at your feet rather than
        /// lost.</summary>
        public static void Receive(BagThing thing)
        {
            if (thing.IsEmpty) return;

            // Online the host added it to this bag already and the
            // snapshot that follows says so: adding here too would be a
            // second copy. Only solo has nothing else adding for it.
            if (Core.GameManager.Online) return;

            // Add returns a negative slot when there is no room.
            if (Bag.Mine.Add(thing) >= 0) return;

            var hands = Mine;
            if (hands == null) return;
            hands.PlaceInWorld(thing, FeetSpot(hands.transform), hands.transform.eulerAngles.y);
            PlayerNotice.Show(Core.Texts.F("Your bag is full: {0} drops at your feet.", ThingNames.Name(thing)), 3f);
        }

        /// <summary>
        /// Runs at subsystem registration so the static flag starts false in every play session,
        /// even when domain reload is off.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() { holdRadioWhenItArrives = false; }

        /// <summary>
        /// The bag arrived. When a radio was waiting to be held and it is
        /// in the bag now, take it into the hand.
        /// </summary>
        public static void BagArrived()
        {
            if (!holdRadioWhenItArrives) return;

            int slot = Bag.Mine.Find(ThingKind.Radio);
            if (slot < 0) return;

            // The flag is cleared only once the radio is found, so it keeps waiting across bag
            // arrivals that do not bring it.
            holdRadioWhenItArrives = false;

            var hands = Mine;
            if (hands != null && Bag.Mine.Held != slot) hands.CancelUse();
            Bag.Mine.Hold(slot);
        }

        /// <summary>
        /// The radio came to this player: put it in the bag if it is not
        /// there and hold it. Online the host moves it into the bag, so it
        /// is held once the bag arrives. Returns false when there was no
        /// room for it.
        /// </summary>
        public static bool RadioArrived()
        {
            var bag  = Bag.Mine;
            int slot = bag.Find(ThingKind.Radio);

            // Online the host puts the radio in this bag: adding a second
            // here would be a twin.
            if (slot < 0 && OnServer)
            {
                // Online this reports success before the host has found room.
                holdRadioWhenItArrives = true;
                return true;
            }

            // A fresh radio is added with an amount of 1.
            if (slot < 0) slot = bag.Add(BagThing.Of(ThingKind.Radio, 1f));
            if (slot < 0) return false;

            var hands = Mine;
            if (hands != null && bag.Held != slot) hands.CancelUse();
            bag.Hold(slot);
            return true;
        }

        /// <summary>
        /// The radio left this player: take it out of the bag. Online the
        /// host does that.
        /// </summary>
        public static void RadioLeft()
        {
            if (OnServer) return;
            int slot = Bag.Mine.Find(ThingKind.Radio);
            if (slot >= 0) Bag.Mine.Take(slot);
        }

        void FindRadio()
        {
            // The search runs at most once per unscaled second and stops once a radio is found. A
            // destroyed radio compares equal to null, so the search starts again.
            if (radio != null || Time.unscaledTime < nextRadioLook) return;
            nextRadioLook = Time.unscaledTime + 1f;
            radio = FindAnyObjectByType<Radio>();
        }

        /// <summary>
        /// Keep the bag's radio and the radio in the world in step: a
        /// carried radio sits in the left hand when held and in the bag
        /// otherwise, and a radio not carried by this player is not in
        /// the bag.
        /// </summary>
        void KeepTheRadioInStep(Bag bag)
        {
            int slot = bag.Find(ThingKind.Radio);
            FindRadio();

            // Offline only: online the host takes it out of the bag.
            if (radio == null || !radio.CarriedByMe)
            {
                // Not being carried at all, or carried by somebody else.
                if (slot >= 0 && !OnServer) bag.Take(slot);
                return;
            }

            if (slot < 0)
            {
                // Carried but not in the bag yet. Online the host puts it
                // there.
                if (OnServer) return;
                RadioArrived();
                slot = bag.Find(ThingKind.Radio);
                if (slot < 0) return;
            }

            // Runs every LateUpdate, so the radio's place always follows the held slot.
            radio.MoveTo(bag.Held == slot ? RadioPlace.InHand : RadioPlace.InPocket);
        }

        // — pressing with it —

        /// <summary>Hold it and use it in one go, for the bag screen and the
        /// dragging: the same thing the key does.</summary>
        public bool UseSlot(int slot)
        {
            if (!Hold(slot)) return false;
            return UseHeld();
        }

        /// <returns>True when a use was started or the flashlight
        /// switched.</returns>
        public bool UseHeld()
        {
            var bag   = Bag.Mine;
            var thing = bag.HeldThing;

            if (thing.IsEmpty)
            {
                PlayerNotice.Show(Core.Texts.F("Nothing in your left hand. Hold {0} to take something out of your bag.",
                    Core.KeyBindings.Key(Core.GameKey.Bag)), 3f);
                return false;
            }

            // The flashlight cannot be switched during a use either.
            if (Busy) { PlayerNotice.Show("One thing at a time.", 3f); return false; }

            if (thing.kind == ThingKind.Flashlight) return ToggleFlashlight();

            // The plan is worked out once, at the start. Finish and the HUD both read this stored
            // plan, even if the bag changes while the use runs.
            plan = ThingUse.Plan(thing, Net.LocalCharacter.Id, Net.LocalCharacter.NameOrYou(),
                bag, tuning, ComfortTuning.Load(), Player.LoganSanity.MadHere);

            // Nothing to do with it (an empty packet and no lighter) is not
            // a reason to use a hand.
            if (!plan.ok)
            {
                if (!string.IsNullOrEmpty(plan.line)) PlayerNotice.Show(plan.line, 3f);
                return false;
            }

            // A useSlot of 0 or more is what marks the hands as Busy.
            useSlot    = bag.Held;
            useThing   = thing;
            useEnds    = Time.time + plan.seconds;
            useSeconds = plan.seconds;
            useElapsed = 0f;

            // The notice stays up for as long as the use lasts.
            PlayerNotice.Show(plan.line, plan.seconds);
            return true;
        }

        void CancelUse() { useSlot = -1; }

        void RunUse()
        {
            if (useSlot < 0) return;

            var bag = Bag.Mine;
            var gs  = Core.GameManager.Instance != null
                    ? Core.GameManager.Instance.State : Core.GameState.Playing;

            // Holding the same thing somewhere else is the same action:
            // take it out of the new slot and carry on.
            if (bag.Held != useSlot && bag.Holding)
            {
                if (bag[useSlot].IsEmpty
                    && bag.HeldThing.kind == useThing.kind
                    && bag.HeldThing.sub == useThing.sub)
                    useSlot = bag.Held;
            }

            // Any other change cancels the use: death, dying, a win, a different hand, or a slot
            // whose kind or sub changed. A change in amount alone does not cancel it.
            if (gs == Core.GameState.Dying || gs == Core.GameState.Dead ||
                gs == Core.GameState.Won   || bag.Held != useSlot ||
                bag[useSlot].kind != useThing.kind || bag[useSlot].sub != useThing.sub)
            {
                CancelUse();
                return;
            }

            if (Time.time < useEnds) return;

            // The slot is copied before CancelUse sets useSlot to -1. Cancelling first also means
            // Busy is already false while Finish runs.
            int slot = useSlot;
            CancelUse();
            // The slot is read again here, so Finish works on the amount the bag holds now and not
            // on the copy taken when the use began.
            Finish(bag, slot, bag[slot]);
        }

        void Finish(Bag bag, int slot, BagThing thing)
        {
            string name = Net.LocalCharacter.NameOrYou();

            // Online the host owns the bag, so this machine only reports
            // what it did and then shows whatever the host says came out.
            if (OnServer)
            {
                if (plan.flashlightSlot >= 0)
                {
                    Net.CoopRun.Instance.AskLoadBatteries(slot, plan.flashlightSlot);
                }
                else
                {
                    Net.CoopRun.Instance.AskUsed(slot, thing);
                }
                return;
            }

            if (plan.flashlightSlot >= 0)
            {
                if (bag[plan.flashlightSlot].kind == ThingKind.Flashlight)
                    bag.SetAmount(plan.flashlightSlot,
                        Mathf.Max(bag[plan.flashlightSlot].amount, Mathf.Clamp01(thing.amount)));

                bag.TakeOne(slot);
                PlayerNotice.Show("The flashlight has fresh batteries.", 3f);
                return;
            }

            var after = ThingUse.After(thing, ComfortTuning.Load());
            // An empty result frees the slot; otherwise only the amount changes.
            if (after.IsEmpty) bag.Take(slot);
            else               bag.SetAmount(slot, after.amount);

            if (plan.sanity > 0f)
            {
                var s = GetComponent<PlayerSanity>();
                // Shares are fractions of the maximum. Example: a max of 100 and a share of 0.25
                // restore 25.
                if (s != null) s.Restore(s.Value.Max * plan.sanity);
            }

            if (plan.health  > 0f) Heal(plan.health);

            if (plan.stamina > 0f && controller != null)
                controller.RestoreStamina(plan.stamina);

            if (plan.lampFuel > 0f)
            {
                var lamp = GetComponent<HeadLamp>();
                if (lamp != null) lamp.Fill(plan.lampFuel);
            }

            switch (thing.kind)
            {
                case ThingKind.Cigarettes:
                    PlayerNotice.Show(
                        Core.Texts.F("{0} finishes the cigarette.", name) + " " +
                        (after.IsEmpty ? Core.Texts.T("The pack is empty.") : Core.Texts.F("{0} left.", Mathf.RoundToInt(after.amount))),
                        3f);
                    Core.AchievementWatch.Smoked();
                    break;
                case ThingKind.Bottle:
                    PlayerNotice.Show(Core.Texts.F("{0} had a drink of {1}.", name, Core.Texts.T(ComfortStash.Name((BottleKind)thing.sub))), 3f);
                    break;
                case ThingKind.MedKit:
                    PlayerNotice.Show(Core.Texts.F("{0} is patched up.", name), 3f);
                    break;
                case ThingKind.Food:
                    PlayerNotice.Show("That helped.", 3f);
                    break;
                // Carbide already said what happened.
                case ThingKind.Carbide:  break;
                default:
                    PlayerNotice.Show(Core.Texts.F("{0} gets some breath back.", name), 3f);
                    break;
            }
        }

        void Heal(float share)
        {
            // Online healing is the server's.
            if (Core.GameManager.Online) return;

            var h = GetComponent<PlayerHealth>();
            if (h != null) h.Heal(h.Value.Max * share);
        }

        /// <summary>
        /// The host's answer to a use reported by this player: restore what
        /// the use gives on this machine and tell the player what happened.
        /// </summary>
        public void UseWentThrough(BagThing thing, float left,
                                   float sanityShare, float staminaShare)
        {
            string name = Net.LocalCharacter.NameOrYou();

            if (sanityShare > 0f)
            {
                var s = GetComponent<PlayerSanity>();
                if (s != null) s.Restore(s.Value.Max * sanityShare);
            }

            if (staminaShare > 0f && controller != null)
                controller.RestoreStamina(staminaShare);

            switch (thing.kind)
            {
                case ThingKind.Battery:
                    PlayerNotice.Show("The flashlight has fresh batteries.", 3f);
                    break;
                case ThingKind.Cigarettes:
                    PlayerNotice.Show(
                        Core.Texts.F("{0} finishes the cigarette.", name) + " " +
                        (left <= 0.5f ? Core.Texts.T("The pack is empty.") : Core.Texts.F("{0} left.", Mathf.RoundToInt(left))),
                        3f);
                    Core.AchievementWatch.Smoked();
                    break;
                case ThingKind.Bottle:
                    PlayerNotice.Show(Core.Texts.F("{0} had a drink of {1}.", name, Core.Texts.T(ComfortStash.Name((BottleKind)thing.sub))), 3f);
                    break;
                case ThingKind.MedKit:
                    PlayerNotice.Show(Core.Texts.F("{0} is patched up.", name), 3f);
                    break;
                case ThingKind.Food:
                    PlayerNotice.Show("That helped.", 3f);
                    break;
                case ThingKind.Carbide:
                    // Carbide came out of this bag, so it fills this player's lamp.
                    var lamp = GetComponent<HeadLamp>();
                    if (lamp != null) lamp.Fill(1f);
                    break;
                default:
                    PlayerNotice.Show(Core.Texts.F("{0} gets some breath back.", name), 3f);
                    break;
            }
        }

        // — the flashlight —

        /// <returns>False when there is nothing to switch on.</returns>
        bool ToggleFlashlight()
        {
            if (lightOn) { SetLight(false); return true; }

            var bag = Bag.Mine;

            // An empty flashlight takes a spare battery from the bag first.
            if (bag.HeldThing.amount <= 0.001f && !LoadSpareBatteries(bag, bag.Held))
            {
                // Online a battery load is already on its way to the host,
                // which answers with its own line.
                if (!OnServer || bag.Find(ThingKind.Battery) < 0)
                    PlayerNotice.Show("The flashlight is dead. It needs batteries.", 3f);
                return false;
            }

            lightSlot = bag.Held;
            // Charge is tracked here while on. It is written to the bag only on a 0.01 change, at
            // empty, or at switch-off.
            charge    = bag[lightSlot].amount;
            lightOn   = true;
            return true;
        }

        /// <summary>
        /// Put a spare battery from the bag into the flashlight. Online the
        /// host does the loading and this returns false; true when the
        /// battery went in here.
        /// </summary>
        bool LoadSpareBatteries(Bag bag, int flashlight)
        {
            int spare = bag.Find(ThingKind.Battery);
            if (spare < 0 || bag[flashlight].kind != ThingKind.Flashlight) return false;

            if (OnServer)
            {
                Net.CoopRun.Instance.AskLoadBatteries(spare, flashlight);
                PlayerNotice.Show("Putting new batteries into the flashlight...", 3f);
                return false;
            }

            float amount = Mathf.Clamp01(bag[spare].amount);
            bag.TakeOne(spare);
            // Outside Finish the battery's charge replaces the flashlight's; it is not added to
            // it.
            bag.SetAmount(flashlight, Mathf.Clamp01(amount));
            PlayerNotice.Show("New batteries go into the flashlight.", 3f);
            return true;
        }

        /// <summary>
        /// Write the flashlight's charge into the bag, and online tell the
        /// host as well.
        /// </summary>
        static void WriteCharge(Bag bag, int slot, float value)
        {
            bag.SetAmount(slot, value);
            if (OnServer) Net.CoopRun.Instance.AskCharge(slot, value);
        }

        void SetLight(bool on)
        {
            // Switching off keeps what the battery has left.
            if (!on && lightOn && lightSlot >= 0 && Bag.Mine[lightSlot].kind == ThingKind.Flashlight)
                WriteCharge(Bag.Mine, lightSlot, charge);

            lightOn = on;
            if (!on) lightSlot = -1;
        }

        void RunFlashlight(Bag bag)
        {
            // It stays in its hand or goes out; a flashlight that moved to
            // another slot is followed there.
            if (lightOn)
            {
                // The light follows a flashlight to a new slot only once the old slot no longer
                // holds one.
                if (bag.Holding && bag.HeldThing.kind == ThingKind.Flashlight
                    && bag.Held != lightSlot && bag[lightSlot].kind != ThingKind.Flashlight)
                    lightSlot = bag.Held;

                if (bag.Held != lightSlot || bag[lightSlot].kind != ThingKind.Flashlight)
                    SetLight(false);
            }

            if (lightOn)
            {
                charge = ThingUse.Drain(charge, Time.deltaTime, tuning.flashlightSeconds);

                if (charge <= 0f)
                {
                    // Zero is written before any reload, so the bag and the host both see the
                    // empty charge.
                    WriteCharge(bag, lightSlot, 0f);

                    // A spare battery keeps it on; otherwise it goes out.
                    if (LoadSpareBatteries(bag, lightSlot)) charge = bag[lightSlot].amount;
                    else
                    {
                        PlayerNotice.Show("The flashlight dies.", 3f);
                        SetLight(false);
                    }
                }
                else if (Mathf.Abs(bag[lightSlot].amount - charge) >= 0.01f)
                {
                    // Only written when it has changed enough.
                    WriteCharge(bag, lightSlot, charge);
                }
            }

            // Runs every frame, on or off, so the beam is disabled as soon as the light goes out.
            Shine(lightOn, charge, eyes);

            // The beam's fog is eased rather than switched.
            BeamFog.Ease(lightOn && charge > 0f,
                tuning.beamFogShare, tuning.beamFogSeconds, Time.deltaTime);
        }

        /// <summary>Switch a body's own beam on and off and point it.</summary>
        void Shine(bool on, float level, Transform from)
        {
            if (!on)
            {
                if (beam != null) beam.enabled = false;
                return;
            }

            if (beam == null)
            {
                var go = new GameObject("Flashlight beam");
                go.transform.SetParent(from, false);
                go.transform.localPosition = new Vector3(-0.18f, -0.08f, 0.15f);
                beam = go.AddComponent<Light>();
                FlashlightBeams.Add(beam);

                beam.type           = LightType.Spot;
                beam.shadows        = LightShadows.None;
                beam.renderMode     = LightRenderMode.ForcePixel;
            }

            // The beam follows whatever it is asked to shine from.
            if (beam.transform.parent != from) beam.transform.SetParent(from, false);

            beam.enabled  = true;
            beam.range    = tuning.beamRange;
            beam.spotAngle = tuning.beamAngle;
            // The inner cone is 45% of the outer one. Example: 60° gives 27°.
            beam.innerSpotAngle = tuning.beamAngle * 0.45f;

            // Charge at or above lowCharge gives 1: full strength, no flicker, tuned colour. Below
            // it the value falls off in a straight line. Example: lowCharge 0.2 and level 0.1 give
            // 0.5, so intensity ×0.65 and the colour halfway to orange. The 0.01 floor keeps a
            // zero tuning from dividing by zero.
            float strength = Mathf.Clamp01(level / Mathf.Max(0.01f, tuning.lowCharge));
            // Flicker only shows while the charge is low, and moves between 0.75 and 1.
            float flicker = strength < 1f
                ? 0.75f + 0.25f * Mathf.PerlinNoise(Time.time * 9f, 0.3f) : 1f;
            float near = NearShare(beam.transform);

            beam.intensity = tuning.beamIntensity * Mathf.Lerp(0.3f, 1f, strength) * flicker * near;
            // At zero charge the beam is warm orange; at full it takes the tuned colour.
            beam.color     = Color.Lerp(new Color(1f, 0.7f, 0.4f), tuning.beamColour, strength);

            // Dividing by near cancels the near-share dimming in this value. The Max(1, …) keeps a
            // beam intensity below 1 from inflating it.
            FlashlightBeams.Add(beam,
                tuning.beamOutdoorIntensity / Mathf.Max(1f, tuning.beamIntensity) / near);
        }

        /// <summary>
        /// How much of its strength the beam keeps, eased over time so it
        /// does not jump as things pass in front of it.
        /// </summary>
        float NearShare(Transform from)
        {
            float share = NearShareAt(from, tuning);
            // The share moves at most 2.5 per second, so a full swing from 1 to 0 takes 0.4 s.
            nearShare = Mathf.MoveTowards(nearShare, share, Time.deltaTime * 2.5f);
            // The 0.01 floor also protects the division by near in Shine.
            return Mathf.Max(0.01f, nearShare);
        }

        /// <summary>
        /// How much of its strength a beam keeps: all of it with nothing
        /// within the full-strength distance, and less the closer the
        /// nearest thing in front of it is, never below the tuned minimum.
        /// </summary>
        public static float NearShareAt(Transform from, ThingTuning tuning)
        {
            // The 0.5 floor keeps the ray from having zero length and keeps the division below
            // from being by zero.
            float fullAt = Mathf.Max(0.5f, tuning.beamFullAt);
            // Layer 2 is Unity's Ignore Raycast layer and is left out of this ray, as are
            // triggers.
            if (!Physics.Raycast(from.position, from.forward, out var hit, fullAt,
                    ~(1 << 2), QueryTriggerInteraction.Ignore))
                return 1f;

            float along = hit.distance / fullAt;
            // Strength falls with the square of the distance fraction. Example: fullAt 2 and a hit
            // at 1 m give 0.5² = 0.25, raised to beamNearShare if that is higher.
            return Mathf.Clamp(along * along, tuning.beamNearShare, 1f);
        }

        // — what people see in your hand —

        /// <summary>
        /// Put the mesh for what is held into the local hand. Only
        /// rebuilt when it changes, so the hand is not emptied every frame.
        /// </summary>
        void ShowHeld(BagThing held, bool smoking)
        {
            // A carried radio is drawn by the radio itself.
            var kind = held.kind == ThingKind.Radio ? ThingKind.None : held.kind;

            // Sub only tells looks apart for house items and bottles. For every other kind it is
            // 0, so a change of sub does not rebuild the mesh.
            int sub   = kind == ThingKind.HouseItem || kind == ThingKind.Bottle ? held.sub : 0;
            // The lit cigarette gets its own sub, so starting and ending a smoke swaps the mesh
            // even though the kind stays the same.
            if (kind == ThingKind.Cigarettes && smoking) sub = LitCigaretteSub;

            // Only a real change rebuilds the look. A look that has gone missing while something
            // is still held is built again; an empty hand needs no look.
            if (kind == lookKind && sub == lookSub && (kind == ThingKind.None || look != null))
                return;

            // Destroy takes effect at the end of the frame, so look is cleared here straight away.
            if (look != null) Destroy(look);
            look = null;
            lookKind = kind;
            lookSub  = sub;

            if (kind == ThingKind.None) return;

            var hand = HandFor();

            // Someone else's body gets its own model, made for the body.
            if (OnABody(hand))
            {
                look = ThingLooks.MakeForBody(held, sub == LitCigaretteSub, hand);
                return;
            }

            // A lit cigarette is its own look; everything else is made from
            // the thing.
            look = sub == LitCigaretteSub
                ? ThingLooks.Cigarette(hand)
                : ThingLooks.Make(held, hand, false);
            look.name = "Held: " + (sub == LitCigaretteSub
                                        ? "a cigarette" : ThingNames.ShortEnglish(kind));

            FitInHand(look, hand);
        }

        /// <summary>
        /// True when the hand is the grip of someone else's visible body.
        /// </summary>
        bool OnABody(Transform hand) => !IsLocal && net != null
            && net.Body != null && hand != null && hand == net.Body.Grip(true);

        /// <summary>Another player's flashlight: aimed where their head is
        /// looking.</summary>
        void AimTheirFlashlight()
        {
            if (look == null || lookKind != ThingKind.Flashlight) return;
            if (net == null || net.Head == null) return;
            if (look.transform.parent == null || !OnABody(look.transform.parent)) return;

            // Set in LateUpdate, after the body is posed, so the aim wins.
            look.transform.rotation = Quaternion.LookRotation(net.Head.forward, Vector3.up);
        }

        Transform HandFor()
        {
            // Put it in the body everyone can see, not next to their eyes.
            if (!IsLocal && net != null && net.Body != null)
            {
                // Someone else's hand is where their body's grip bone is.
                var grip = net.Body.Grip(true);
                if (grip != null) return grip;
            }

            // Someone else with no visible body holds it at the lighter, or at the eyes.
            return IsLocal ? eyes : (lighter != null ? lighter.transform : eyes);
        }

        void FitInHand(GameObject go, Transform hand)
        {
            // Only another body's grip takes it at its origin; the local
            // view holds it at the rest pose.
            bool onTheirHand = !IsLocal && net != null && net.Body != null && hand != (lighter != null ? lighter.transform : eyes);
            go.transform.localPosition = onTheirHand
                ? Vector3.zero
                : IsLocal ? HandOffset : new Vector3(-0.30f, -0.02f, 0.06f);
            go.transform.localRotation = IsLocal ? FirstPersonUse.RestRotation : Quaternion.identity;

            // Undo the hand's own scale.
            go.transform.localScale = Vector3.one / Mathf.Max(0.001f, hand.lossyScale.x);

            // Measure the whole model, and shrink anything larger than a
            // hand's worth.
            var bounds = new Bounds(go.transform.position, Vector3.zero);
            bool any = false;
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
            {
                if (!any) { bounds = r.bounds; any = true; }
                else       bounds.Encapsulate(r.bounds);
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
            float size = Mathf.Max(bounds.size.x, bounds.size.y, bounds.size.z);
            // The largest side is brought down to 0.2. Example: a 0.5 m model is scaled ×0.4. With
            // no renderers nothing is scaled.
            if (any && !onTheirHand && size > ThingLooks.HandSize) go.transform.localScale *= ThingLooks.HandSize / size;
        }

        // — what other people see you holding —

        void ShowSomeoneElse()
        {
            // Only on a client; a host also counts as one.
            if (net == null || !net.NetworkManager.IsClient) return;

            ShowHeld(new BagThing(net.HeldKind, net.HeldSub, 1f), net.Action == PlayerAction.Smoking);

            bool torch = net.HeldKind == ThingKind.Flashlight && net.HeldLit
                         && net.State == Net.RunPlayerState.Up;
            // Other players' beams always shine at full charge.
            Shine(torch, 1f, net.Head != null ? net.Head : transform);
        }

        void TellTheOthers(Bag bag)
        {
            if (net == null || !net.IsSpawned) return;

            var h = bag.HeldThing;
            // The light is only reported lit while the game is being played.
            net.TellHeld(h.kind, h.sub, lightOn && Core.GameManager.IsPlaying);
            // Every frame, so a change of action is not held back until
            // the next change of thing.
            net.TellAction(Action);
        }

        void OnGUI()
        {
            if (net != null && !net.IsSpawned) return;
            if (!IsLocal || !Core.GameManager.IsPlaying || !Core.GameSettings.ShowHud) return;
            // Not over the bag screen, and not while watching somebody else.
            if (BagScreen.Showing || Net.DownedView.WatchingAFriend) return;

            // Nothing to show for an empty hand or the radio.
            var held = Bag.Mine.HeldThing;
            if (held.IsEmpty || held.kind == ThingKind.Radio) return;

            float scale = Husk.UI.UiStyle.Scale;
            // The panel is 520×86 scaled, set 30 scaled from the bottom-right corner.
            var r = new Rect(Screen.width - 520f * scale - 30f * scale,
                             Screen.height - 86f * scale - 30f * scale,
                             520f * scale, 86f * scale);

            Husk.UI.UiStyle.Plate(r, 0f, true, 0.92f);

            string figure = ThingNames.Figure(held);

            // The words are kept until what they say changes: the held
            // thing, the light, or the key bindings and texts.
            var shown = (held.kind, held.sub, lightOn, Core.KeyBindings.Version + Core.Texts.Version * 1000);
            // A null name forces the first build.
            if (!shown.Equals(shownWordsFor) || shownName == null)
            {
                shownWordsFor = shown;

                shownName = Core.Texts.F("In your left hand: {0}", ThingNames.Label(held));

                // The key that acts with it, and what putting it away is.
                string usekey = Core.KeyBindings.Key(Core.GameKey.Use);
                string act = held.kind == ThingKind.Flashlight
                    ? usekey + " " + Core.Texts.T(lightOn ? "switch off" : "switch on")
                    : ThingNames.Usable(held.kind)
                        ? usekey + " " + ThingNames.UseWord(held.kind).ToLowerInvariant()
                        : "";
                shownKeys = (act.Length > 0 ? act + "    " : "") + Core.Texts.F("{0} into the bag    {1} drop", Core.KeyBindings.Key(Core.GameKey.PutAway), Core.KeyBindings.Key(Core.GameKey.Drop));
            }

            // The name, the figure beside it, and what you can do with it.
            GUI.Label(new Rect(r.x + 22f * scale, r.y + 6f * scale, r.width - 44f * scale, 38f * scale),
                      shownName, Husk.UI.UiStyle.Text(19, Husk.UI.UiStyle.Pale, TextAnchor.MiddleLeft));
            if (!string.IsNullOrEmpty(figure))
                GUI.Label(new Rect(r.x + 22f * scale, r.y + 6f * scale, r.width - 44f * scale, 38f * scale),
                          figure, Husk.UI.UiStyle.Text(Husk.UI.UiStyle.Face.Typed, 16, Husk.UI.UiStyle.Muted, TextAnchor.MiddleRight));

            // During a use the plan's line replaces the key hints.
            string keys = Busy ? Core.Texts.Show(plan.line) : shownKeys;
            GUI.Label(new Rect(r.x + 22f * scale, r.y + 44f * scale, r.width - 44f * scale, 32f * scale),
                      keys, Husk.UI.UiStyle.Text(Husk.UI.UiStyle.Face.Typed, 15, Husk.UI.UiStyle.Muted, TextAnchor.MiddleLeft));
        }

        void OnDestroy()
        {
            if (look != null) Destroy(look);
            // The beam is removed from FlashlightBeams before its object is destroyed.
            if (beam != null) { FlashlightBeams.Remove(beam); Destroy(beam.gameObject); }
        }
    }
}
