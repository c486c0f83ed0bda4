using System;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using Husk.Core;
using Husk.Items;
using Husk.UI;
using Husk.World;

namespace Husk.Net
{
    /// <summary>
    /// A co-op run, shared by the server and every player: the plane, the doors and
    /// gates, and the run's tally. The server runs it and decides; players ask in RPCs.
    /// </summary>
    public partial class CoopRun : NetworkBehaviour
    {
        /// <summary>The run's tally so far.</summary>
        public RunTally Tally => tally;

        /// <summary>A part or seat from the asking player's bag, fitted to the plane.</summary>
        [Rpc(SendTo.Server)]
        void FitRpc(byte kind, int sub, float amount, RpcParams rpcParams = default)
        {
            ulong who = rpcParams.Receive.SenderClientId;
            PlaneRules plane = GamePlane;
            var thing = new BagThing((ThingKind)kind, sub, amount);
            if (plane == null || Outcome.Value != RunOutcome.None) return;
            // Only the things a plane wants — the server is where a tampered game is caught.
            if (thing.kind != ThingKind.PlanePart && thing.kind != ThingKind.PlaneSeat) return;
            Bag bag = ServerBagOf(who);
            int at = bag.Locate(-1, thing.kind, thing.sub);
            // Not in the server's bag: the asking player's bag is synced again so their copy
            // matches the server's.
            if (at < 0) { ServerSyncBag(who); return; }
            // Read before fitting, so the warning is said only on the fit that starts the hunt,
            // never on later ones.
            bool huntHadStarted = plane.HuntStarted;
            bool fitted = AtThePlane(who)
                && (thing.kind == ThingKind.PlanePart ? plane.FitPart(thing.sub) : plane.FitSeat());
            if (!fitted) { ServerSyncBag(who); return; }
            // The thing leaves the bag only after a fit succeeded, so a refused fit never loses
            // it.
            bag.Take(at);
            ServerSyncBag(who);
            PushPlane();
            PlaneNewsRpc(Texts.Pack("{0} fitted {1}.",
                NameOf(who), ThingNames.TheEnglish(thing)));
            ServerTallyPart(who);
            // the warning, said to everyone
            if (!huntHadStarted && plane.HuntStarted) PlaneNoticeRpc(
                "Something out there knows. Everything is coming for you now.");
        }

        [Rpc(SendTo.Server)]
        void RepairRpc(bool holding, RpcParams rpcParams = default)
        {
            ulong who = rpcParams.Receive.SenderClientId;
            PlaneRules plane = GamePlane;
            if (plane == null || Outcome.Value != RunOutcome.None) return;
            // Letting go stops the repair; the plane is pushed only if a repair was in fact
            // stopped.
            if (!holding) { if (plane.StopRepair(who)) PushPlane(); return; }
            if (!AtThePlane(who) || plane.IsRepaired || !plane.ReadyToRepair) return;
            // the first to hold it is the one who repairs it — the rest stay off it
            if (plane.HoldRepair(who, 0f, planeTuning.repairSecondsBySeats) || plane.Repairer == who) PushPlane();
        }

        [Rpc(SendTo.Server)]
        void BoardRpc(RpcParams rpcParams = default)
        {
            ulong who = rpcParams.Receive.SenderClientId;
            PlaneRules plane = GamePlane;
            if (plane == null || Outcome.Value != RunOutcome.None || !AtThePlane(who)) return;
            if (!plane.Board(who)) return;
            helping.Remove(who);
            PushPlane();
            // An outlander getting in and out again and again is not said every time.
            if (!TooSoon(who, Ask.Board, 2f))
                PlaneNewsRpc(Texts.Pack("{0} got into the plane.", NameOf(who)));
        }

        // Take off now, without waiting for the rest, if the plane allows it.
        [Rpc(SendTo.Server)]
        void LeaveNowRpc(RpcParams rpcParams = default)
        {
            ulong who = rpcParams.Receive.SenderClientId;
            PlaneRules plane = GamePlane;
            // The run-over check is left to ServerTakeOff, which returns unless the run is still
            // running.
            if (plane == null || !plane.CanLeaveNow(who, ServerHasKeys(who))) return;
            ServerTakeOff();
        }

