using System.Collections.Generic;
using Husk.Core;
using Husk.Creatures;
using Husk.Growth;
using Husk.Player;
using Husk.Items;
using Husk.World;
using Unity.Netcode;
using UnityEngine;

namespace Husk.Net
{
    /// <summary>
    /// The server's authority for the shared run. One of these lives in the game
    /// scene while a run is open: it owns the shared health, and sorts out who's
    /// still playing, who's down, and who's got out.
    /// </summary>
    public partial class CoopRun : NetworkBehaviour
    {
        /// <summary>Hands one player what they were carrying back, put back beside where
        /// they wake up. Only ever sent to the seat it belongs to.</summary>
        [Rpc(SendTo.SpecifiedInParams, InvokePermission = RpcInvokePermission.Server)]
        void CarriedBackRpc(Vector4 carried, RpcParams rpcParams)
        {
            carriedBack = carried;
        }

        /// <summary>What a player was carrying when the server last heard it, in case their
        /// body is gone by the time their connection drops. False until something is heard.</summary>
        public bool ServerCarriedOf(ulong clientId, out Vector4 carried)
        {
            return lastCarried.TryGetValue(clientId, out carried);
        }

        /// <summary>
        /// Gives back the given fallback when no position has been seen for that client.
        /// </summary>
        public Vector3 LastSeen(ulong clientId, Vector3 otherwise)
        {
            return lastSeen.TryGetValue(clientId, out Vector3 at) ? at : otherwise;
        }

        /// <summary>A player the server hadn't heard of has come back: seat them with what they
        /// have, and show the whole run the same picture for them. formerId names the seat they
        /// were held against when their own dropped; theirs takes them back instead, so a second
        /// dropout can never leave both of them shown as away at once. (ulong.MaxValue is no one.)</summary>
        public void ServerRejoined(ulong clientId, float health, RunPlayerState state, ulong formerId = ulong.MaxValue)
        {
            // Without rules nothing is seated and no catch-up is sent.
            if (rules == null)
            {
                return;
            }

            rules.AddBack(clientId, health, state, formerId);
            ServerTallyRejoined(clientId, formerId);
            if (formerId != ulong.MaxValue)
            {
                ServerBagBack(formerId, clientId);
            }

            // The carried record moves from the former seat to the new one, so the former id holds
            // nothing afterwards and only the returning client is sent it.
            if (formerId != ulong.MaxValue && lastCarried.TryGetValue(formerId, out Vector4 carried))
            {
                lastCarried.Remove(formerId);
                lastCarried[clientId] = carried;
                CarriedBackRpc(carried, RpcTarget.Single(clientId, RpcTargetUse.Temp));
            }

            if (formerId != ulong.MaxValue)
            {
                foreach (Mimic body in Husk.Creatures.Mimic.All)
                {
                    body.ServerRenamed(formerId, clientId);
                }
            }

            if (formerId != ulong.MaxValue && SkunkRiverCreature.Instance != null
                && SkunkRiverCreature.Instance.Brain != null)
            {
                SkunkRiverCreature.Instance.Brain.Renamed(formerId, clientId);
            }
            if (formerId != ulong.MaxValue && WillieCreature.Instance != null
                && WillieCreature.Instance.Brain != null)
            {
                WillieCreature.Instance.Brain.Renamed(formerId, clientId);
            }

            // Sent after AddBack, so the returning seat's health and state reach every player
            // before the catch-up below.
            SyncAll();

            // Whatever's already been opened or taken is settled without them, so without
            // this they'd be left standing on a run they're already in.
            List<int> found = new List<int>();
            GameManager game = GameManager.Instance;
            if (game != null)
            {
                foreach (ItemId id in System.Enum.GetValues(typeof(ItemId)))
                {
                    if (game.Has(id))
                    {
                        found.Add((int)id);
                    }
                }
            }

            // Sized to the door list; a missing door leaves closed, unlocked and a zero opener in
            // its slot.
            bool[] open = new bool[doors.Length];
            bool[] locks = new bool[doors.Length];
            Vector3[] openers = new Vector3[doors.Length];
            for (int i = 0; i < doors.Length; i++)
            {
                if (doors[i] == null)
                {
                    continue;
                }
                open[i] = doors[i].IsOpen;
                locks[i] = doors[i].locked;
                openers[i] = doors[i].LastOpener;
            }

            GrowthDirector growth = FindAnyObjectByType<GrowthDirector>();
            // With no GrowthDirector the catch-up still goes out, with empty corn arrays.
            ushort[] cells = new ushort[0];
            byte[] states = new byte[0];
            if (growth != null)
            {
                growth.Snapshot(out cells, out states);
            }

            CatchUpRpc(found.ToArray(), takenFuel.ToArray(), takenSpray.ToArray(), takenComforts.ToArray(),
                open, locks, openers, cells, states,
                RpcTarget.Single(clientId, RpcTargetUse.Temp));

            ServerBagCatchUp(clientId);
        }

