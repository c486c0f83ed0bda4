/*
 * Keeps each player's bag on the server and moves things between the level, the bags and the
 * floor. A client's request to take something arrives at TakeRpc and goes to ServerTake with the
 * sender's id. Level pickups are announced to every machine with TakenRpc; spread things, plane
 * parts and floor drops pass through ServerTakeThing into the server's bag and are announced with
 * ThingTakenRpc. Most bag changes are followed by ServerSyncBag, which sends the owner a full copy
 * through BagSyncRpc. When a connection drops, the bag moves into bagsKept; ServerBagBack moves it
 * to the player's new id, and ServerDropBagOf lays it out with ServerDrop. Uses and battery loads
 * are checked against the server's bag and answered by UsedDoneRpc; the static handlers at the end
 * read each RPC's arguments and call the matching method.
 */
using System.Collections.Generic;
using System.Text;
using Husk.Core;
using Husk.Figure;
using Husk.Growth;
using Husk.Items;
using Husk.Player;
using Husk.UI;
using Husk.World;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace Husk.Net
{
    /// <summary>
    /// The run's things: taking them, keeping them in each player's bag on the server,
    /// dropping them and using them. The server decides; each player's own copy of their
    /// bag is only ever what the server last sent them.
    /// </summary>
    public partial class CoopRun : NetworkBehaviour
    {
        #region Taking

        /// <summary>A player asks to take a pickup; the server checks the reach and the bag.</summary>
        [Rpc(SendTo.Server)]
        void TakeRpc(PickupKind kind, int index, RpcParams rpcParams = default)
        {
            // The taker is the sender's id from the receive data, not a value the client supplies,
            // so a request always acts on the asker's own bag. The final true is passed straight
            // to ServerTake; CheatRpc makes the same call with false.
            ServerTake(rpcParams.Receive.SenderClientId, kind, index, true);
        }

        /// <summary>A pickup from the level has been taken: it goes on every machine, and the
        /// one who took it gets what it gives.</summary>
        [Rpc(SendTo.Everyone, InvokePermission = RpcInvokePermission.Server)]
        void TakenRpc(PickupKind kind, int index, ulong who)
        {
            // A take counts as mine only on the taker's own machine. A dedicated server
            // (IsServerOnly) has no local player, so there it is never mine, even if who equals
            // its LocalClientId.
            bool mine = !IsServerOnly && who == NetworkManager.LocalClientId;
            // The lookup happens before anything is destroyed. On a machine where the pickup never
            // spawned or is already gone, found is null and every case below skips its Destroy.
            Component found = Find(kind, index);

            // The server keeps what is gone, for those who come back later.
            if (IsServer)
            {
                // Only the four level kinds have a list here. Any other kind leaves taken null,
                // and nothing is recorded for it. Example: Spray with index 3 adds 3 to takenSpray
                // once, however many times the RPC arrives.
                List<int> taken = kind == PickupKind.Item ? takenItems
                    : kind == PickupKind.Fuel ? takenFuel
                    : kind == PickupKind.Spray ? takenSpray
                    : kind == PickupKind.Comfort ? takenComforts : null;
                if (taken != null && !taken.Contains(index)) taken.Add(index);
                // The tally runs each time this RPC reaches the server, with no duplicate check
                // like the one the list above has.
                if (kind == PickupKind.Item) ServerTallyItem(who);
            }

            switch (kind)
            {
                // The pickup index is cast straight to ItemId, so an item pickup's index must
                // equal its enum value.
                case PickupKind.Item:
                    // Every machine counts the find; the item itself is in the taker's bag.
                    if (GameManager.Instance != null)
                        GameManager.Instance.CoopItemFound((ItemId)index, NameOf(who), mine);
                    // Every machine, the taker's included, destroys the item object. What the item
                    // gives lives in the bag and the found count, not in the scene object.
                    if (found != null) Destroy(found.gameObject);
                    break;
                // On the taker's machine the can is used on the local lighter rather than
                // destroyed. If the taker has no lighter, or found is not a FuelPickup, the else
                // branch runs and the can is simply destroyed.
                case PickupKind.Fuel:
                    // The can is poured into the taker's lighter, and is gone everywhere else.
                    if (mine && found is FuelPickup can && LocalPlayer.Lighter != null) can.Use(LocalPlayer.Lighter);
                    else if (found != null) Destroy(found.gameObject);
                    break;
                case PickupKind.Spray:
                    // Spray follows the same rule as fuel: it is used only on the taker's machine
                    // when a lighter exists, and destroyed everywhere else.
                    if (mine && found is SprayPickup spray && LocalPlayer.Lighter != null) spray.Use(LocalPlayer.Lighter);
                    else if (found != null) Destroy(found.gameObject);
                    break;
                case PickupKind.Comfort:
                    // Only the taker sees the notice, and only when found is a ComfortPickup,
                    // because the label comes from that object.
                    if (mine && found is ComfortPickup comfort)
                        PlayerNotice.Show(Texts.F("Picked up: {0}", comfort.Label), 3f);
                    // A comfort is never destroyed directly here. Every machine passes its index
                    // to ComfortSpawner.RemoveWhenSpawned, whether or not the pickup was found.
                    ComfortSpawner.RemoveWhenSpawned(index);
                    break;
            }
        }

        /// <summary>A thing from the spread, the plane's site or the floor, into the taker's bag.
        /// Nothing is taken when the bag has no room for it; they are told so.</summary>
        void ServerTakeThing(PickupKind kind, int index, ulong who, ThingPickup pickup)
        {
            // A null pickup ends the take with nothing changed and no message sent.
            if (pickup == null) return;
            // A drop is taken as the server laid it down, not as the pickup says.
            BagThing thing = kind == PickupKind.Dropped && drops.TryGetValue(index, out Drop drop)
                ? drop.thing : pickup.thing;
            // For the Dropped kind, the thing comes from the server's drops record when that
            // number exists, and otherwise from the pickup. If the thing is empty or
            // ServerTakeInto returns false, the method returns before any list, drop or RPC is
            // touched, so the thing stays where it lies on every machine.
            if (thing.IsEmpty || !ServerTakeInto(who, thing)) return;

            // Spread things are recorded once each by index, the same way TakenRpc records level
            // pickups, so repeated takes don't grow the list.
            if (kind == PickupKind.Thing && !takenThings.Contains(index)) takenThings.Add(index);
            if (kind == PickupKind.PlanePart)
            {
                // Plane parts are kept in their own list, which is separate from takenThings.
                if (!takenPlaneThings.Contains(index)) takenPlaneThings.Add(index);
                // ServerPlanePickupTaken is called on every successful take of a plane part,
                // outside the duplicate check above.
                ServerPlanePickupTaken(index);
            }
            // The drop is removed only after it is safely in the bag. From then on
            // ServerBagCatchUp stops sending it to returning players.
            if (kind == PickupKind.Dropped) drops.Remove(index);

            // BagThing is sent as three fields: its kind as a byte, its sub and its amount.
            // ThingTakenRpc rebuilds it from them.
            ThingTakenRpc(kind, index, who, (byte)thing.kind, thing.sub, thing.amount);
        }

        /// <summary>A thing lying out has been taken. ulong.MaxValue as the taker means no
        /// one's bag: it was eaten where it lay.</summary>
        [Rpc(SendTo.Everyone, InvokePermission = RpcInvokePermission.Server)]
        void ThingTakenRpc(PickupKind kind, int number, ulong who, byte thingKind, int sub, float amount)
        {
            // Each kind clears its own record. Drops are cleared through this machine's
            // droppedHere map, and spread things and plane parts by number through their spawners.
            // Other kinds do nothing here.
            switch (kind)
            {
                case PickupKind.Dropped:
                    // A number this machine never laid, or already removed, is skipped.
                    if (droppedHere.TryGetValue(number, out ThingPickup lying))
                    {
                        droppedHere.Remove(number);
                        // If the object in the map is already destroyed, the entry is still
                        // removed, but Destroy is skipped, because Unity compares a destroyed
                        // object equal to null.
                        if (lying != null) Destroy(lying.gameObject);
                    }
                    break;
                case PickupKind.Thing:
                    ThingSpawner.RemoveWhenSpawned(number);
                    break;
                case PickupKind.PlanePart:
                    PlaneSite.RemoveWhenSpawned(number);
                    break;
            }

            // The removal above happens even when the taker is ulong.MaxValue. Only the bag-side
            // effects below need a real taker.
            if (who == ulong.MaxValue) return;
            // The sender cast the kind from ThingKind to a byte, so casting it back gives the same
            // kind.
            var thing = new BagThing((ThingKind)thingKind, sub, amount);
            // The same mine rule as in TakenRpc: never true on a dedicated server.
            bool mine = !IsServerOnly && who == NetworkManager.LocalClientId;
            // A house item back in someone's bag is found again, for everyone.
            if (thing.kind == ThingKind.HouseItem)
            {
                // For a house item, sub is its ItemId. Every machine counts the find, and the else
                // branch is skipped, so the taker gets no Picked up notice for a house item.
                if (GameManager.Instance != null)
                    GameManager.Instance.CoopItemFound((ItemId)sub, NameOf(who), mine);
            }
            else if (mine)
            {
                // Any other thing shows a notice to the taker alone, using a name ThingNames
                // builds from the rebuilt thing.
                PlayerNotice.Show(Texts.F("Picked up: {0}", ThingNames.Name(thing)), 3f);
            }
        }

        #endregion

        #region The bag

        /// <summary>The server's copy of a player's bag, sent to that player alone.</summary>
        [Rpc(SendTo.SpecifiedInParams, InvokePermission = RpcInvokePermission.Server)]
        void BagSyncRpc(byte[] kinds, int[] subs, float[] amounts, int[] parts, RpcParams rpcParams)
        {
            // A copy that doesn't fit this bag is left out; the next one puts it right.
            if (Bag.Mine.LoadFrom(kinds, subs, amounts, parts)) PlayerHands.BagArrived();
        }

        /// <summary>What they asked to take didn't fit.</summary>
        [Rpc(SendTo.SpecifiedInParams, InvokePermission = RpcInvokePermission.Server)]
        void BagFullRpc(RpcParams rpcParams)
        {
            // The key shown is the one bound to GameKey.Bag at the moment the notice appears, so a
            // rebinding shows up. Only the client named in the RpcParams receives this.
            PlayerNotice.Show(Texts.F("Your bag is full. Drop something first (hold {0}).",
                KeyBindings.Key(GameKey.Bag)), 3f);
        }

        /// <summary>The radio leaves this player's bag, on the server's copy. No bag is made for it.</summary>
        void ServerRadioOutOfBag(ulong who)
        {
            if (!bags.TryGetValue(who, out Bag bag)) return;
            // Only the first radio slot that Find reports is taken.
            int slot = bag.Find(ThingKind.Radio);
            // With no radio in the bag, the method returns without syncing, so the player gets no
            // message.
            if (slot < 0) return;
            bag.Take(slot);
            // The sync runs only after a radio was actually removed.
            ServerSyncBag(who);
        }

        /// <summary>A player back under a new id gets the bag that was kept for the old one.</summary>
        void ServerBagBack(ulong formerId, ulong clientId)
        {
            // If the id has not changed, the bag is already under the right key, and the method
            // returns without syncing.
            if (formerId == clientId) return;
            // The old id leaves bagsKept even when no bag is found under it. This stops
            // ServerDropBagsOfTheGone from later laying out a returned player's things under the
            // old id.
            bagsKept.Remove(formerId);
            if (bags.TryGetValue(formerId, out Bag kept))
            {
                bags.Remove(formerId);
                // The bag moves to the new key and replaces anything already there. Example: kept
                // under 5 and back as 9, bags[5] is removed and bags[9] holds the same bag.
                bags[clientId] = kept;
            }
            // Their debug settings come back with them.
            if (bagsWithNoEnd.Remove(formerId)) bagsWithNoEnd.Add(clientId);
            // Remove returns true only if the old id was in the set, so each debug setting moves
            // only when it was on.
            if (invincible.Remove(formerId)) invincible.Add(clientId);
            // The sync is sent even when no bag was found under the old id.
            ServerSyncBag(clientId);
        }

        /// <summary>Brings a returning player up to what has been taken and what lies on the
        /// floor, and sends them their bag.</summary>
        void ServerBagCatchUp(ulong clientId)
        {
            // Does nothing before the object is spawned, on a machine that is not the server, or
            // for an id that is no longer connected.
            if (!IsSpawned || !IsServer || !Connected(clientId)) return;

            // Every drop is flattened into parallel arrays of length n, where index i in each
            // array describes the same drop. With no drops, every array is sent empty.
            int n = drops.Count, i = 0;
            int[] numbers = new int[n], subs = new int[n];
            byte[] kinds = new byte[n];
            float[] amounts = new float[n], yaws = new float[n];
            Vector3[] positions = new Vector3[n];
            // The order follows the dictionary's enumeration. Example: drops numbered 4 and 7
            // might give numbers [4, 7], with their kinds, subs, amounts, positions and yaws at
            // the same two indexes.
            foreach (KeyValuePair<int, Drop> pair in drops)
            {
                numbers[i] = pair.Key;
                kinds[i] = (byte)pair.Value.thing.kind;
                subs[i] = pair.Value.thing.sub;
                amounts[i] = pair.Value.thing.amount;
                positions[i] = pair.Value.position;
                yaws[i] = pair.Value.yaw;
                i++;
            }

            // Only the taken items and spread things are sent. The fuel, spray, comfort and
            // plane-part lists are not part of this catch-up. The Temp target is built for this
            // one send.
            BagCatchUpRpc(takenItems.ToArray(), takenThings.ToArray(),
                numbers, kinds, subs, amounts, positions, yaws,
                RpcTarget.Single(clientId, RpcTargetUse.Temp));
            // The bag goes out as its own message after the catch-up.
            ServerSyncBag(clientId);
        }

        /// <summary>The connection dropped: their bag is kept for their return.</summary>
        void ServerKeepBagOf(ulong clientId)
        {
            // Only a player who has a bag is marked. A player who never had one leaves no entry,
            // and ServerDropBagsOfTheGone has nothing to check for them.
            if (bags.ContainsKey(clientId)) bagsKept.Add(clientId);
        }

        /// <summary>They are gone for good: what was in their bag is laid on the floor where
        /// they were last seen, all but the radio, which puts itself down.</summary>
        void ServerDropBagOf(ulong clientId)
        {
            // The id leaves every per-player set before anything else, even without a bag, so a
            // later player given the same id starts clean.
            bagsKept.Remove(clientId);
            bagsWithNoEnd.Remove(clientId);
            invincible.Remove(clientId);
            // If the id has no bag, nothing more happens.
            if (!bags.TryGetValue(clientId, out Bag bag)) return;
            // The bag is removed before the checks below. Once the run has an outcome, or the
            // object is not spawned, its contents are discarded rather than laid out.
            bags.Remove(clientId);
            // Once the run is over nothing more is laid out.
            if (!IsSpawned || !IsServer || Outcome.Value != RunOutcome.None) return;

            NetPlayer body = NetPlayer.Of(clientId);
            // If a body exists, its current position is the fallback passed to LastSeen; otherwise
            // OutsideTheDoor is.
            Vector3 at = LastSeen(clientId, body != null ? body.transform.position : OutsideTheDoor);
            // The point snaps to the nearest navmesh point within 1.5 units. If none is that
            // close, the unsnapped point is kept.
            if (NavMesh.SamplePosition(at, out NavMeshHit hit, 1.5f, NavMesh.AllAreas)) at = hit.position;

            // laid counts only things actually put down, so empty slots and the radio leave no
            // gaps in the spiral.
            int laid = 0;
            for (int slot = 0; slot < bag.Spaces; slot++)
            {
                BagThing thing = bag[slot];
                if (thing.IsEmpty || thing.kind == ThingKind.Radio) continue;
                // Spread on a small spiral so no two lie on top of each other.
                float turn = laid * 137.5f;
                // Both the angle and the distance grow with laid. Example: laid 0 goes 0.25 ahead
                // at 0 degrees, laid 1 goes 0.37 out at 137.5 degrees, and laid 2 goes 0.49 out at
                // 275 degrees.
                Vector3 spot = at + Quaternion.Euler(0f, turn, 0f) * Vector3.forward * (0.25f + 0.12f * laid);
                // The spiral angle is also used as the drop's yaw.
                ServerDrop(clientId, thing, spot, turn);
                laid++;
            }
            // The log line is written only when at least one thing was laid.
            if (laid > 0) Debug.Log($"[HUSK co-op] Player {clientId} is gone: {laid} things from their bag lie where they were.");
        }

        /// <summary>Kept bags whose seats have run out are dropped.</summary>
        void ServerDropBagsOfTheGone()
        {
            // An empty set returns before the copy below is made.
            if (bagsKept.Count == 0) return;
            // The loop runs over a copy because ServerDropBagOf removes ids from bagsKept. An id
            // is dropped when there are no rules, or when the rules no longer find it.
            foreach (ulong id in new List<ulong>(bagsKept))
                if (rules == null || rules.Find(id) == null) ServerDropBagOf(id);
        }

        /// <summary>Once the front door is open, the eight house things stay with it: they
        /// leave every bag on the server, once.</summary>
        void ServerUseUpTheEight()
        {
            // doorUsedUp makes this happen once per run. Until GameManager reports the front door
            // opened, repeated calls change nothing.
            if (doorUsedUp || GameManager.Instance == null || !GameManager.Instance.FrontDoorOpened) return;
            // The flag is set before the loop, so no bag is checked a second time later, even one
            // with no house items.
            doorUsedUp = true;
            // Bags are visited through a copy of the keys, so the key set is read only once.
            foreach (ulong id in new List<ulong>(bags.Keys))
            {
                Bag bag = bags[id];
                // Every house-item slot in a bag is taken, not just the first. used ensures each
                // bag sends at most one sync.
                bool used = false;
                for (int slot = 0; slot < bag.Spaces; slot++)
                    if (bag[slot].kind == ThingKind.HouseItem) { bag.Take(slot); used = true; }
                // A bag with no house items sends nothing.
                if (used) ServerSyncBag(id);
            }
        }

        /// <summary>Every few seconds, where each of the eight house things is, written to the
        /// log when it has changed: in a bag, on the floor, on its stand or used on the door.</summary>
        void ServerItemCensus()
        {
            if (Time.time < censusAt) return;
            // The census runs at most once every 2 seconds of Time.time. censusAt holds the
            // earliest time it may run again.
            censusAt = Time.time + 2f;

            var census = new StringBuilder();
            // Every ItemId value is visited in enum order, so the line names each item every time.
            foreach (ItemId id in System.Enum.GetValues(typeof(ItemId)))
            {
                // Bags are checked first, and the first holder found wins. Floor drops come next,
                // and the stand or door only after both.
                string where = null;
                foreach (KeyValuePair<ulong, Bag> pair in bags)
                    if (pair.Value.Has(ThingKind.HouseItem, (int)id)) { where = "player " + pair.Key; break; }
                if (where == null)
                    foreach (Drop d in drops.Values)
                        if (d.thing.kind == ThingKind.HouseItem && d.thing.sub == (int)id) { where = "floor"; break; }
                // With the door used up, anything in no bag and not on the floor counts as on the
                // door. Otherwise an item never taken is on its stand, and one taken but in no bag
                // or drop is written as nowhere. Example: item 2 taken, not held, not on the
                // floor, door unused gives nowhere.
                if (where == null) where = doorUsedUp ? "door" : !takenItems.Contains((int)id) ? "stand" : "nowhere";
                if (census.Length > 0) census.Append(", ");
                census.Append(id).Append(": ").Append(where);
            }

            string now = census.ToString();
            // A line identical to the last one logged is skipped, so an unchanged state writes
            // nothing.
            if (now == lastCensus) return;
            lastCensus = now;
            Debug.Log("[HUSK co-op] The eight: " + now);
        }

        #endregion

        #region Dropping

        /// <summary>Something laid on the floor by the server: every machine puts it there.</summary>
        [Rpc(SendTo.Everyone, InvokePermission = RpcInvokePermission.Server)]
        void DroppedRpc(int n, byte kind, int sub, float amount, Vector3 position, float yaw, ulong who)
        {
            var thing = new BagThing((ThingKind)kind, sub, amount);
            // Every machine, the server included, lays the thing through PutDownHere, and its
            // check there stops a second copy under the same number.
            PutDownHere(n, thing, position, yaw);
            // A house item on the floor is no longer found.
            if (thing.kind == ThingKind.HouseItem && GameManager.Instance != null)
                GameManager.Instance.CoopItemLost((ItemId)sub, NameOf(who), !IsServerOnly && who == NetworkManager.LocalClientId);
        }

        /// <summary>Lays a drop on this machine's floor under its number, once.</summary>
        void PutDownHere(int number, BagThing thing, Vector3 pos, float yaw)
        {
            // An empty thing is never laid, so no pickup is made for it.
            if (thing.IsEmpty) return;
            // A number already in droppedHere with a live object is kept as it is. A destroyed one
            // compares equal to null and is replaced.
            if (droppedHere.TryGetValue(number, out ThingPickup there) && there != null) return;
            // The pickup is made as PickupKind.Dropped with its number. Taking it therefore names
            // the same key the server's drops map uses.
            droppedHere[number] = ThingPickup.Make(thing, pos, yaw, PickupKind.Dropped, number, null);
        }

        #endregion

        #region Using

        /// <summary>A use finished on the player's machine: the server takes it out of their bag,
        /// heals them if it heals, and answers them with what it gave.</summary>
        void ServerUse(ulong who, int slot, ThingKind kind, int sub)
        {
            RunRules.Player p = rules != null ? rules.Find(who) : null;
            // Only a known player who is Up may use a thing, and only while the run has no
            // outcome. Otherwise the method returns with no sync and no answer.
            if (p == null || p.state != RunPlayerState.Up || Outcome.Value != RunOutcome.None) return;

            Bag bag = ServerBagOf(who);
            // Locate checks the slot against the kind and sub the client sent.
            int at = bag.Locate(slot, kind, sub);
            // On a mismatch, the server's bag is resent so the client's copy is put right.
            if (at < 0) { ServerSyncBag(who); return; }   // not theirs to use
            // The thing is read from the server's own bag, not from anything the client sent.
            BagThing thing = bag[at];

            // Madness counts only when an entry exists and reports Insane. A player with no entry
            // is planned as sane.
            bool mad = loganMadness.TryGetValue(who, out LoganMadness madness) && madness.Insane;
            ComfortTuning comforts = ComfortTuning.Load();
            // The plan is built on the server from its own bag and tuning. The client supplies
            // only slot, kind and sub.
            UsePlan plan = ThingUse.Plan(thing, LocalCharacter.IdOf(NetPlayer.Of(who)), NameOf(who),
                bag, ThingTuning.Load(), comforts, mad);
            // Each refusal below resends the bag, so the player's machine gets the server's copy
            // back.
            if (!plan.ok) { ServerSyncBag(who); return; }
            // A plan that names a flashlight slot becomes a battery load, with the used slot as
            // the batteries. The timing check and the healing below are skipped for it.
            if (plan.flashlightSlot >= 0) { ServerLoadBatteries(who, at, plan.flashlightSlot); return; }
            // A use that came back sooner than it takes is not believed.
            if (!UseTookItsTime(who, thing.kind, plan.seconds)) { ServerSyncBag(who); return; }

            // After gives what is left of the thing. An empty result removes the slot; otherwise
            // only the amount changes, and kind and sub stay in place.
            BagThing after = ThingUse.After(thing, comforts);
            if (after.IsEmpty) bag.Take(at);
            else bag.SetAmount(at, after.amount);
            // The bag is synced before any healing, whatever the plan gives.
            ServerSyncBag(who);

            // Health is the server's to give; sanity and stamina are given on their machine.
            if (plan.health > 0f)
            {
                // plan.health is a fraction of maxHealth. With maxHealth 100 and health 0.25, 25
                // is healed.
                rules.Heal(who, rules.maxHealth * plan.health);
                // SyncAll runs only when health was given, so uses with no health effect send no
                // health update.
                SyncAll();
            }
            // A player who disconnected in the meantime gets no answer, but the bag change on the
            // server stays. left is sent as 0 when the thing is used up.
            if (Connected(who))
                UsedDoneRpc((byte)thing.kind, thing.sub, after.IsEmpty ? 0f : after.amount,
                    plan.sanity, plan.stamina, RpcTarget.Single(who, RpcTargetUse.Temp));
        }

        [Rpc(SendTo.Server)]
        void LoadRpc(int batteries, int flashlight, RpcParams rpcParams = default)
        {
            // The loader is always the sender. Both slot numbers come from the client and are
            // checked in ServerLoadBatteries.
            ServerLoadBatteries(rpcParams.Receive.SenderClientId, batteries, flashlight);
        }

        /// <summary>Fresh batteries from the bag into a flashlight in the same bag.</summary>
        void ServerLoadBatteries(ulong who, int batteries, int flashlight)
        {
            RunRules.Player p = rules != null ? rules.Find(who) : null;
            // Unlike ServerUse, this checks only that the rules know the player and that the run
            // has no outcome. The player's state is not checked.
            if (p == null || Outcome.Value != RunOutcome.None) return;

            Bag bag = ServerBagOf(who);
            // Each slot falls back on the first of its kind, so a stale slot number still loads as
            // long as the bag holds both kinds.
            int b = SlotOf(bag, batteries, ThingKind.Battery);
            int f = SlotOf(bag, flashlight, ThingKind.Flashlight);
            // If either kind is missing, the bag is resent and nothing changes.
            if (b < 0 || f < 0) { ServerSyncBag(who); return; }

            // Loading never lowers the charge. The flashlight keeps the larger of its own charge
            // and the batteries' amount clamped to 0..1. Example: flashlight 0.3 and batteries 0.8
            // give 0.8; flashlight 0.9 stays 0.9, but a battery is still used up.
            float charge = Mathf.Max(bag[f].amount, Mathf.Clamp01(bag[b].amount));
            // TakeOne is called on the battery slot, where the use path calls Take.
            bag.TakeOne(b);
            bag.SetAmount(f, charge);
            ServerSyncBag(who);
            // The answer reports the Battery kind with sub 0, no sanity and no stamina, and
            // carries the new charge as the amount left.
            if (Connected(who))
                UsedDoneRpc((byte)ThingKind.Battery, 0, charge, 0f, 0f, RpcTarget.Single(who, RpcTargetUse.Temp));
        }

        /// <summary>The space named, if it holds that kind; else the first that does, or -1.</summary>
        static int SlotOf(Bag bag, int slot, ThingKind kind)
        {
            int head = bag.HeadOf(slot);
            // If the head of the given slot holds the kind, that head is used; otherwise Find's
            // first match, or -1. Example: if HeadOf gives 4 and slot 4 holds a Flashlight, a
            // Flashlight request returns 4; if slot 4 holds batteries, Find is asked instead.
            return head >= 0 && bag[head].kind == kind ? head : bag.Find(kind);
        }

        /// <summary>A flashlight's charge as its owner's machine has run it down. It can only
        /// go down this way.</summary>
        [Rpc(SendTo.Server)]
        void ChargeRpc(int slot, float charge, RpcParams rpcParams = default)
        {
            // A charge that fails Finite, or a sender with no bag on the server, is ignored before
            // the bag is touched.
            if (!Finite(charge) || !bags.TryGetValue(rpcParams.Receive.SenderClientId, out Bag bag)) return;
            int f = bag.HeadOf(slot);
            // Only a flashlight slot changes. A slot of any other kind is ignored, and no resync
            // is sent.
            if (f < 0 || bag[f].kind != ThingKind.Flashlight) return;
            // Min keeps the server's charge from rising. Server 0.6 with a report of 0.4 gives
            // 0.4; a report of 0.9 leaves 0.6. No sync is sent back for this change.
            bag.SetAmount(f, Mathf.Min(bag[f].amount, Mathf.Clamp01(charge)));
        }

        /// <summary>The server's answer to a use: what is left of the thing, and the sanity and
        /// stamina it gives back on this machine.</summary>
        [Rpc(SendTo.SpecifiedInParams, InvokePermission = RpcInvokePermission.Server)]
        void UsedDoneRpc(byte kind, int sub, float left, float sanity, float stamina, RpcParams rpcParams)
        {
            PlayerHands hands = PlayerHands.Mine;
            // With no local hands, the answer is dropped. The rebuilt thing carries left as its
            // amount, and left is also passed on its own.
            if (hands != null) hands.UseWentThrough(new BagThing((ThingKind)kind, sub, left), left, sanity, stamina);
        }

        #endregion

        #region Cheats, the figure's sounds and the catch

        /// <summary>Debug mode's asks, done at the server only when the run allows debugging.</summary>
        [Rpc(SendTo.Server)]
        void CheatRpc(Cheat cheat, int index, RpcParams rpcParams = default)
        {
            ulong who = rpcParams.Receive.SenderClientId;
            // Every cheat is refused, before anything is logged, unless DebugAllowed is set and
            // rules exist.
            if (!DebugAllowed.Value || rules == null) return;
            Debug.Log($"[HUSK co-op] Debug mode: player {who} asks for {cheat}.");

            switch (cheat)
            {
                case Cheat.TakeItem:
                    // Takes the item for the asker through the same ServerTake path TakeRpc uses,
                    // but with false as the last argument.
                    ServerTake(who, PickupKind.Item, index, false);
                    break;
                // invincible is keyed by client id. ServerBagBack carries it to a returning
                // player's new id, and ServerDropBagOf clears it.
                case Cheat.GodOn: invincible.Add(who); break;
                case Cheat.GodOff: invincible.Remove(who); break;
                case Cheat.FigureAway:
                case Cheat.FigureBack:
                {
                    bool away = cheat == Cheat.FigureAway;
                    // The shared flag, the figure object and both creatures' static SentAway are
                    // set together, so one cheat sends all three away or brings them back.
                    DebugFigureAway.Value = away;
                    // Inactive objects are included, so a figure deactivated by FigureAway is
                    // found again for FigureBack.
                    var figure = FindAnyObjectByType<FigureDirector>(FindObjectsInactive.Include);
                    if (figure != null) figure.gameObject.SetActive(!away);
                    Husk.Creatures.SkunkRiverCreature.SentAway = away;
                    Husk.Creatures.WillieCreature.SentAway = away;
                    // Hidden for everyone while it is away.
                    if (away) { FigureState hidden = Figure.Value; hidden.visible = false; Figure.Value = hidden; }
                    break;
                }
                case Cheat.CornStop:
                case Cheat.CornGo:
                {
                    bool stop = cheat == Cheat.CornStop;
                    // Only the growth component is disabled, not its GameObject. Inactive objects
                    // are searched, so a stopped director can still be found to restart.
                    DebugCornStopped.Value = stop;
                    var growth = FindAnyObjectByType<GrowthDirector>(FindObjectsInactive.Include);
                    if (growth != null) growth.enabled = !stop;
                    break;
                }
                case Cheat.BagNoEnd:
                case Cheat.BagNormal:
                    if (cheat == Cheat.BagNoEnd) bagsWithNoEnd.Add(who); else bagsWithNoEnd.Remove(who);
                    // The lookup sets the bag's limit from the set above.
                    ServerBagOf(who);
                    // The sync is sent after the lookup, so the player's copy shows the limit just
                    // set.
                    ServerSyncBag(who);
                    break;
                case Cheat.ReviveMe:
                    // The tally and SyncAll run only when ReviveSelf reports a revive. A refused
                    // revive changes nothing.
                    if (rules.ReviveSelf(who))
                    {
                        ServerTallyUp(who);
                        SyncAll();
                    }
                    break;
                case Cheat.PlaneThingsToMe:
                    // Moves the plane things to the asker through ServerPlaneThingsTo.
                    ServerPlaneThingsTo(who);
                    break;
                case Cheat.WillieWake:
                    // WakeNow is called only when WillieCreature has an instance.
                    if (Husk.Creatures.WillieCreature.Instance != null) Husk.Creatures.WillieCreature.Instance.WakeNow();
                    break;
            }
        }

        /// <summary>A sound the figure made on the server, played on every other machine.</summary>
        [Rpc(SendTo.NotServer, InvokePermission = RpcInvokePermission.Server)]
        void FigureSoundRpc(FigureSound sound, Vector3 at, float pitch, int variant)
        {
            var director = FindAnyObjectByType<FigureDirector>(FindObjectsInactive.Include);
            // A machine with no FigureDirector, active or not, plays nothing.
            if (director != null) director.PlayFromServer(sound, at, pitch, variant);
        }

        /// <summary>How a caught player's struggle came out, told to the server.</summary>
        [Rpc(SendTo.Server)]
        void CatchAnswerRpc(CatchAnswer answer, RpcParams rpcParams = default)
        {
            ulong who = rpcParams.Receive.SenderClientId;
            // The answer is always taken as the sender's own. The director, when present, decides
            // what it means.
            var director = FindAnyObjectByType<FigureDirector>(FindObjectsInactive.Include);
            // With no figure to answer to, the hold simply ends.
            if (director != null) director.ServerCatchAnswered(who, answer);
            else held.Remove(who);
        }

        #endregion

        /// <summary>A shut thing opened or shut at the server: the same here. A whole new list
        /// is set at once.</summary>
        void ShutPlaceChanged(NetworkListEvent<byte> e)
        {
            var places = ShutPlace.All;
            // Any event type other than Value, such as Add, Clear or Full, reapplies the whole
            // list from the server instead of one entry.
            if (e.Type != NetworkListEvent<byte>.EventType.Value) { ApplyShutPlacesFromServer(); return; }
            // An index outside ShutPlace.All is ignored. A non-zero byte sets the place true, and
            // zero sets it false.
            if (e.Index >= 0 && e.Index < places.Count) places[e.Index].SetFromServer(e.Value != 0);
        }

        #region The RPC handlers

        // The handlers CoopRun.RpcTable.cs registers, in the form of the ones there: read the arguments in
        // the order they were written (integers bit-packed, an array or a string behind a flag that
        // says it is there), switch to the Execute stage, call, and switch back to Send.

        private static void __rpc_handler_907458166(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
        {
            var networkManager = target.NetworkManager;
            // A missing manager, or one that is no longer listening, drops the message before
            // anything is read.
            if (networkManager is null || !networkManager.IsListening) return;
            // PickupKind is read whole with ReadValueSafe, not bit-packed like the int after it.
            reader.ReadValueSafe(out PickupKind kind);
            ByteUnpacker.ReadValueBitPacked(reader, out int index);
            target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Execute;
            ((CoopRun)target).TakeRpc(kind, index, rpcParams.Ext);
            target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Send;
        }
        private static void __rpc_handler_395390913(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
        {
            var networkManager = target.NetworkManager;
            if (networkManager is null || !networkManager.IsListening) return;
            reader.ReadValueSafe(out PickupKind kind);
            ByteUnpacker.ReadValueBitPacked(reader, out int index);
            // who is a bit-packed ulong. rpcParams are not passed on, because TakenRpc takes none.
            ByteUnpacker.ReadValueBitPacked(reader, out ulong who);
            target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Execute;
            ((CoopRun)target).TakenRpc(kind, index, who);
            target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Send;
        }
        private static void __rpc_handler_144175022(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
        {
            var networkManager = target.NetworkManager;
            if (networkManager is null || !networkManager.IsListening) return;
            // The Cheat value is read whole, then the index bit-packed, in the order CheatRpc
            // declares them.
            reader.ReadValueSafe(out Cheat cheat);
            ByteUnpacker.ReadValueBitPacked(reader, out int index);
            target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Execute;
            ((CoopRun)target).CheatRpc(cheat, index, rpcParams.Ext);
            target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Send;
        }
        private static void __rpc_handler_2963228010(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
        {
            var networkManager = target.NetworkManager;
            if (networkManager is null || !networkManager.IsListening) return;
            reader.ReadValueSafe(out FigureSound sound);
            reader.ReadValueSafe(out Vector3 at);
            reader.ReadValueSafe(out float pitch);
            // Only variant is bit-packed. The position and pitch are read as plain values.
            ByteUnpacker.ReadValueBitPacked(reader, out int variant);
            target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Execute;
            ((CoopRun)target).FigureSoundRpc(sound, at, pitch, variant);
            target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Send;
        }
        private static void __rpc_handler_1287385623(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
        {
            var networkManager = target.NetworkManager;
            if (networkManager is null || !networkManager.IsListening) return;
            reader.ReadValueSafe(out Vector3 source);
            // This local holds the RPC argument and is unrelated to the seed field.
            ByteUnpacker.ReadValueBitPacked(reader, out int seed);
            target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Execute;
            ((CoopRun)target).DistantGunfireRpc(source, seed);
            target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Send;
        }
        private static void __rpc_handler_1535000713(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
        {
            var networkManager = target.NetworkManager;
            if (networkManager is null || !networkManager.IsListening) return;
            // No arguments are read. LetGoRpc receives only the RpcParams, from which it can get
            // the sender.
            target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Execute;
            ((CoopRun)target).LetGoRpc(rpcParams.Ext);
            target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Send;
        }
        private static void __rpc_handler_1347141275(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
        {
            var networkManager = target.NetworkManager;
            if (networkManager is null || !networkManager.IsListening) return;
            // The damage arrives as a plain float, so CatchRpc receives it exactly as written.
            reader.ReadValueSafe(out float damage);
            target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Execute;
            ((CoopRun)target).CatchRpc(damage, rpcParams.Ext);
            target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Send;
        }
        private static void __rpc_handler_1768332468(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
        {
            var networkManager = target.NetworkManager;
            if (networkManager is null || !networkManager.IsListening) return;
            reader.ReadValueSafe(out CatchAnswer answer);
            target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Execute;
            ((CoopRun)target).CatchAnswerRpc(answer, rpcParams.Ext);
            target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Send;
        }
        private static void __rpc_handler_4179548771(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
        {
            var networkManager = target.NetworkManager;
            if (networkManager is null || !networkManager.IsListening) return;
            // Cells and states are separate flagged arrays, so either can arrive null while the
            // other is set. GrowthRpc receives them as they came.
            reader.ReadValueSafe(out bool hasCells);
            ushort[] cells = null;
            if (hasCells) reader.ReadValueSafe(out cells);
            reader.ReadValueSafe(out bool hasStates);
            byte[] states = null;
            if (hasStates) reader.ReadValueSafe(out states);
            target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Execute;
            ((CoopRun)target).GrowthRpc(cells, states);
            target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Send;
        }
        private static void __rpc_handler_877689245(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
        {
            var networkManager = target.NetworkManager;
            if (networkManager is null || !networkManager.IsListening) return;
            ByteUnpacker.ReadValueBitPacked(reader, out int slot);
            // The slot, kind and sub come first. DropRpc carries no amount, unlike DroppedRpc.
            reader.ReadValueSafe(out byte kind);
            ByteUnpacker.ReadValueBitPacked(reader, out int sub);
            reader.ReadValueSafe(out Vector3 position);
            reader.ReadValueSafe(out float yaw);
            target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Execute;
            ((CoopRun)target).DropRpc(slot, kind, sub, position, yaw, rpcParams.Ext);
            target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Send;
        }
        private static void __rpc_handler_911572300(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
        {
            var networkManager = target.NetworkManager;
            if (networkManager is null || !networkManager.IsListening) return;
            // Move and Combine both read from and then to, so the two handlers differ only in the
            // method they call.
            ByteUnpacker.ReadValueBitPacked(reader, out int from);
            ByteUnpacker.ReadValueBitPacked(reader, out int to);
            target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Execute;
            ((CoopRun)target).MoveRpc(from, to, rpcParams.Ext);
            target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Send;
        }
        private static void __rpc_handler_2360499539(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
        {
            var networkManager = target.NetworkManager;
            if (networkManager is null || !networkManager.IsListening) return;
            ByteUnpacker.ReadValueBitPacked(reader, out int from);
            ByteUnpacker.ReadValueBitPacked(reader, out int to);
            target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Execute;
            ((CoopRun)target).CombineRpc(from, to, rpcParams.Ext);
            target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Send;
        }
        private static void __rpc_handler_2085122208(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
        {
            var networkManager = target.NetworkManager;
            if (networkManager is null || !networkManager.IsListening) return;
            // A single bit-packed slot is all SplitRpc receives besides its params.
            ByteUnpacker.ReadValueBitPacked(reader, out int slot);
            target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Execute;
            ((CoopRun)target).SplitRpc(slot, rpcParams.Ext);
            target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Send;
        }
        private static void __rpc_handler_2068434637(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
        {
            var networkManager = target.NetworkManager;
            if (networkManager is null || !networkManager.IsListening) return;
            ByteUnpacker.ReadValueBitPacked(reader, out int slot);
            // UsedRpc receives slot, kind and sub: the same three values ServerUse takes besides
            // the player.
            reader.ReadValueSafe(out byte kind);
            ByteUnpacker.ReadValueBitPacked(reader, out int sub);
            target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Execute;
            ((CoopRun)target).UsedRpc(slot, kind, sub, rpcParams.Ext);
            target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Send;
        }
        private static void __rpc_handler_1937497481(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
        {
            var networkManager = target.NetworkManager;
            if (networkManager is null || !networkManager.IsListening) return;
            // batteries is read before flashlight, the same order ServerLoadBatteries uses for its
            // two slots.
            ByteUnpacker.ReadValueBitPacked(reader, out int batteries);
            ByteUnpacker.ReadValueBitPacked(reader, out int flashlight);
            target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Execute;
            ((CoopRun)target).LoadRpc(batteries, flashlight, rpcParams.Ext);
            target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Send;
        }
        private static void __rpc_handler_686839025(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
        {
            var networkManager = target.NetworkManager;
            if (networkManager is null || !networkManager.IsListening) return;
            ByteUnpacker.ReadValueBitPacked(reader, out int slot);
            // The charge is read unchecked here. ChargeRpc applies Finite and the clamp.
            reader.ReadValueSafe(out float charge);
            target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Execute;
            ((CoopRun)target).ChargeRpc(slot, charge, rpcParams.Ext);
            target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Send;
        }
        private static void __rpc_handler_1950875530(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
        {
            var networkManager = target.NetworkManager;
            if (networkManager is null || !networkManager.IsListening) return;
            // Four flagged arrays are read. One sent as null arrives as null while the others may
            // be set, and all four reach LoadFrom unchanged.
            reader.ReadValueSafe(out bool hasKinds);
            byte[] kinds = null;
            if (hasKinds) reader.ReadValueSafe(out kinds);
            reader.ReadValueSafe(out bool hasSubs);
            int[] subs = null;
            if (hasSubs) reader.ReadValueSafe(out subs);
            reader.ReadValueSafe(out bool hasAmounts);
            float[] amounts = null;
            if (hasAmounts) reader.ReadValueSafe(out amounts);
            reader.ReadValueSafe(out bool hasParts);
            int[] parts = null;
            if (hasParts) reader.ReadValueSafe(out parts);
            target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Execute;
            ((CoopRun)target).BagSyncRpc(kinds, subs, amounts, parts, rpcParams.Ext);
            target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Send;
        }
        private static void __rpc_handler_712444870(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
        {
            var networkManager = target.NetworkManager;
            if (networkManager is null || !networkManager.IsListening) return;
            // No arguments are read. BagFullRpc needs only its params.
            target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Execute;
            ((CoopRun)target).BagFullRpc(rpcParams.Ext);
            target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Send;
        }
        private static void __rpc_handler_1481858270(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
        {
            var networkManager = target.NetworkManager;
            if (networkManager is null || !networkManager.IsListening) return;
            reader.ReadValueSafe(out byte kind);
            ByteUnpacker.ReadValueBitPacked(reader, out int sub);
            // left, sanity and stamina are plain floats, read in the order UsedDoneRpc declares
            // them.
            reader.ReadValueSafe(out float left);
            reader.ReadValueSafe(out float sanity);
            reader.ReadValueSafe(out float stamina);
            target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Execute;
            ((CoopRun)target).UsedDoneRpc(kind, sub, left, sanity, stamina, rpcParams.Ext);
            target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Send;
        }
        private static void __rpc_handler_2420473153(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
        {
            var networkManager = target.NetworkManager;
            if (networkManager is null || !networkManager.IsListening) return;
            // The drop number n is bit-packed like the other ints, and kind is a single byte.
            ByteUnpacker.ReadValueBitPacked(reader, out int n);
            reader.ReadValueSafe(out byte kind);
            ByteUnpacker.ReadValueBitPacked(reader, out int sub);
            reader.ReadValueSafe(out float amount);
            reader.ReadValueSafe(out Vector3 position);
            reader.ReadValueSafe(out float yaw);
            ByteUnpacker.ReadValueBitPacked(reader, out ulong who);
            target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Execute;
            ((CoopRun)target).DroppedRpc(n, kind, sub, amount, position, yaw, who);
            target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Send;
        }
        private static void __rpc_handler_2312276507(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
        {
            var networkManager = target.NetworkManager;
            if (networkManager is null || !networkManager.IsListening) return;
            // The pickup kind is read whole, then number and who bit-packed, then the thing's kind
            // byte, its sub and its amount.
            reader.ReadValueSafe(out PickupKind kind);
            ByteUnpacker.ReadValueBitPacked(reader, out int number);
            ByteUnpacker.ReadValueBitPacked(reader, out ulong who);
            reader.ReadValueSafe(out byte thingKind);
            ByteUnpacker.ReadValueBitPacked(reader, out int sub);
            reader.ReadValueSafe(out float amount);
            target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Execute;
            ((CoopRun)target).ThingTakenRpc(kind, number, who, thingKind, sub, amount);
            target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Send;
        }
        private static void __rpc_handler_3889790896(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
        {
            var networkManager = target.NetworkManager;
            if (networkManager is null || !networkManager.IsListening) return;
            // Eight flagged arrays are read in BagCatchUpRpc's order. Each parallel drop array is
            // read on its own, so its length is whatever was written for it.
            reader.ReadValueSafe(out bool hasItemsTaken);
            int[] itemsTaken = null;
            if (hasItemsTaken) reader.ReadValueSafe(out itemsTaken);
            reader.ReadValueSafe(out bool hasThingsTaken);
            int[] thingsTaken = null;
            if (hasThingsTaken) reader.ReadValueSafe(out thingsTaken);
            reader.ReadValueSafe(out bool hasNumbers);
            int[] numbers = null;
            if (hasNumbers) reader.ReadValueSafe(out numbers);
            reader.ReadValueSafe(out bool hasKinds);
            byte[] kinds = null;
            if (hasKinds) reader.ReadValueSafe(out kinds);
            reader.ReadValueSafe(out bool hasSubs);
            int[] subs = null;
            if (hasSubs) reader.ReadValueSafe(out subs);
            reader.ReadValueSafe(out bool hasAmounts);
            float[] amounts = null;
            if (hasAmounts) reader.ReadValueSafe(out amounts);
            reader.ReadValueSafe(out bool hasPositions);
            Vector3[] positions = null;
            if (hasPositions) reader.ReadValueSafe(out positions);
            reader.ReadValueSafe(out bool hasYaws);
            float[] yaws = null;
            if (hasYaws) reader.ReadValueSafe(out yaws);
            target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Execute;
            ((CoopRun)target).BagCatchUpRpc(itemsTaken, thingsTaken, numbers, kinds, subs, amounts, positions, yaws, rpcParams.Ext);
            target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Send;
        }
        private static void __rpc_handler_3140945770(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
        {
            var networkManager = target.NetworkManager;
            if (networkManager is null || !networkManager.IsListening) return;
            // The amount arrives as a plain float, and DogSanityRpc gets the sender through its
            // params.
            reader.ReadValueSafe(out float amount);
            target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Execute;
            ((CoopRun)target).DogSanityRpc(amount, rpcParams.Ext);
            target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Send;
        }
        private static void __rpc_handler_2728876550(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
        {
            var networkManager = target.NetworkManager;
            if (networkManager is null || !networkManager.IsListening) return;
            // The harm is a plain float, passed on with the sender's params.
            reader.ReadValueSafe(out float harm);
            target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Execute;
            ((CoopRun)target).FallRpc(harm, rpcParams.Ext);
            target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Send;
        }
        private static void __rpc_handler_2828854391(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
        {
            var networkManager = target.NetworkManager;
            if (networkManager is null || !networkManager.IsListening) return;
            // LoganWarnRpc takes no RpcParams, so the handler does not pass them on.
            ByteUnpacker.ReadValueBitPacked(reader, out ulong logan);
            target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Execute;
            ((CoopRun)target).LoganWarnRpc(logan);
            target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Send;
        }
        private static void __rpc_handler_1287125413(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
        {
            var networkManager = target.NetworkManager;
            if (networkManager is null || !networkManager.IsListening) return;
            // The share is read as a plain float for LoganCuredRpc.
            reader.ReadValueSafe(out float share);
            target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Execute;
            ((CoopRun)target).LoganCuredRpc(share, rpcParams.Ext);
            target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Send;
        }
        private static void __rpc_handler_2102816697(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
        {
            var networkManager = target.NetworkManager;
            if (networkManager is null || !networkManager.IsListening) return;
            // Only a position is read for MimicLetGoRpc, which also receives the params.
            reader.ReadValueSafe(out Vector3 at);
            target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Execute;
            ((CoopRun)target).MimicLetGoRpc(at, rpcParams.Ext);
            target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Send;
        }
        private static void __rpc_handler_3286839816(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
        {
            var networkManager = target.NetworkManager;
            if (networkManager is null || !networkManager.IsListening) return;
            // Kind is a byte, sub is bit-packed and amount is a float, the same three-field form
            // BagThing is sent in elsewhere.
            reader.ReadValueSafe(out byte kind);
            ByteUnpacker.ReadValueBitPacked(reader, out int sub);
            reader.ReadValueSafe(out float amount);
            target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Execute;
            ((CoopRun)target).FitRpc(kind, sub, amount, rpcParams.Ext);
            target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Send;
        }
        private static void __rpc_handler_3233727783(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
        {
            var networkManager = target.NetworkManager;
            if (networkManager is null || !networkManager.IsListening) return;
            // A single flag, holding, is all RepairRpc receives besides its params.
            reader.ReadValueSafe(out bool holding);
            target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Execute;
            ((CoopRun)target).RepairRpc(holding, rpcParams.Ext);
            target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Send;
        }
        private static void __rpc_handler_1285572441(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
        {
            var networkManager = target.NetworkManager;
            if (networkManager is null || !networkManager.IsListening) return;
            // No arguments are read. BoardRpc receives only the params.
            target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Execute;
            ((CoopRun)target).BoardRpc(rpcParams.Ext);
            target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Send;
        }
        private static void __rpc_handler_1504271372(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
        {
            var networkManager = target.NetworkManager;
            if (networkManager is null || !networkManager.IsListening) return;
            // No arguments are read. LeaveNowRpc receives only the params.
            target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Execute;
            ((CoopRun)target).LeaveNowRpc(rpcParams.Ext);
            target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Send;
        }
        private static void __rpc_handler_3693378907(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
        {
            var networkManager = target.NetworkManager;
            if (networkManager is null || !networkManager.IsListening) return;
            // No arguments are read. GetOutRpc receives only the params.
            target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Execute;
            ((CoopRun)target).GetOutRpc(rpcParams.Ext);
            target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Send;
        }
        private static void __rpc_handler_2897818131(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
        {
            var networkManager = target.NetworkManager;
            if (networkManager is null || !networkManager.IsListening) return;
            // No arguments are read. DebugFitAllRpc receives only the params.
            target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Execute;
            ((CoopRun)target).DebugFitAllRpc(rpcParams.Ext);
            target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Send;
        }
        private static void __rpc_handler_2503181597(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
        {
            var networkManager = target.NetworkManager;
            if (networkManager is null || !networkManager.IsListening) return;
            // When the flag is false, no string is read and line stays null.
            reader.ReadValueSafe(out bool hasLine);
            string line = null;
            if (hasLine) reader.ReadValueSafe(out line);
            target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Execute;
            ((CoopRun)target).PlaneNewsRpc(line);
            target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Send;
        }
        private static void __rpc_handler_1739752908(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
        {
            var networkManager = target.NetworkManager;
            if (networkManager is null || !networkManager.IsListening) return;
            reader.ReadValueSafe(out bool hasLine);
            string line = null;
            // The same flagged string as PlaneNewsRpc, passed to PlaneNoticeRpc without params.
            if (hasLine) reader.ReadValueSafe(out line);
            target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Execute;
            ((CoopRun)target).PlaneNoticeRpc(line);
            target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Send;
        }
        private static void __rpc_handler_1587153760(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
        {
            var networkManager = target.NetworkManager;
            if (networkManager is null || !networkManager.IsListening) return;
            reader.ReadValueSafe(out bool hasLine);
            string line = null;
            // The same flagged string again, but passed with params to PlaneNewsForRpc.
            if (hasLine) reader.ReadValueSafe(out line);
            target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Execute;
            ((CoopRun)target).PlaneNewsForRpc(line, rpcParams.Ext);
            target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Send;
        }
        private static void __rpc_handler_4230397417(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
        {
            var networkManager = target.NetworkManager;
            if (networkManager is null || !networkManager.IsListening) return;
            // A single bit-packed index is all OpenOrShutRpc receives besides its params.
            ByteUnpacker.ReadValueBitPacked(reader, out int index);
            target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Execute;
            ((CoopRun)target).OpenOrShutRpc(index, rpcParams.Ext);
            target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Send;
        }
        private static void __rpc_handler_2091736529(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
        {
            var networkManager = target.NetworkManager;
            if (networkManager is null || !networkManager.IsListening) return;
            // When the flag is false, the byte array stays null for RunSummaryRpc.
            reader.ReadValueSafe(out bool hasBytes);
            byte[] bytes = null;
            if (hasBytes) reader.ReadValueSafe(out bytes);
            target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Execute;
            ((CoopRun)target).RunSummaryRpc(bytes);
            target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Send;
        }
        private static void __rpc_handler_3456905370(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
        {
            var networkManager = target.NetworkManager;
            if (networkManager is null || !networkManager.IsListening) return;
            // seat is one byte and cents a bit-packed int, passed to SitAtTableRpc with the
            // params.
            reader.ReadValueSafe(out byte seat);
            ByteUnpacker.ReadValueBitPacked(reader, out int cents);
            target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Execute;
            ((CoopRun)target).SitAtTableRpc(seat, cents, rpcParams.Ext);
            target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Send;
        }
        private static void __rpc_handler_4286261176(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
        {
            var networkManager = target.NetworkManager;
            if (networkManager is null || !networkManager.IsListening) return;
            // No arguments are read. LeaveTableRpc receives only the params.
            target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Execute;
            ((CoopRun)target).LeaveTableRpc(rpcParams.Ext);
            target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Send;
        }
        private static void __rpc_handler_643225073(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
        {
            var networkManager = target.NetworkManager;
            if (networkManager is null || !networkManager.IsListening) return;
            // The table action is a single byte.
            reader.ReadValueSafe(out byte action);
            target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Execute;
            ((CoopRun)target).TableActionRpc(action, rpcParams.Ext);
            target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Send;
        }
        private static void __rpc_handler_2013084285(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
        {
            var networkManager = target.NetworkManager;
            if (networkManager is null || !networkManager.IsListening) return;
            // No arguments are read. AskForTableRpc receives only the params.
            target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Execute;
            ((CoopRun)target).AskForTableRpc(rpcParams.Ext);
            target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Send;
        }
        private static void __rpc_handler_3155577920(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
        {
            var networkManager = target.NetworkManager;
            if (networkManager is null || !networkManager.IsListening) return;
            // When the flag is false, TableViewRpc gets a null byte array. It takes no params.
            reader.ReadValueSafe(out bool hasBytes);
            byte[] bytes = null;
            if (hasBytes) reader.ReadValueSafe(out bytes);
            target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Execute;
            ((CoopRun)target).TableViewRpc(bytes);
            target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Send;
        }
        private static void __rpc_handler_3193372638(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
        {
            var networkManager = target.NetworkManager;
            if (networkManager is null || !networkManager.IsListening) return;
            // The same flagged bytes as TableViewRpc, but passed with params to TableViewToRpc.
            reader.ReadValueSafe(out bool hasBytes);
            byte[] bytes = null;
            if (hasBytes) reader.ReadValueSafe(out bytes);
            target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Execute;
            ((CoopRun)target).TableViewToRpc(bytes, rpcParams.Ext);
            target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Send;
        }
        private static void __rpc_handler_2609634119(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
        {
            var networkManager = target.NetworkManager;
            if (networkManager is null || !networkManager.IsListening) return;
            // to is a bit-packed client id.
            ByteUnpacker.ReadValueBitPacked(reader, out ulong to);
            target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Execute;
            ((CoopRun)target).TradeAskRpc(to, rpcParams.Ext);
            target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Send;
        }
        private static void __rpc_handler_573007437(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
        {
            var networkManager = target.NetworkManager;
            if (networkManager is null || !networkManager.IsListening) return;
            // from is a bit-packed client id.
            ByteUnpacker.ReadValueBitPacked(reader, out ulong from);
            target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Execute;
            ((CoopRun)target).TradeAcceptInviteRpc(from, rpcParams.Ext);
            target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Send;
        }
        private static void __rpc_handler_777722202(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
        {
            var networkManager = target.NetworkManager;
            if (networkManager is null || !networkManager.IsListening) return;
            // Three flagged int arrays are read, and any of them can arrive null.
            reader.ReadValueSafe(out bool hasPackIndices);
            int[] packIndices = null;
            if (hasPackIndices) reader.ReadValueSafe(out packIndices);
            reader.ReadValueSafe(out bool hasBottleIndices);
            int[] bottleIndices = null;
            if (hasBottleIndices) reader.ReadValueSafe(out bottleIndices);
            reader.ReadValueSafe(out bool hasOtherSlots);
            int[] otherSlots = null;
            if (hasOtherSlots) reader.ReadValueSafe(out otherSlots);
            target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Execute;
            ((CoopRun)target).TradeOfferRpc(packIndices, bottleIndices, otherSlots, rpcParams.Ext);
            target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Send;
        }
        private static void __rpc_handler_1629214091(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
        {
            var networkManager = target.NetworkManager;
            if (networkManager is null || !networkManager.IsListening) return;
            // accept is read before the bit-packed revision, matching TradeAcceptRpc's order.
            reader.ReadValueSafe(out bool accept);
            ByteUnpacker.ReadValueBitPacked(reader, out int revision);
            target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Execute;
            ((CoopRun)target).TradeAcceptRpc(accept, revision, rpcParams.Ext);
            target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Send;
        }
        private static void __rpc_handler_1490566746(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
        {
            var networkManager = target.NetworkManager;
            if (networkManager is null || !networkManager.IsListening) return;
            // No arguments are read. TradeCancelRpc receives only the params.
            target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Execute;
            ((CoopRun)target).TradeCancelRpc(rpcParams.Ext);
            target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Send;
        }
        private static void __rpc_handler_3836362505(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
        {
            var networkManager = target.NetworkManager;
            if (networkManager is null || !networkManager.IsListening) return;
            // The inviter's id comes first, then a flagged name that may be null.
            ByteUnpacker.ReadValueBitPacked(reader, out ulong from);
            reader.ReadValueSafe(out bool hasName);
            string name = null;
            if (hasName) reader.ReadValueSafe(out name);
            target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Execute;
            ((CoopRun)target).TradeInvitedRpc(from, name, rpcParams.Ext);
            target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Send;
        }
        private static void __rpc_handler_1826296259(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
        {
            var networkManager = target.NetworkManager;
            if (networkManager is null || !networkManager.IsListening) return;
            // The other player's id comes first, then a flagged name that may be null.
            ByteUnpacker.ReadValueBitPacked(reader, out ulong other);
            reader.ReadValueSafe(out bool hasName);
            string name = null;
            if (hasName) reader.ReadValueSafe(out name);
            target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Execute;
            ((CoopRun)target).TradeOpenRpc(other, name, rpcParams.Ext);
            target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Send;
        }
        private static void __rpc_handler_1958230395(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
        {
            var networkManager = target.NetworkManager;
            if (networkManager is null || !networkManager.IsListening) return;
            // Three flagged arrays come first, followed by the two accept flags and the bit-packed
            // revision, which are always read.
            reader.ReadValueSafe(out bool hasKinds);
            byte[] kinds = null;
            if (hasKinds) reader.ReadValueSafe(out kinds);
            reader.ReadValueSafe(out bool hasSubs);
            int[] subs = null;
            if (hasSubs) reader.ReadValueSafe(out subs);
            reader.ReadValueSafe(out bool hasAmounts);
            float[] amounts = null;
            if (hasAmounts) reader.ReadValueSafe(out amounts);
            reader.ReadValueSafe(out bool iAccepted);
            reader.ReadValueSafe(out bool theyAccepted);
            ByteUnpacker.ReadValueBitPacked(reader, out int revision);
            target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Execute;
            ((CoopRun)target).TradeStateRpc(kinds, subs, amounts, iAccepted, theyAccepted, revision, rpcParams.Ext);
            target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Send;
        }
        private static void __rpc_handler_3708933281(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
        {
            var networkManager = target.NetworkManager;
            if (networkManager is null || !networkManager.IsListening) return;
            // A single bit-packed count is all TradeDoneRpc receives besides its params.
            ByteUnpacker.ReadValueBitPacked(reader, out int got);
            target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Execute;
            ((CoopRun)target).TradeDoneRpc(got, rpcParams.Ext);
            target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Send;
        }
        private static void __rpc_handler_1838099471(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
        {
            var networkManager = target.NetworkManager;
            if (networkManager is null || !networkManager.IsListening) return;
            // When the flag is false, why stays null.
            reader.ReadValueSafe(out bool hasWhy);
            string why = null;
            if (hasWhy) reader.ReadValueSafe(out why);
            target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Execute;
            ((CoopRun)target).TradeClosedRpc(why, rpcParams.Ext);
            target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Send;
        }
        private static void __rpc_handler_438487557(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
        {
            var networkManager = target.NetworkManager;
            if (networkManager is null || !networkManager.IsListening) return;
            // trick is a byte and aimedAt a bit-packed id, then point and landsIn as plain values.
            // WillieTrickRpc takes no params.
            reader.ReadValueSafe(out byte trick);
            ByteUnpacker.ReadValueBitPacked(reader, out ulong aimedAt);
            reader.ReadValueSafe(out Vector3 point);
            reader.ReadValueSafe(out float landsIn);
            target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Execute;
            ((CoopRun)target).WillieTrickRpc(trick, aimedAt, point, landsIn);
            target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Send;
        }
        private static void __rpc_handler_1499608507(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
        {
            var networkManager = target.NetworkManager;
            if (networkManager is null || !networkManager.IsListening) return;
            // A single byte is all WillieEffectRpc receives besides its params.
            reader.ReadValueSafe(out byte effect);
            target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Execute;
            ((CoopRun)target).WillieEffectRpc(effect, rpcParams.Ext);
            target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Send;
        }
        private static void __rpc_handler_1844170009(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
        {
            var networkManager = target.NetworkManager;
            if (networkManager is null || !networkManager.IsListening) return;
            // No arguments are read. TakeWhistleRpc receives only the params.
            target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Execute;
            ((CoopRun)target).TakeWhistleRpc(rpcParams.Ext);
            target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Send;
        }

        #endregion
    }
}