        // Out of the plane again.
        [Rpc(SendTo.Server)]
        void GetOutRpc(RpcParams rpcParams = default) => ServerGetOut(rpcParams.Receive.SenderClientId);

        /// <summary>Out of the plane again.</summary>
        public bool ServerGetOut(ulong who)
        {
            PlaneRules plane = GamePlane;
            // LeavePlane is tried last, so it runs only while the plane exists and the run is on.
            if (plane == null || Outcome.Value != RunOutcome.None || !plane.LeavePlane(who)) return false;
            PushPlane();
            if (!TooSoon(who, Ask.GetOut, 2f))
                PlaneNewsRpc(Texts.Pack("{0} got out of the plane.", NameOf(who)));
            return true;
        }

        // Debug: every part and seat fitted at once, or the plane repaired if they are all
        // on already; the plane's things lying about, keys excepted, are taken away.
        [Rpc(SendTo.Server)]
        void DebugFitAllRpc(RpcParams rpcParams = default)
        {
            PlaneRules plane = GamePlane;
            if (plane == null || !DebugAllowed.Value || Outcome.Value != RunOutcome.None) return;
            if (plane.AllPartsOn && plane.SeatsFound >= PlaneRules.TotalSeats) plane.RepairAtOnce();
            else
            {
                for (int part = 0; part < plane.PartsNeeded; part++) plane.FitPart(part);
                // Seats are fitted until FitSeat refuses one.
                while (plane.FitSeat()) { }
            }
            if (PlaneSite.Instance != null)
                for (int i = 0; i < PlaneSite.Instance.Pickups.Count; i++)
                    if (PlaneSite.Instance.Pickups[i] != null
                        && PlaneSite.Instance.Pickups[i].thing.kind != ThingKind.PlaneKeys)
                    {
                        // The server is told the pickup is taken before its object goes; Destroy
                        // waits for the frame's end, so the list's index stays valid in this loop.
                        ServerPlanePickupTaken(i);
                        Destroy(PlaneSite.Instance.Pickups[i].gameObject);
                    }
            PushPlane();
            PlaneNewsRpc(plane.IsRepaired
                ? "Debug: the plane is repaired." : "Debug: every part and seat is on the plane.");
        }

        // Debug: every thing lying at the plane into the player's bag, the keys first.
        void ServerPlaneThingsTo(ulong who)
        {
            if (PlaneSite.Instance == null || Outcome.Value != RunOutcome.None) return;
            var pickups = PlaneSite.Instance.Pickups;
            int goneToBag = 0;
            // Two passes, the keys first, so they reach the bag before anything else.
            foreach (bool keysPass in new[] { true, false })
                for (int i = 0; i < pickups.Count; i++)
                {
                    ThingPickup pickup = pickups[i];
                    if (pickup == null || (pickup.thing.kind == ThingKind.PlaneKeys) != keysPass) continue;
                    int had = ServerBagOf(who).Things;
                    ServerTake(who, pickup.source, pickup.index, false);
                    // Counted only when the bag's count grew, so a take that left it unchanged is
                    // not reported.
                    if (ServerBagOf(who).Things > had) goneToBag++;
                }
            Debug.Log($"[HUSK co-op] Debug mode: {goneToBag} plane things into player {who}'s bag.");
        }
        #region The plane

        // The plane: parts and seats fitted, repaired by one player holding at it, then
        // flown off once those aboard are not waiting on anyone else.

        /// <summary>A player hit: true if they are aboard; a repair they were making starts over.</summary>
        bool ServerPlaneHit(ulong clientId)
        {
            PlaneRules plane = GamePlane;
            if (plane == null) return false;
            if (plane.IsAboard(clientId)) return true;
            if (plane.StopRepair(clientId))
            {
                PushPlane();
                // Only the player who was hit hears of it.
                PlaneNewsForRpc("You were hit. The repair starts over.", RpcTarget.Single(clientId, RpcTargetUse.Temp));
            }
            return false;
        }