        /// <summary>Brings a player who joined midway up to the run in progress: which items
        /// are already out, what's been taken off the fuel shelf, which doors are open and who
        /// opened them, and where the corn has spread to. Sent to one seat, not all of them.</summary>
        [Rpc(SendTo.SpecifiedInParams, InvokePermission = RpcInvokePermission.Server)]
        void CatchUpRpc(int[] foundItems, int[] fuelTaken, int[] sprayTaken, int[] comfortsTaken,
            bool[] doorsOpen, bool[] doorsLocked, Vector3[] openers,
            ushort[] cells, byte[] states, RpcParams rpcParams)
        {
            GameManager game = GameManager.Instance;

            // Pickups are still removed when there is no GameManager; only the item record is
            // skipped.
            foreach (int item in foundItems)
            {
                if (game != null)
                {
                    game.CoopCatchUp((ItemId)item);
                }

                Component found = Find(PickupKind.Item, item);
                if (found != null)
                {
                    Destroy(found.gameObject);
                }
            }

            foreach (int taken in fuelTaken)
            {
                Component found = Find(PickupKind.Fuel, taken);
                if (found != null)
                {
                    Destroy(found.gameObject);
                }
            }

            foreach (int taken in sprayTaken)
            {
                Component found = Find(PickupKind.Spray, taken);
                if (found != null)
                {
                    Destroy(found.gameObject);
                }
            }

            foreach (int taken in comfortsTaken)
            {
                ComfortSpawner.RemoveWhenSpawned(taken);
            }

            // Bounded by both lengths, so a door list of a different size on this side skips the
            // extra doors.
            for (int i = 0; i < doorsOpen.Length && i < doors.Length; i++)
            {
                if (doors[i] == null)
                {
                    continue;
                }
                // A short openers array falls back to the door's own position.
                Vector3 from = i < openers.Length ? openers[i] : doors[i].transform.position;
                // Only a door showing the wrong state is set, so doors already right aren't swung
                // again.
                if (doors[i].IsOpen != doorsOpen[i])
                {
                    doors[i].SetFromServer(doorsOpen[i], from);
                }

                // Only while it's closed: an open door shouldn't read as locked.
                if (i < doorsLocked.Length && !doorsOpen[i])
                {
                    doors[i].locked = doorsLocked[i];
                }
            }

            GrowthDirector growth = FindAnyObjectByType<GrowthDirector>();
            if (growth != null)
            {
                growth.ApplyFromServer(cells, states);
            }

            Debug.Log($"[HUSK co-op] Back in the run: caught up on {foundItems.Length} items, the doors and the corn.");
        }

        /// <summary>Someone has left the run: whatever the server had seen them carrying
        /// is kept for them or dropped, and the rest of the run carries on without them.</summary>
        /// <param name="placeKept">The connection dropped rather than ending: the seat is
        /// held for its return instead of released. A quit from the pause menu (the one
        /// case notified ahead of time) drops what they carried instead of keeping it.</param>
        public void ServerPlayerLeft(ulong clientId, bool placeKept = false)
        {
            held.Remove(clientId);
            ServerPlanePlayerLeft(clientId);
            ServerTablePlayerLeft(clientId);
            ServerEndTradesOf(clientId);
            // Remove both reads and clears the flag, so a quit notice never carries over to a
            // later seat with the same id. The bag is kept only for a dropped connection that
            // wasn't a quit and whose seat the rules still hold; every other case drops it.
            bool quit = quitting.Remove(clientId);
            if (placeKept && !quit && rules != null && rules.Find(clientId) != null)
            {
                ServerKeepBagOf(clientId);
            }
            else
            {
                ServerDropBagOf(clientId);
            }

            if (IsSpawned && IsServer && Radio.Value.controller == clientId)
            {
                RadioNet gone = Radio.Value;
                // Control is released when the controller leaves. Bumping version makes the value
                // differ, so the change is sent even if nothing else in it moved.
                gone.controller = ulong.MaxValue;
                gone.version++;
                Radio.Value = gone;
            }

            if (rules == null)
            {
                return;
            }

            if (placeKept)
            {
                // The seat is held until Time.time reaches this deadline; ExpireAway in the update
                // releases it after that.
                rules.Away(clientId, Time.time + tuning.awaySeconds);
            }
            else
            {
                rules.Remove(clientId);
                ServerForgetVoicesOf(clientId);
                ServerTallyEnded(clientId);
            }

            helping.Remove(clientId);
            // Walks a copy so entries can be removed mid-loop. This ends holds where the leaver
            // was the target; the line above ends the hold they were giving.
            foreach (KeyValuePair<ulong, ulong> pair in new List<KeyValuePair<ulong, ulong>>(helping))
            {
                if (pair.Value == clientId)
                {
                    helping.Remove(pair.Key);
                }
            }

            SyncAll();
        }

