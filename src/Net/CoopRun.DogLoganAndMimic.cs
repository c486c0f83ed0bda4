using System.Collections.Generic;
using Husk.Audio;
using Husk.Core;
using Husk.Creatures;
using Husk.Items;
using Husk.Player;
using Husk.UI;
using Husk.World;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace Husk.Net
{
    public partial class CoopRun : NetworkBehaviour
    {
        public void ServerAddPlayerForTests(ulong clientId, Vector3 lastSeenAt)
        {
            // Without rules, nothing is recorded, not even the last-seen position.
            if (rules == null) return;
            rules.Add(clientId);
            ServerBagOf(clientId);
            lastSeen[clientId] = lastSeenAt;
        }

        [Rpc(SendTo.SpecifiedInParams, InvokePermission = RpcInvokePermission.Server)]
        private void BagCatchUpRpc(
            int[] itemsTaken, int[] thingsTaken,
            int[] numbers, byte[] kinds, int[] subs, float[] amounts,
            Vector3[] positions, float[] yaws, RpcParams rpcParams)
        {
            if (itemsTaken != null)
                foreach (int number in itemsTaken)
                {
                    // A taken item is removed by destroying its stand's GameObject on this
                    // machine.
                    Component stand = Find(PickupKind.Item, number);
                    if (stand != null) Object.Destroy(stand.gameObject);
                }

            if (thingsTaken != null)
                foreach (int number in thingsTaken)
                    ThingSpawner.RemoveWhenSpawned(number);

            // The arrays run in parallel and are used only when all six are present. The loop
            // stops at the shortest one, so 3 numbers with 2 yaws places 2 drops.
            if (numbers != null && kinds != null && subs != null
                && amounts != null && positions != null && yaws != null)
                for (int i = 0; i < numbers.Length
                     && i < kinds.Length && i < subs.Length
                     && i < amounts.Length && i < positions.Length
                     && i < yaws.Length; i++)
                    PutDownHere(numbers[i],
                        new BagThing((ThingKind)kinds[i], subs[i], amounts[i]),
                        positions[i], yaws[i]);

            // This counts the numbers array, which can be more than the drops actually placed when
            // the arrays differ in length.
            Debug.Log("[HUSK co-op] Back in the run: "
                      + (numbers == null ? 0 : numbers.Length)
                      + " dropped things are lying around.");
        }

        public void ServerBagBackForTests(ulong formerId, ulong clientId)
        {
            ServerBagBack(formerId, clientId);
        }

        public void ServerTakeForTests(ulong who, PickupKind kind, int index)
        {
            ServerTake(who, kind, index, false);
        }

        /// <summary>Lifts the cellar bar for everyone once the front door has been opened.</summary>
        private void ServerWatchTheBar()
        {
            if (CellarBarLifted.Value) return;
            if (GameManager.Instance != null && GameManager.Instance.FrontDoorOpened)
                CellarBarLifted.Value = true;
        }

        /// <summary>
        /// Moves the dog between run states. Server only, and only when the state
        /// actually changes.
        /// </summary>
        public void ServerSetDog(DogNet now)
        {
            if (!IsSpawned || !IsServer) return;
            if (!Dog.Value.Equals(now)) Dog.Value = now;
        }

        /// <summary>
        /// Makes a player lose sanity to the dog: the loss is asked for on that player's
        /// own machine, where their PlayerSanity lives. A player on a safe seat loses none.
        /// </summary>
        public void ServerDogSanity(ulong clientId, float amount)
        {
            if (!IsSpawned || !IsServer || amount <= 0f) return;
            // The safe-seat check is made on the server, so a seated player is never sent the
            // loss.
            if (SafeSeat.IsSafe(clientId)) return;

            // A Temp target is only good for this one call and is not kept.
            DogSanityRpc(amount, RpcTarget.Single(clientId, RpcTargetUse.Temp));
        }

        [Rpc(SendTo.SpecifiedInParams, InvokePermission = RpcInvokePermission.Server)]
        private void DogSanityRpc(float amount, RpcParams rpcParams)
        {
            // This runs on the target's machine and acts on that machine's local player, whoever
            // the RPC was meant for.
            PlayerController mine = LocalPlayer.Controller;
            PlayerSanity sanity = mine != null ? mine.GetComponent<PlayerSanity>() : null;
            if (sanity != null) sanity.Lose(amount);
        }

        /// <summary>Reports the local player's own fall to the server, which takes the
        /// health off them: each client can tell its own landing, and health is the
        /// server's number to write. Capped at MostAFallTakes.</summary>
        public void ReportFall(float harm)
        {
            if (harm <= 0f || float.IsNaN(harm) || !IsSpawned) return;
            // NaN and non-positive harm never leave this machine.
            FallRpc(Mathf.Min(harm, MostAFallTakes));
        }

        [Rpc(SendTo.Server)]
        private void FallRpc(float harm, RpcParams rpcParams = default)
        {
            // The server checks again because the value arrives as the sender sent it. NaN is
            // rejected first, since the cap with Mathf.Min below would not catch it.
            if (harm <= 0f || float.IsNaN(harm)) return;
            // Damage goes to the sender's own id, so a client can only report a fall for itself.
            ServerDamage(rpcParams.Receive.SenderClientId,
                Mathf.Min(harm, MostAFallTakes), DeathCause.Fall);
        }

        /// <summary>Clears the test stand-ins: with domain reload off, static lists
        /// would carry over from one play session into the next.</summary>
        [RuntimeInitializeOnLoadMethod(
            RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetLoganStatics()
        {
            StandInsForTests.Clear();
            StandInBodiesForTests.Clear();
        }

        /// <summary>The watcher's clock against player <paramref name="clientId"/> (for
        /// testing it).</summary>
        public LoganSolitude ServerLoganClock(ulong clientId)
            => loganClocks.TryGetValue(clientId, out LoganSolitude clock) ? clock : null;

        public LoganMadness ServerLoganMadness(ulong clientId)
            => loganMadness.TryGetValue(clientId, out LoganMadness one) ? one : null;

        /// <summary>How many pulses Logan's madness has sent (for testing it).</summary>
        public int LoganPulses { get; private set; }

        /// <summary>A player is Logan when their character is Logan.</summary>
        private static bool IsLogan(NetPlayer p)
            => p != null && LocalCharacter.IdOf(p) == "logan";

        /// <summary>Whether that player is Logan with his sanity gone.</summary>
        private bool ServerLoganMute(ulong clientId)
        {
            NetPlayer p = NetPlayer.Of(clientId);
            return IsLogan(p) && p.SanityEmpty;
        }

        private void ServerLoganTick()
        {
            // Once the run has an outcome, no Logan clock advances and no pulse fires.
            if (Outcome.Value != RunOutcome.None) return;
            LoganTuning.Numbers t = LoganTuning.Current;
            IReadOnlyList<NetPlayer> all = NetPlayer.All;
            for (int i = 0; i < all.Count; i++)
            {
                NetPlayer p = all[i];
                if (p == null || !p.IsSpawned || !IsLogan(p)) continue;
                ulong id = p.OwnerClientId;
                // Both clocks are made the first time a Logan is seen, even while he is out of
                // range.
                if (!loganClocks.TryGetValue(id, out LoganSolitude clock))
                    loganClocks[id] = clock = new LoganSolitude();
                if (!loganMadness.TryGetValue(id, out LoganMadness mad))
                    loganMadness[id] = mad = new LoganMadness();
                // Leaving here skips both ticks and the insane flag, so neither clock moves and
                // the flag keeps its last value.
                if (p.State != RunPlayerState.Up)
                {
                    // While he is not in range, his clocks stand still.
                    continue;
                }

                // Company: another player on their feet or downed, or a test stand-in.
                float gap = float.PositiveInfinity;
                bool crew = false;
                Vector3 at = p.transform.position;
                for (int j = 0; j < all.Count; j++)
                {
                    NetPlayer o = all[j];
                    if (o == null || o == p || !o.IsSpawned) continue;
                    // A downed player still counts as company. Players in any other state do not.
                    if (o.State != RunPlayerState.Up
                        && o.State != RunPlayerState.Downed) continue;
                    crew = true;
                    gap = Mathf.Min(gap, Vector3.Distance(at, o.transform.position));
                }
                foreach (Transform stand in StandInsForTests)
                {
                    if (stand == null) continue;
                    crew = true;
                    gap = Mathf.Min(gap, Vector3.Distance(at, stand.position));
                }

                p.ServerSetLoganMood(clock.Tick(Time.deltaTime, gap, crew, t));

                // Madness ticks on the same frame time as the solitude clock, and it is driven by
                // whether his sanity is empty.
                switch (mad.Tick(Time.deltaTime, p.SanityEmpty, t))
                {
                    case LoganMadness.Step.BecameInsane:
                        Debug.Log("[HUSK co-op] Logan (player " + id
                                  + ") has gone mad.");
                        break;
                    case LoganMadness.Step.Warn:
                        LoganWarnRpc(id);
                        break;
                    case LoganMadness.Step.Pulse:
                        ServerLoganPulse(id, at, t);
                        break;
                }
                // The flag is set on every in-range tick, so a cure or a madness step shows up by
                // the next frame.
                p.ServerSetLoganInsane(mad.Insane);
            }
        }

        /// <summary>One pulse of Logan's madness: every other player in range, not away
        /// and not on a safe seat, who stands within the pulse's reach of him loses
        /// health. A pulse with nobody near takes nothing.</summary>
        private void ServerLoganPulse(ulong logan, Vector3 here, LoganTuning.Numbers t)
        {
            LoganPulses++;
            IReadOnlyList<RunRules.Player> players = rules.Players;
            for (int i = 0; i < players.Count; i++)
            {
                RunRules.Player q = players[i];
                // Logan himself, players not in range, and players marked away are never hurt by a
                // pulse.
                if (q.id == logan || q.state != RunPlayerState.Up || q.away) continue;
                if (SafeSeat.IsSafe(q.id)) continue;

                NetPlayer p = NetPlayer.Of(q.id);
                // A player with no NetPlayer can still be reached through a test body. With
                // neither, they are skipped.
                Transform where = p != null ? p.transform
                    : (StandInBodiesForTests.TryGetValue(q.id, out Transform standIn) ? standIn : null);
                if (where == null) continue;
                if (Vector3.Distance(here, where.position) > t.pulseMetres) continue;

                // The amount depends on the player's current health against the maximum, and a
                // result of zero deals no damage.
                float take = LoganMadness.PulseDamage(q.health, rules.maxHealth, t);
                if (take > 0f) ServerDamage(q.id, take, DeathCause.Figure);
            }
        }

        /// <summary>Something given to Logan while he is mad: if it holds anything that
        /// cures him, he is mended.</summary>
        private void ServerLoganGiven(ulong to, List<BagThing> given)
        {
            // A gift to a Logan who is not mad, or who has no madness entry, does nothing.
            if (!loganMadness.TryGetValue(to, out LoganMadness mad) || !mad.Insane) return;
            bool cure = false;
            foreach (BagThing g in given)
                if (LoganMadness.Cures(g.kind)) cure = true;
            if (cure) ServerCureLogan(to);
        }

        /// <summary>Cures Logan's madness on the server and gives him back a share of his
        /// sanity on his own machine.</summary>
        public void ServerCureLogan(ulong logan)
        {
            // The cure message is still sent when no madness entry exists.
            if (loganMadness.TryGetValue(logan, out LoganMadness mad)) mad.Cure();
            NetPlayer p = NetPlayer.Of(logan);
            if (p != null) p.ServerSetLoganInsane(false);
            Debug.Log("[HUSK co-op] Logan (player " + logan
                      + ") is himself again: a friend's drink or cigarette.");
            LoganCuredRpc(LoganTuning.Current.curedSanity,
                RpcTarget.Single(logan, RpcTargetUse.Temp));
        }

        [Rpc(SendTo.Everyone, InvokePermission = RpcInvokePermission.Server)]
        private void LoganWarnRpc(ulong logan)
        {
            LoganTell.Warn(NetPlayer.Of(logan));
        }

        [Rpc(SendTo.SpecifiedInParams, InvokePermission = RpcInvokePermission.Server)]
        private void LoganCuredRpc(float share, RpcParams rpcParams)
        {
            PlayerController mine = LocalPlayer.Controller;
            LoganSanity sanity = mine != null ? mine.GetComponent<LoganSanity>() : null;
            if (sanity != null) sanity.Cured(share);
        }

        /// <summary>
        /// Moves a mimic between run states. Server only, and only when the state
        /// actually changes.
        /// </summary>
        public void ServerSetMimic(MimicNet now, int index = 0)
        {
            if (!IsSpawned || !IsServer) return;
            NetworkVariable<MimicNet> slot = MimicOf(index);
            if (!slot.Value.Equals(now)) slot.Value = now;
        }

        /// <summary>
        /// Whom the first mimic is wearing as its skin right now, or ulong.MaxValue
        /// while this object is not spawned.
        /// </summary>
        public ulong MimicSkinOf
            => IsSpawned ? Mimic.Value.skinOf : ulong.MaxValue;

        /// <summary>Whether either mimic is wearing <paramref name="clientId"/> as its
        /// skin right now.</summary>
        public bool WornByAMimic(ulong clientId)
        {
            // ulong.MaxValue stands for no one, as MimicSkinOf returns it, so it never counts as
            // worn.
            if (!IsSpawned || clientId == ulong.MaxValue) return false;
            return Mimic.Value.skinOf == clientId || MimicTwo.Value.skinOf == clientId;
        }

        /// <summary>Lists the food lying on the floor, each with where it lies.</summary>
        public void ServerFoodLying(List<MimicFood> into)
        {
            // The list is cleared first, so a caller can reuse one list every call.
            into.Clear();
            foreach (KeyValuePair<int, Drop> p in drops)
                if (p.Value.thing.kind == ThingKind.Food)
                    into.Add(new MimicFood { id = p.Key, position = p.Value.position });
        }

        /// <summary>A test's way to put food on the floor, by the same ServerDrop path
        /// a real drop takes.</summary>
        public void ServerDropFoodForTests(ulong who, Vector3 position, int which = 0)
        {
            if (!IsSpawned || !IsServer) return;
            ServerDrop(who, new BagThing(ThingKind.Food, which, 1f), position, 0f);
        }

        /// <summary>A dropped thing has been eaten: it leaves the server's list of drops
        /// and every machine is told it is taken, with no bag to receive it.</summary>
        public void ServerEatDrop(int number)
        {
            // Remove fails for an unknown or already-eaten number, so a drop is announced as taken
            // at most once.
            if (!IsSpawned || !IsServer || !drops.Remove(number)) return;
            // ulong.MaxValue as the taker means no bag receives the thing.
            ThingTakenRpc(PickupKind.Dropped, number, ulong.MaxValue, 0, 0, 0f);
        }

        /// <summary>A mimic lets a player go at <paramref name="at"/>: the server keeps
        /// that as where the player was last seen, and the player's own machine puts
        /// them there.</summary>
        public void ServerMimicLetGo(ulong clientId, Vector3 at)
        {
            if (!IsSpawned || !IsServer) return;
            NetPlayer p = NetPlayer.Of(clientId);
            if (p == null) return;
            lastSeen[clientId] = at;
            MimicLetGoRpc(at, RpcTarget.Single(clientId, RpcTargetUse.Temp));
        }

        [Rpc(SendTo.SpecifiedInParams, InvokePermission = RpcInvokePermission.Server)]
        private void MimicLetGoRpc(Vector3 at, RpcParams rpcParams)
        {
            NetPlayer mine = NetPlayer.Mine();
            if (mine == null) return;

            CharacterController body = mine.GetComponent<CharacterController>();
            if (body != null) body.enabled = false;
            // The CharacterController is off while the transform moves, so it does not put the
            // body back where it was. The body is set 0.05 above the given point.
            mine.transform.position = at + Vector3.up * 0.05f;
            if (body != null) body.enabled = true;

            PlayerNotice.Show("It let you go. Your friends can help you up.", 3.0f);
        }

        /// <summary>Puts a player into the server's rules without a body (for tests).
        /// Server only.</summary>
        public void ServerAddTestPlayer(ulong id)
        {
            if (!IsServer || rules == null) return;
            rules.Add(id);
        }

        /// <summary>The server's read of who is carrying the keys: its own
        /// bag for that player.</summary>
        public bool ServerHasKeys(ulong id)
            => bags.TryGetValue(id, out Bag bag) && bag.Has(ThingKind.PlaneKeys);

        /// <summary>Whether someone aboard the plane holds the keys, by the server's
        /// bags.</summary>
        public bool ServerKeysAboard()
        {
            PlaneRules plane = GamePlane;
            // Pilot returns ulong.MaxValue when nobody aboard holds the keys.
            return plane != null && plane.Pilot(ServerHasKeys) != PlaneRules.Nobody;
        }

        /// <summary>A test's way in: the server comes to hold a player, their
        /// bag (with or without the keys) and their seat.</summary>
        public void ServerTestBoard(ulong id, bool hasKeys)
        {
            if (!IsServer || rules == null) return;
            rules.Add(id);
            Bag bag = ServerBagOf(id);
            // Clearing the bag first makes the keys present exactly when hasKeys is set.
            bag.Clear();
            if (hasKeys) bag.Add(new BagThing(ThingKind.PlaneKeys));
            // The plane is published only when boarding actually succeeds.
            if (GamePlane != null && GamePlane.Board(id)) PushPlane();
        }

        /// <summary>Which network variable a mimic index's state is relayed in.</summary>
        public NetworkVariable<MimicNet> MimicOf(int index) => index == 1 ? MimicTwo : Mimic;

        private static PlaneRules GamePlane
            => GameManager.Instance != null ? GameManager.Instance.Plane : null;

        private static CessnaStation Station
            => PlaneSite.Instance != null ? PlaneSite.Instance.Station : null;

        public void AskFit(BagThing thing)
        {
            FitRpc((byte)thing.kind, thing.sub, thing.amount);
        }

        public void AskRepair(bool holding)
        {
            RepairRpc(holding);
        }

        public void AskBoard()
        {
            BoardRpc();
        }

        public void AskLeaveNow()
        {
            LeaveNowRpc();
        }

        public void AskGetOut()
        {
            GetOutRpc();
        }

        public void AskDebugFitAll()
        {
            DebugFitAllRpc();
        }

        /// <summary>
        /// Follows the plane's state as the server publishes it, now and on every change.
        /// </summary>
        private void PlaneSpawned()
        {
            // Subscribing before the first follow means no change published in between is missed.
            // The direct call covers a value that was set before this machine joined.
            PlaneState.OnValueChanged += (_, now) => FollowPlane(now);
            FollowPlane(PlaneState.Value);
            if (PlaneSoundWatcher.Instance != null) PlaneSoundWatcher.Instance.ForgetThePlane();
        }

        /// <summary>Follows the plane's current state once more, for a machine that may
        /// not have heard it yet.</summary>
        public void FollowPlaneAgain()
        {
            if (!IsSpawned) return;

            FollowPlane(PlaneState.Value);
            if (PlaneSoundWatcher.Instance != null) PlaneSoundWatcher.Instance.ForgetThePlane();
        }

        /// <summary>Makes this machine's plane match the server's: a client takes the
        /// parts, seats, repair and who is aboard; every machine removes the plane
        /// pickups already taken.</summary>
        private void FollowPlane(PlaneNet now)
        {
            PlaneRules plane = GamePlane;
            // The server owns the plane's rules, so only clients overwrite theirs from the
            // published state.
            if (plane != null && !IsServer)
            {
                bool[] parts = new bool[plane.PartsNeeded];
                // partsMask is a 32-bit int, so only the first 32 parts can be carried. Any part
                // past index 31 stays false here. For example, a mask of 0b101 with three parts
                // needed gives {true, false, true}.
                for (int i = 0; i < parts.Length && i < 32; i++)
                    parts[i] = (now.partsMask & (1 << i)) != 0;
                plane.SetFromServer(parts, now.seats, now.repaired, now.repairer, now.held, now.Aboard());
                // Any machine that is not the named repairer stops its own station's repair, so
                // only one player's repair runs at a time.
                if (now.repairer != NetworkManager.LocalClientId && Station != null)
                    Station.ServerStoppedMyRepair();
            }

            // This runs on every machine, the server included, so taken plane pickups disappear
            // everywhere. Pickups that have not spawned yet are removed once they do.
            for (int i = 0; i < 32; i++)
                if ((now.takenMask & (1 << i)) != 0)
                    PlaneSite.RemoveWhenSpawned(i);
        }

        /// <summary>Publishes the server's plane to every machine.</summary>
        private void PushPlane()
        {
            PlaneRules plane = GamePlane;
            if (plane == null || !IsServer) return;

            // Start from the current value so fields not set below, such as takenMask, carry over.
            // The struct is a copy and has to be assigned back to be published.
            PlaneNet now = PlaneState.Value;
            now.partsMask = 0;
            for (int i = 0; i < plane.PartsNeeded && i < 32; i++)
                if (plane.HasPart(i)) now.partsMask |= 1 << i;
            now.seats = (byte)plane.SeatsFound;
            now.repaired = plane.IsRepaired;
            now.repairer = plane.Repairer;
            now.held = plane.RepairHeld;
            IReadOnlyList<ulong> aboard = plane.Aboard;
            // Only four aboard slots exist. A fifth or later player aboard is left out of the
            // published state.
            now.aboardCount = (byte)Mathf.Min(4, aboard.Count);
            // Empty slots are set to 0. aboardCount, not the slot values, tells how many are real.
            now.aboard0 = aboard.Count > 0 ? aboard[0] : 0UL;
            now.aboard1 = aboard.Count > 1 ? aboard[1] : 0UL;
            now.aboard2 = aboard.Count > 2 ? aboard[2] : 0UL;
            now.aboard3 = aboard.Count > 3 ? aboard[3] : 0UL;
            now.keysAboard = ServerKeysAboard();
            PlaneState.Value = now;
            lastHeldSent = plane.RepairHeld;
        }

        /// <summary>Marks one plane pickup as taken for every machine.</summary>
        private void ServerPlanePickupTaken(int index)
        {
            // takenMask has 32 bits, so an index outside 0..31 is dropped rather than shifted into
            // a wrong bit.
            if (index < 0 || index >= 32) return;
            PlaneNet now = PlaneState.Value;
            now.takenMask |= 1 << index;
            PlaneState.Value = now;
        }

        /// <summary>Whether that player is in the run and within reach of the plane's
        /// station.</summary>
        private bool AtThePlane(ulong who)
        {
            // Without rules, or without a body or station, the player is never counted as at the
            // plane.
            RunRules.Player p = rules != null ? rules.Find(who) : null;
            NetPlayer body = NetPlayer.Of(who);
            return p != null && p.state == RunPlayerState.Up
                && body != null && Station != null
                && Station.InReach(body.transform.position);
        }
    }
}