        /// <summary>A player gone: off the repair and out of the plane.</summary>
        void ServerPlanePlayerLeft(ulong clientId)
        {
            PlaneRules plane = GamePlane;
            if (plane == null) return;
            // The single | runs both calls every time, so a player who was repairing is also taken
            // out of the plane; with || a stopped repair would leave them aboard.
            if (plane.StopRepair(clientId) | plane.LeavePlane(clientId)) PushPlane();
        }

        void ServerPlaneTick()
        {
            PlaneRules plane = GamePlane;
            if (plane == null || rules == null || Outcome.Value != RunOutcome.None) return;
            // ulong.MaxValue stands for no one repairing.
            if (plane.Repairer != PlaneRules.Nobody)
            {
                ulong repairer = plane.Repairer;
                // A repairer who is no longer at the plane loses the repair.
                if (!AtThePlane(repairer))
                {
                    plane.StopRepair(repairer);
                    PushPlane();
                }
                else if (plane.HoldRepair(repairer, Time.deltaTime, planeTuning.repairSecondsBySeats))
                {
                    PushPlane();
                    PlaneNewsRpc(Texts.Pack("{0} repaired the plane. Get in with E.", NameOf(repairer)));
                }
                else if (Mathf.Abs(plane.RepairHeld - lastHeldSent) >= 0.1f) PushPlane();
            }
            if (plane.CanFly && plane.Aboard.Count > 0)
            {
                // Everyone still playing and not aboard is waited for, plus those counted by
                // AwayAndUp for the dropped-player wait.
                int waitingFor = 0;
                foreach (RunRules.Player player in rules.Players)
                    if (player.state == RunPlayerState.Up && !plane.IsAboard(player.id)) waitingFor++;
                if (CoopNetwork.Instance != null)
                    waitingFor += CoopNetwork.Instance.AwayAndUp(tuning.planeWaitsForDroppedSeconds);
                bool keysAboard = ServerKeysAboard();
                // The keys' state is pushed only when it differs from what everyone has.
                if (keysAboard != PlaneState.Value.keysAboard) PushPlane();
                if (plane.ShouldTakeOff(waitingFor, keysAboard)) ServerTakeOff();
            }
        }

        void ServerTakeOff()
        {
            PlaneRules plane = GamePlane;
            if (plane == null || rules == null || Outcome.Value != RunOutcome.None) return;
            // FlyOff is handed a copy of those aboard, not the plane's own list.
            int flown = rules.FlyOff(new List<ulong>(plane.Aboard));
            SyncAll();
            Debug.Log($"[HUSK co-op] The plane took off with {flown} aboard.");
            // The run ends only if the rules say it is over after this flight.
            if (rules.Outcome != RunOutcome.None) ServerEndRun();
        }

        /// <summary>News about the plane said to everyone, from the server.</summary>
        [Rpc(SendTo.Everyone, InvokePermission = RpcInvokePermission.Server)]
        void PlaneNewsRpc(string line)
        {
            if (GameManager.Instance != null) GameManager.Instance.Say(line);
        }

        // A line about the plane said to one player — their repair stopped, as when hit.
        [Rpc(SendTo.SpecifiedInParams, InvokePermission = RpcInvokePermission.Server)]
        void PlaneNewsForRpc(string line, RpcParams rpcParams)
        {
            PlayerNotice.Show(line, 3f);
            // The station, if any, is told its repair was stopped.
            if (Station != null) Station.ServerStoppedMyRepair();
        }

        // A notice about the plane, shown to every player.
        [Rpc(SendTo.Everyone, InvokePermission = RpcInvokePermission.Server)]
        void PlaneNoticeRpc(string line) { if (!IsServerOnly) PlayerNotice.Show(line, 6f); }

        /// <summary>The plane's tuning.</summary>
        PlaneTuning planeTuning => PlaneTuning.Load();

        #endregion

        /// <summary>Sets the river's shared state on the server, if it changed.</summary>
        public void ServerSetRiver(RiverNet now)
        {
            if (!IsSpawned || !IsServer) return;
            // Written only when it differs, so an unchanged state is never set again.
            if (!River.Value.Equals(now)) River.Value = now;
        }

        #region Doors, gates and the way out