        /// <summary>Drops whatever each mimic had gathered of a leaving player's voice, so
        /// nothing keeps ruling on a voice that's gone.</summary>
        void ServerForgetVoicesOf(ulong clientId)
        {
            foreach (Mimic body in Husk.Creatures.Mimic.All)
            {
                if (body != null && body.Voices != null)
                {
                    body.Voices.Forget(clientId);
                }
            }
        }

        /// <summary>Wired to the pause menu's quit: the only way a client asks to end their
        /// own seat.</summary>
        public void TellQuitting()
        {
            // Only a client sends this; on the host it does nothing.
            if (IsSpawned && !IsServer)
            {
                this.QuittingRpc();
            }
        }

        [Rpc(SendTo.Server)]
        void QuittingRpc(RpcParams rpcParams = default)
        {
            // The seat comes from the sender recorded by Netcode, and only a seat the rules know
            // is marked as quitting.
            ulong sender = rpcParams.Receive.SenderClientId;
            if (rules != null && rules.Find(sender) != null)
            {
                quitting.Add(sender);
            }
        }

        /// <summary>For tests only, standing in for a client's QuittingRpc.</summary>
        public void ServerQuittingForTests(ulong clientId)
        {
            quitting.Add(clientId);
        }

        void Update()
        {
            using (FrameSpikeLog.Timed("CoopRun.Update"))
            {
                UpdateTimed();
            }
        }

