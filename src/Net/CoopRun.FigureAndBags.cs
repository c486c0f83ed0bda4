using System.Collections.Generic;
using Husk.Audio;
using Husk.Core;
using Husk.Figure;
using Husk.Growth;
using Husk.Items;
using Husk.Net.Voice;
using Husk.Player;
using Husk.World;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace Husk.Net
{
    /// <summary>The server's authority over a co-op run.</summary>
    public partial class CoopRun : NetworkBehaviour
    {
        /// <summary>Once the radio's carrier can no longer carry it, it is set down where they were last
        /// seen, on the navmesh if there is a spot close enough.</summary>
        void ServerRadioCheck()
        {
            var radio = Radio.Value;
            // ulong.MaxValue means nobody carries it.
            if (radio.carrier == ulong.MaxValue) return;

            var carrier = rules.Find(radio.carrier);
            // The carrier keeps the radio only while present, up and not away. Any other
            // case, including having left, puts it down.
            if (carrier != null && carrier.state == RunPlayerState.Up && !carrier.away) return;

            var spot = LastSeen(radio.carrier, radio.position);
            // Within 1.5 units only. Otherwise the radio stays at the last-seen spot, even off the
            // navmesh.
            if (NavMesh.SamplePosition(spot, out var hit, 1.5f, NavMesh.AllAreas)) spot = hit.position;

            // The carrier's id is passed before it is overwritten below, so the radio leaves the
            // right bag.
            ServerRadioOutOfBag(radio.carrier);
            radio.carrier = ulong.MaxValue;
            radio.place = 0;
            radio.position = spot;
            // Control is cleared only when the carrier has left the run. A carrier who is down or
            // away keeps it.
            if (carrier == null) radio.controller = ulong.MaxValue;
            // Raised on every set-down so the value always differs from the last one sent, even
            // when the spot and other fields repeat.
            radio.version++;
            Radio.Value = radio;
        }

        public bool ServerBagHasNoEnd(ulong clientId) => bagsWithNoEnd.Contains(clientId);

        public void AskCheat(Cheat cheat, int index = 0) => CheatRpc(cheat, index);

        public void AskScareSlam(Door door)
        {
            // IndexOf gives -1 for a door not in the list, and then nothing is sent.
            var index = System.Array.IndexOf(doors, door);
            if (index >= 0) ScareSlamRpc(index);
        }

        [Rpc(SendTo.Server)]
        void ScareSlamRpc(int index, RpcParams rpcParams = default)
        {
            // The index comes from the client, so it is bounds-checked against this server's
            // doors.
            if (rules == null || index < 0 || index >= doors.Length || doors[index] == null) return;

            var who = NetPlayer.Of(rpcParams.Receive.SenderClientId);
            if (who == null) return;

            var door = doors[index];
            // The distance is measured from server-side positions. The sender supplies only the
            // door index.
            var distance = Vector3.Distance(who.transform.position, door.transform.position);
            if (!rules.ScareMaySlam(who.OwnerClientId, distance, door.isExit, door.IsOpen)) return;

            DoorSwungRpc(index, false, door.transform.position);
        }

        /// <summary>Sends the figure on only when it has changed enough to be seen.</summary>
        public void ServerSetFigure(FigureState state)
        {
            if (!IsSpawned || !IsServer) return;

            var was = Figure.Value;
            var same = was.visible == state.visible && was.flinching == state.flinching && was.solid == state.solid
                && (was.position - state.position).sqrMagnitude < 0.0004f
                && Mathf.Abs(Mathf.DeltaAngle(was.yaw, state.yaw)) < 1f
                && Mathf.Abs(was.speed - state.speed) < 0.05f
                && Mathf.Abs(was.pose - state.pose) < 0.02f
                && Mathf.Abs(was.stepRate - state.stepRate) < 0.05f;
            // The test is against the last value sent, not last frame's, so a slow drift is still
            // sent once it adds up, e.g. 0.02 units of movement, since 0.02² is 0.0004.
            if (!same) Figure.Value = state;
        }

        public void ServerFigureSound(FigureSound sound, Vector3 at, float pitch, int variant = -1)
        {
            if (IsSpawned && IsServer) FigureSoundRpc(sound, at, pitch, variant);
        }

        public void ServerFigureStrike()
        {
            if (IsSpawned && IsServer) FigureStrikeRpc();
        }

        [Rpc(SendTo.NotServer, InvokePermission = RpcInvokePermission.Server)]
        void FigureStrikeRpc()
        {
            var director = FindAnyObjectByType<FigureDirector>(FindObjectsInactive.Include);
            if (director != null) director.StrikeFromServer();
        }

        public void ServerDistantGunfire(Vector3 source, int seed)
        {
            if (IsSpawned && IsServer) DistantGunfireRpc(source, seed);
        }

        [Rpc(SendTo.NotServer, InvokePermission = RpcInvokePermission.Server)]
        void DistantGunfireRpc(Vector3 source, int seed)
        {
            if (DistantGunfire.Instance != null) DistantGunfire.Instance.PlayFromServer(source, seed);
        }

        /// <summary>The figure has hold of this player; they are told, and they answer.</summary>
        public void ServerCatch(ulong clientId, float damage)
        {
            if (!IsSpawned || !IsServer) return;
            // Marked held before the player is told, so ServerIsHeld is already true while the
            // answer is on its way.
            held.Add(clientId);
            CatchRpc(damage, RpcTarget.Single(clientId, RpcTargetUse.Temp));
        }

        public bool ServerIsHeld(ulong clientId) => held.Contains(clientId);

        /// <summary>
        /// This clears the hold silently. ServerLetGo also tells the player.
        /// </summary>
        public void ServerReleaseHeld(ulong clientId) => held.Remove(clientId);

        public void ServerLetGo(ulong clientId)
        {
            // The hold is cleared even when the message can't be sent.
            held.Remove(clientId);
            if (IsSpawned && IsServer) LetGoRpc(RpcTarget.Single(clientId, RpcTargetUse.Temp));
        }

        [Rpc(SendTo.SpecifiedInParams, InvokePermission = RpcInvokePermission.Server)]
        void LetGoRpc(RpcParams rpcParams)
        {
            var health = LocalPlayer.Health;
            if (health != null && health.TryGetComponent<CatchEscape>(out var escape)) escape.Release();
        }

        [Rpc(SendTo.SpecifiedInParams, InvokePermission = RpcInvokePermission.Server)]
        void CatchRpc(float damage, RpcParams rpcParams)
        {
            var health = LocalPlayer.Health;
            if (health == null)
            {
                // With no local health the answer is still sent, so a catch never goes unanswered
                // for that reason.
                CatchAnswerRpc(CatchAnswer.Slipped);
                return;
            }

            var result = CatchEscape.TryCatch(health, new CatchReply(this), damage, DeathCause.Figure);
            // When held, nothing is answered here.
            if (result == CatchResult.Held) return;
            CatchAnswerRpc(result == CatchResult.Slipped ? CatchAnswer.Slipped : CatchAnswer.NotUsed);
        }

        public void ServerSendGrowth(ushort[] cells, byte[] states)
        {
            if (IsSpawned && IsServer) GrowthRpc(cells, states);
        }

        [Rpc(SendTo.NotServer, InvokePermission = RpcInvokePermission.Server)]
        void GrowthRpc(ushort[] cells, byte[] states)
        {
            var director = FindAnyObjectByType<GrowthDirector>();
            if (director != null) director.ApplyFromServer(cells, states);
        }

        static string NameOf(ulong clientId)
        {
            var p = NetPlayer.Of(clientId);
            return p != null ? p.DisplayName : "Someone";
        }

        /// <summary>True on a dedicated server, which has no player of its own.</summary>
        bool IsServerOnly => IsServer && !IsHost;

        /// <summary>How many drops lie on the floor right now.</summary>
        public int DropsLying => drops.Count;

        /// <summary>The pickups lying on this machine, by drop id.</summary>
        public System.Collections.Generic.IReadOnlyDictionary<int, Husk.Items.ThingPickup> DroppedHere => droppedHere;

        /// <summary>The server's copy of a player's bag, made the first time anyone asks.</summary>
        public Bag ServerBagOf(ulong clientId)
        {
            if (!bags.TryGetValue(clientId, out var bag))
            {
                // The space count is read once, when the bag is made.
                bag = new Bag(Husk.Items.ThingTuning.Load().bagSpaces);
                bags[clientId] = bag;
            }

            // Refreshed on every lookup, so a change to bagsWithNoEnd takes effect on the next
            // call, not only on creation.
            bag.Unlimited = ServerBagHasNoEnd(clientId);
            return bag;
        }

        /// <summary>Whether this player hears the walkie, by what their bag holds and how they are.</summary>
        public bool ServerCarriesWalkie(ulong clientId)
        {
            // A player with no bag yet hears nothing, and unlike ServerBagOf no bag is made.
            if (!bags.TryGetValue(clientId, out var bag)) return false;
            var who = rules != null ? rules.Find(clientId) : null;
            return who != null && WalkieRules.Hears(bag, who.state);
        }

        // The player's own asks; each only sends its request to the server.

        public void AskToTake(ThingPickup thing) => TakeRpc(thing.source, thing.index);

        public void AskDropSlot(int slot, BagThing thing, Vector3 position, float yaw)
            => DropRpc(slot, (byte)thing.kind, thing.sub, position, yaw);

        public void AskMove(int from, int to) => MoveRpc(from, to);

        public void AskCombine(int from, int to) => CombineRpc(from, to);

        public void AskSplit(int slot) => SplitRpc(slot);

        public void AskUsed(int slot, BagThing thing) => UsedRpc(slot, (byte)thing.kind, thing.sub);

        public void AskLoadBatteries(int batteries, int flashlight) => LoadRpc(batteries, flashlight);

        public void AskCharge(int slot, float charge) => ChargeRpc(slot, charge);

        /// <summary>Put something into a player's bag, here on the server's copy.</summary>
        bool ServerTakeInto(ulong who, BagThing thing)
        {
            // A negative result means it did not fit.
            if (ServerBagOf(who).Add(thing) >= 0)
            {
                ServerSyncBag(who);
                return true;
            }

            if (Connected(who)) BagFullRpc(RpcTarget.Single(who, RpcTargetUse.Temp));
            return false;
        }

        /// <summary>Whether it fits; if not, they are told their bag is full.</summary>
        bool ServerHasRoom(ulong who, BagThing thing)
        {
            if (ServerBagOf(who).HasRoomFor(thing)) return true;
            if (Connected(who)) BagFullRpc(RpcTarget.Single(who, RpcTargetUse.Temp));
            return false;
        }

        /// <summary>Whether someone is still there to be answered. A bag check can come back after they
        /// have left, and a message sent to no one is an error, not a nicety.</summary>
        bool Connected(ulong who)
            => NetworkManager != null && NetworkManager.ConnectedClients.ContainsKey(who);

        /// <summary>Send their bag to them and no one else's.</summary>
        public void ServerSyncBag(ulong who)
        {
            // With no one connected the sync is dropped, and the server's copy stays as it is.
            if (!IsSpawned || !IsServer || !Connected(who)) return;
            ServerBagOf(who).CopyOut(out var kind, out var sub, out var amount, out var charge);

            BagSyncRpc(kind, sub, amount, charge, RpcTarget.Single(who, RpcTargetUse.Temp));
        }

        [Rpc(SendTo.Server)]
        void DropRpc(int slot, byte kind, int sub, Vector3 position, float yaw, RpcParams rpcParams = default)
        {
            var who = rpcParams.Receive.SenderClientId;
            var p = rules != null ? rules.Find(who) : null;
            // Drops are accepted only while the run is still running.
            if (p == null || Outcome.Value != RunOutcome.None) return;
            // Only a real kind.
            if (kind == 0 || !System.Enum.IsDefined(typeof(Husk.Items.ThingKind), kind)) return;

            var whoNp = NetPlayer.Of(who);
            if (whoNp == null) return;   // no player to drop it beside

            var aboard = GameManager.Instance != null && GameManager.Instance.Plane.IsAboard(who);
            // Refused while not up or aboard the plane. Their bag is re-sent, undoing any
            // removal they made locally.
            if (p.state != RunPlayerState.Up || aboard)
            {
                ServerSyncBag(who);   // put their copy right
                return;
            }

            // Where the thing appears is a suggestion from the sender, kept close to them.
            if (!Finite(position) ||
                Vector3.Distance(whoNp.transform.position, position) > 6f)
                position = PlayerHands.FeetSpot(whoNp.transform);
            if (!Finite(yaw)) yaw = 0;

            ServerDropFromBag(who, slot, (Husk.Items.ThingKind)kind, sub, position, yaw);
        }

        /// <summary>Take one thing out of someone's bag and lay it on the floor. Never the radio, and
        /// never a house item once the front door has opened. True when it was really theirs and is
        /// now lying here.</summary>
        public bool ServerDropFromBag(ulong who, int slot, Husk.Items.ThingKind kind, int sub,
            Vector3 position, float yaw)
        {
            // Checked again here because this is public and can be called without DropRpc's
            // checks.
            if (kind == Husk.Items.ThingKind.Radio || kind == Husk.Items.ThingKind.None) return false;

            var bag = ServerBagOf(who);
            // Negative when the slot no longer holds this kind and sub.
            var at = bag.Locate(slot, kind, sub);
            if (at < 0) { ServerSyncBag(who); return false; }   // already gone ; set the copy right

            // Once the front door is open a house item stays in the bag.
            if (kind == Husk.Items.ThingKind.HouseItem && GameManager.Instance != null
                && GameManager.Instance.FrontDoorOpened)
            {
                ServerSyncBag(who);
                return false;
            }

            // One is taken from the stack. Their copy is set right before the drop is announced.
            var thing = bag.TakeOne(at);
            ServerSyncBag(who);
            ServerDrop(who, thing, position, yaw);
            return true;
        }

        void ServerDrop(ulong who, BagThing thing, Vector3 position, float yaw)
        {
            // Drop ids come from a counter that only rises here, so none is handed out twice.
            var n = nextDrop++;
            drops[n] = new Drop { thing = thing, position = position, yaw = yaw };
            DroppedRpc(n,
                (byte)thing.kind, thing.sub, thing.amount, position, yaw, who);
        }

        // Bag management ; each one does on the server what the player asked, then puts their copy
        // right. The copy they adjusted along the way was only ever a guess.

        [Rpc(SendTo.Server)]
        void MoveRpc(int from, int to, RpcParams rpcParams = default)
        {
            var who = rpcParams.Receive.SenderClientId;
            if (rules == null || rules.Find(who) == null) return;   // not in this run
            ServerBagOf(who).Move(from, to);
            ServerSyncBag(who);
        }

        [Rpc(SendTo.Server)]
        void CombineRpc(int from, int to, RpcParams rpcParams = default)
        {
            var who = rpcParams.Receive.SenderClientId;
            if (rules == null || rules.Find(who) == null) return;
            ServerBagOf(who).Combine(from, to);
            ServerSyncBag(who);
        }

        [Rpc(SendTo.Server)]
        void SplitRpc(int slot, RpcParams rpcParams = default)
        {
            var who = rpcParams.Receive.SenderClientId;
            if (rules == null || rules.Find(who) == null) return;
            ServerBagOf(who).Split(slot);
            ServerSyncBag(who);
        }

        [Rpc(SendTo.Server)]
        void UsedRpc(int slot, byte kind, int sub, RpcParams rpcParams = default)
        {
            ServerUse(rpcParams.Receive.SenderClientId, slot, (Husk.Items.ThingKind)kind, sub);
        }
    }
}