        // The doors and gates that open and shut: a shared one each (see ShutPlace), each
        // one open or not, held in the same place for everyone and changed at the server.

        void Awake() => shutOpen = new NetworkList<byte>();

        /// <summary>One launch's shut things spawned — everyone's copy of each, open or not, by what the server has.</summary>
        void ShutPlacesSpawned()
        {
            // Only the server fills the list, in ShutPlace.All order; every copy must hold the
            // places in that same order for the indexes to match.
            if (IsServer)
            {
                shutOpen.Clear();
                foreach (ShutPlace place in ShutPlace.All) shutOpen.Add(place.IsOpen ? (byte)1 : (byte)0);
            }
            // The handler is hooked before the first snap, so no change after this is missed.
            shutOpen.OnListChanged += ShutPlaceChanged;
            ApplyShutPlacesFromServer();
        }

        /// <summary>Every shut thing set at once to how the server has it.</summary>
        public void ApplyShutPlacesFromServer()
        {
            var places = ShutPlace.All;
            // Stops at the shorter of the two lists, so a count that differs never indexes past
            // either.
            for (int i = 0; i < places.Count && i < shutOpen.Count; i++) places[i].Snap(shutOpen[i] != 0);
        }

        /// <summary>Whether a shut thing is open, as everyone holds it.</summary>
        public bool IsOpenOnServer(ShutPlace place)
        {
            int index = ShutPlace.IndexOf(place);
            return index >= 0 && index < shutOpen.Count && shutOpen[index] != 0;
        }

        /// <summary>Asks the server to open or shut a shut thing.</summary>
        public void AskToOpenOrShut(ShutPlace place)
        {
            int index = ShutPlace.IndexOf(place);
            if (index >= 0) OpenOrShutRpc(index);
        }

        /// <summary>Open or shut a shut thing, asked for from close to it; the server agrees, and says so to everyone.</summary>
        [Rpc(SendTo.Server)]
        void OpenOrShutRpc(int index, RpcParams rpcParams = default)
        {
            ulong who = rpcParams.Receive.SenderClientId;
            // At most one ask per player each 0.2 seconds.
            if (TooSoon(who, Ask.OpenOrShut, 0.2f)) return;
            ServerOpenOrShut(who, index, true);
        }

        /// <summary>Open or shut a shut thing at the server, checking how far away the asking player is if asked to.</summary>
        public void ServerOpenOrShut(ulong who, int index, bool checkReach)
        {
            if (!IsServer || rules == null || Outcome.Value != RunOutcome.None) return;
            if (index < 0 || index >= shutOpen.Count || index >= ShutPlace.All.Count) return;
            RunRules.Player me = rules.Find(who);
            if (me == null || me.state != RunPlayerState.Up) return;
            // Server-side calls pass false and skip the reach check.
            if (checkReach && !CloseEnough(who, ShutPlace.All[index].transform.position)) return;
            // Flips between 0 and 1.
            shutOpen[index] = shutOpen[index] != 0 ? (byte)0 : (byte)1;
            // The server's own copy is set directly as well.
            ShutPlace.All[index].SetFromServer(shutOpen[index] != 0);
        }

        /// <summary>Whether a thing is in a shut thing that is shut — by what the server has.</summary>
        bool InAShutPlace(Component thing)
        {
            ShutPlace place = ShutPlace.Holding(thing);
            return place != null && !IsOpenOnServer(place);
        }

        #endregion

        /// <summary>
        /// Who may be heard, on the server's word — never a player's: whether the rules
        /// let them talk, given whether a mimic wears them, and whether they are muted.
        /// </summary>
        public bool ServerMayTalk(ulong clientId)
            => rules == null || rules.MayTalk(clientId, WornByAMimic(clientId))
               && !ServerLoganMute(clientId);

        #region The run's end, kept

        /// <summary>The tally, made the first time it is wanted.</summary>
        RunTally TallyNow()
        {
            // Made on first use, so every tally call finds it there.
            if (tally == null) tally = new RunTally();
            return tally;
        }