        void UpdateTimed()
        {
            if (!IsSpawned || !IsServer || rules == null)
            {
                return;
            }

            // These keep ticking after the run has an outcome; only the lines below the outcome
            // check stop.
            ServerSyncDoors();
            ServerWatchTheBar();
            ServerUseUpTheEight();
            ServerWatchTrades();
            ServerRadioCheck();
            ServerPlaneTick();
            ServerTallyTick();
            ServerLoganTick();
            ServerTableTick();

            if (Outcome.Value != RunOutcome.None)
            {
                // lobbyAt is set to -1 on firing, so the return to the lobby is asked for only
                // once. It runs on real time, not scaled game time.
                if (lobbyAt > 0f && Time.realtimeSinceStartup >= lobbyAt)
                {
                    lobbyAt = -1f;
                    if (CoopNetwork.Instance != null)
                    {
                        CoopNetwork.Instance.ServerBackToLobby(false);
                    }
                }
                return;
            }

            bool shared = false;
            // Away seats past their deadline expire first, so the bag pass right after sees them
            // as gone in the same frame.
            rules.ExpireAway(Time.time);
            ServerDropBagsOfTheGone();
            ServerItemCensus();

            // The holds are copied into a reused list because the loop removes entries from
            // helping, and removing from a dictionary while enumerating it throws.
            helpingNow.Clear();
            foreach (KeyValuePair<ulong, ulong> pair in helping)
            {
                helpingNow.Add(pair);
            }

            foreach (KeyValuePair<ulong, ulong> pair in helpingNow)
            {
                NetPlayer helper = NetPlayer.Of(pair.Key);
                NetPlayer target = NetPlayer.Of(pair.Value);
                // Worn by a mimic since the hold began: the wait stops, it isn't revived.
                if (WornByAMimic(pair.Value))
                {
                    helping.Remove(pair.Key);
                    continue;
                }

                if (helper == null || target == null)
                {
                    helping.Remove(pair.Key);
                    continue;
                }

                float distance = Vector3.Distance(helper.transform.position, target.transform.position);
                if (rules.ReviveStep(pair.Key, pair.Value, distance, Time.deltaTime))
                {
                    Debug.Log($"[HUSK co-op] Player {pair.Value} is back up.");
                    ServerTallyRevived(pair.Key, pair.Value);
                    helping.Remove(pair.Key);
                }

                // Set for every hold still running, not only on a finished revive, so each frame's
                // revive progress reaches the seats.
                shared = true;
            }

            foreach (RunRules.Player player in rules.Players)
            {
                NetPlayer netPlayer = NetPlayer.Of(player.id);
                if (netPlayer != null)
                {
                    lastSeen[player.id] = netPlayer.transform.position;
                }
                // A negative x is never recorded, so lastCarried keeps the last value with x >= 0
                // until a rejoin moves it.
                if (netPlayer != null && netPlayer.Carried.x >= 0f)
                {
                    lastCarried[player.id] = netPlayer.Carried;
                }
                if (netPlayer != null)
                {
                    WatchUses(player.id, netPlayer);
                }

                // An empty sanity caps how much health they can hold.
                if (netPlayer != null)
                {
                    // 1 leaves health uncapped; an empty sanity caps it at capWhenEmpty instead.
                    float cap = netPlayer.SanityEmpty ? SanityTuning.Load().capWhenEmpty : 1f;
                    float before = player.health;
                    rules.SetCap(player.id, cap);
                    // SetCap may lower health to the new cap; only a real change forces a sync.
                    if (player.health != before)
                    {
                        shared = true;
                    }
                }

                PlayerController body = netPlayer != null ? netPlayer.GetComponent<PlayerController>() : null;
                if (body == null || body.Tuning == null || player.state != RunPlayerState.Up
                    || player.health >= rules.maxHealth)
                {
                    continue;
                }

                // A player never hurt counts as 999 seconds since, which passes any regen delay
                // below that.
                float sinceHurt = lastHurtAt.TryGetValue(player.id, out float hurt) ? Time.time - hurt : 999f;
                if (body.Tuning.healthRegenPerSecond > 0f && sinceHurt >= body.Tuning.healthRegenDelay)
                {
                    // Scaled by frame time: 2 per second at 60 frames a second heals about 0.033 a
                    // frame.
                    rules.Heal(player.id, body.Tuning.healthRegenPerSecond * Time.deltaTime);
                    shared = true;
                }
            }

            if (shared)
            {
                SyncAll();
            }

            // Checked after the sync, so the last health and states go out before the run is
            // ended.
            if (rules.Outcome != RunOutcome.None)
            {
                ServerEndRun();
            }
        }

        /// <summary>The host's escape: every seat still walking gets out now, without waiting
        /// on anyone else.</summary>
        public void ServerEscapeEveryone()
        {
            if (!IsSpawned || !IsServer || rules == null || Outcome.Value != RunOutcome.None)
            {
                return;
            }

            // Walks a copy, since Escape may change rules.Players. Downed players are left where
            // they are.
            foreach (RunRules.Player player in new List<RunRules.Player>(rules.Players))
            {
                if (player.state == RunPlayerState.Up)
                {
                    rules.Escape(player.id);
                }
            }

            SyncAll();
            if (rules.Outcome != RunOutcome.None)
            {
                ServerEndRun();
            }
        }

        void SyncAll()
        {
            foreach (RunRules.Player player in rules.Players)
            {
                // Players with no NetPlayer of their own get no update here.
                NetPlayer holder = NetPlayer.Of(player.id);
                if (holder != null)
                {
                    holder.ServerSetRunState(player.health, player.state, player.revive);
                }
            }
        }

        /// <summary>A door that swung on the server, sent out to every seat so it swings
        /// there too.</summary>
        [Rpc(SendTo.Everyone, InvokePermission = RpcInvokePermission.Server)]
        void DoorSwungRpc(int index, bool open, Vector3 from)
        {
            // An index outside this side's door list is ignored.
            if (index < 0 || index >= doors.Length)
            {
                return;
            }

            doors[index].SetFromServer(open, from);
            if (doorShown != null)
            {
                // doorShown is only created on the server, so elsewhere this is skipped.
                doorShown[index] = open;
            }
        }