        void ServerTallyJoin(ulong id, NetPlayer body)
        {
            // A missing body joins with -1 as the character.
            TallyNow().Join(id,
                body != null ? body.Character.Value : -1, Time.time);
        }

        // A player going down — joined first if the tally never had them.
        void ServerTallyDowned(ulong id, DeathCause cause)
        {
            // A player downed before joining still gets a row; the tally field is set by TallyNow
            // here.
            if (!TallyNow().Has(id)) tally.Join(id, NetPlayer.Of(id) != null ? NetPlayer.Of(id).Character.Value : -1, Time.time);
            tally.Downed(id, cause, Time.time);
        }

        void ServerTallyRevived(ulong helper, ulong downed)
        {
            TallyNow().Revived(helper);
            tally.Up(downed);
        }

        void ServerTallyUp(ulong id) => TallyNow().Up(id);

        // An item found.
        void ServerTallyItem(ulong who) => TallyNow().ItemFound(who);

        // A part fitted to the plane.
        void ServerTallyPart(ulong who) => TallyNow().PartFitted(who);

        /// <summary>A player's run ended.</summary>
        void ServerTallyEnded(ulong id) => TallyNow().Ended(id, Time.time);

        /// <summary>A player back under a new id: their tally moves over to it, or they join afresh.</summary>
        void ServerTallyRejoined(ulong id, ulong formerId)
        {
            RunTally keep = TallyNow();
            // ulong.MaxValue stands for no former id.
            if (formerId != ulong.MaxValue && keep.Has(formerId)) keep.Rename(formerId, id);
            else ServerTallyJoin(id, NetPlayer.Of(id));
            // Both ids lose their last seen place, so the first tick under the new id does not
            // count the jump from the old place as walking.
            lastStep.Remove(formerId);
            lastStep.Remove(id);
        }

        void ServerTallyTick()
        {
            if (rules == null) return;
            RunTally tally = TallyNow();
            foreach (RunRules.Player player in rules.Players)
            {
                NetPlayer body = NetPlayer.Of(player.id);
                if (body == null) continue;
                // Joined if not yet in the tally, else the character kept up to date.
                if (!tally.Has(player.id)) ServerTallyJoin(player.id, body);
                else tally.SetCharacter(player.id, body.Character.Value);
                // The body told whether it is silenced.
                body.ServerSetSilenced(!ServerMayTalk(player.id));
                // After the run is over the tally and silencing still keep up, but no walking is
                // counted.
                if (Outcome.Value != RunOutcome.None) continue;
                // Each step measured on the ground from the last place he was seen, only
                // while he is playing and not away.
                if (player.state == RunPlayerState.Up && !player.away
                    && lastStep.TryGetValue(player.id, out Vector3 prior))
                {
                    Vector3 step = body.transform.position - prior;
                    // Height is dropped before measuring: a step of (3, 4, 4) counts as 5, so
                    // climbing or falling adds nothing.
                    step.y = 0f;
                    tally.Walked(player.id, step.magnitude);
                }
                // Stored even while away or not playing, so on coming back the next step is
                // measured from here and the gap is never counted.
                lastStep[player.id] = body.transform.position;
            }
        }

        // Once the rules say the run is over: the summary to everyone, then the lobby after a while.
        void ServerEndRun()
        {
            // Ends once only: the rules must say it is over while the shared outcome still says
            // running, and that outcome is set below.
            if (rules == null || rules.Outcome == RunOutcome.None || Outcome.Value != RunOutcome.None) return;
            Debug.Log($"[HUSK co-op] The run is over: {rules.Outcome}.");
            ServerTableIntoTally();
            // What everyone's run came to, handed to everyone at once and kept as the last one.
            RunSummary summary = TallyNow().Build(Time.time, id => rules.Find(id)?.state);
            byte[] bytes = summary.ToBytes();
            RunSummary.Last = summary;
            if (IsSpawned) RunSummaryRpc(bytes);
            // Set after the summary is sent, so the guard above turns away any later call.
            Outcome.Value = rules.Outcome;
            // Real time, so the wait to the lobby does not follow the time scale.
            lobbyAt = Time.realtimeSinceStartup + tuning.secondsBeforeLobby;
        }

        #endregion
    }
}