        /// <summary>Carries each door's change on the server out as it happens, whatever
        /// started it.</summary>
        void ServerSyncDoors()
        {
            // The first pass only records what each door shows and sends nothing; changes are sent
            // from the next frame on.
            if (doorShown == null)
            {
                doorShown = new bool[doors.Length];
                for (int i = 0; i < doors.Length; i++)
                {
                    doorShown[i] = doors[i].IsOpen;
                }
                return;
            }

            for (int i = 0; i < doors.Length; i++)
            {
                if (doors[i] == null || doors[i].IsOpen == doorShown[i])
                {
                    continue;
                }

                doorShown[i] = doors[i].IsOpen;
                DoorSwungRpc(i, doors[i].IsOpen, doors[i].LastOpener);
            }
        }

        public void AskRadioPickUp()
        {
            RadioPickUpRpc();
        }

        public void AskRadioPlace(RadioPlace place, Vector3 position, float yaw)
        {
            RadioPlaceRpc((byte)place, position, yaw);
        }

        public void AskRadioSong(int track, float position, RadioState state, int station, bool recordsOn)
        {
            // The station is clamped to fit a byte: 300 is sent as 255 and -4 as 0.
            RadioSongRpc(track, position, (byte)state, (byte)Mathf.Clamp(station, 0, 255), recordsOn);
        }

        [Rpc(SendTo.Server)]
        void RadioPickUpRpc(RpcParams rpcParams = default)
        {
            ulong who = rpcParams.Receive.SenderClientId;
            RadioNet now = Radio.Value;
            RunRules.Player asking = rules != null ? rules.Find(who) : null;
            // One carrier at a time, and the asker must be seated, alive and close enough to where
            // the radio lies.
            if (now.carrier != ulong.MaxValue || asking == null
                || asking.state != RunPlayerState.Up || !CloseEnough(who, now.position))
            {
                return; // taken, out of reach, or gone
            }

            // Checked before any change, so a full hand leaves the radio state untouched.
            if (!ServerTakeInto(who, BagThing.Of(ThingKind.Radio, 1f)))
            {
                return; // their hand's full; the radio's still where it was put down
            }
            now.carrier = who;
            now.controller = who;
            now.place = (byte)RadioPlace.InHand;
            now.version++;
            Radio.Value = now;
        }

        [Rpc(SendTo.Server)]
        void RadioPlaceRpc(byte place, Vector3 position, float yaw, RpcParams rpcParams = default)
        {
            ulong who = rpcParams.Receive.SenderClientId;
            RadioNet now = Radio.Value;
            if (now.carrier != who)
            {
                return; // only the one holding it gets to set it down
            }
            if (!System.Enum.IsDefined(typeof(RadioPlace), (int)place))
            {
                return; // a state the machine doesn't know is dropped, not clamped to carried
            }
            if (place == (byte)RadioPlace.PutDown)
            {
                NetPlayer holder = NetPlayer.Of(who);
                // Puts down more than 6 units from the holder, or at a non-finite spot, are moved
                // to the holder's feet.
                if (holder != null && (!Finite(position)
                    || Vector3.Distance(holder.transform.position, position) > 6f))
                {
                    // out of reach (or a position that isn't one at all), so it comes out at
                    // their feet instead of being tossed where none can reach
                    position = PlayerHands.FeetSpot(holder.transform);
                }
                if (!Finite(position))
                {
                    return; // no holder to judge it against and no usable spot either: dropped
                }
                if (!Finite(yaw))
                {
                    yaw = 0f;
                }
            }
            // Only a put-down clears the carrier; any other known place leaves the radio with
            // whoever holds it.
            now.place = place;
            if (place == (byte)RadioPlace.PutDown)
            {
                ServerRadioOutOfBag(who);
                now.carrier = ulong.MaxValue;
                now.position = position;
                now.yaw = yaw;
            }
            now.version++;
            Radio.Value = now;
        }

        [Rpc(SendTo.Server)]
        void RadioSongRpc(int track, float position, byte state, byte station,
            bool recordsOn, RpcParams rpcParams = default)
        {
            ulong who = rpcParams.Receive.SenderClientId;
            RadioNet now = Radio.Value;
            if (now.controller != who)
            {
                return; // someone else's finger is already on it
            }
            // NaN, infinite or negative song positions start the song from zero.
            if (!Finite(position) || position < 0f)
            {
                position = 0f;
            }
            now.track = track;
            now.songPosition = position;
            now.state = state;
            now.station = station;
            now.recordsOn = recordsOn;
            now.version++;
            Radio.Value = now;
        }
    }
}
