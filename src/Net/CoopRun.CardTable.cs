using System;
using System.Collections.Generic;
using System.Linq;
using Husk.Items;
using Unity.Netcode;
using UnityEngine;

namespace Husk.Net
{
    public partial class CoopRun : NetworkBehaviour
    {
        // How the whole run read out at the end — the host sends it to every other peer.
        [Rpc(SendTo.NotServer, InvokePermission = RpcInvokePermission.Server)]
        private void RunSummaryRpc(byte[] bytes)
        {
            var summary = RunSummary.FromBytes(bytes);
            // A summary that fails to parse leaves the previous one in place.
            if (summary != null) RunSummary.Last = summary;
        }

        public Husk.Cards.BlackjackTable ServerTable => serverTable;

        // --------------------------------------------------------------------------------------------
        //  The card table — the host runs the one game: seats, cards, who has won or busted. A peer
        //  only asks to sit, to leave or to act, and gets the table's view pushed back.
        // --------------------------------------------------------------------------------------------

        private static float TableClock => NetworkManager.Singleton != null ? (float)NetworkManager.Singleton.ServerTime.Time : Time.time;

        private void TableSpawned()
        {
            if (IsServer && Husk.Cards.CardTable.Instance != null)
                serverTable = new Husk.Cards.BlackjackTable(Husk.Cards.BlackjackTuning.Load().Numbers(), unchecked(seed.Value ^ 0x5EED));
            if (!IsServer)
                AskForTableRpc();   // the table as of now — a late-joiner sees it set as it stands
        }

        // A peer asks to sit at a seat with a stake; the host decides.
        public void AskToSitAtTable(int seat, int cents) => SitAtTableRpc((byte)seat, cents);

        public void AskToLeaveTable() => LeaveTableRpc();

        public void AskTableAction(Husk.Cards.TableAction action) => TableActionRpc((byte)action);

        [Rpc(SendTo.Server)]
        private void SitAtTableRpc(byte seat, int cents, RpcParams rpcParams = default)
        {
            ulong who = rpcParams.Receive.SenderClientId;
            // Sit requests are throttled per sender, one per 0.3 s.
            if (TooSoon(who, Ask.Table, 0.3f)) return;
            ServerSitAtTable(who, seat, cents, checkReach: true);
        }

        [Rpc(SendTo.Server)]
        private void LeaveTableRpc(RpcParams rpcParams = default) => ServerLeaveTable(rpcParams.Receive.SenderClientId);

        [Rpc(SendTo.Server)]
        private void TableActionRpc(byte action, RpcParams rpcParams = default)
        {
            ulong who = rpcParams.Receive.SenderClientId;
            // Bytes above 8 are dropped. Each action kind has its own throttle key, 16 plus the
            // action byte (actions 0 to 8 use keys 16 to 24), so a quick switch from one action to
            // another is not held back by the 0.08 s wait.
            if (action > 8 || TooSoon(who, (Ask)(16 + action), 0.08f)) return;
            ServerTableAction(who, (Husk.Cards.TableAction)action);
        }

        // A late-joiner asks for the table as it stands — answered to them alone.
        [Rpc(SendTo.Server)]
        private void AskForTableRpc(RpcParams rpcParams = default)
        {
            // Before the table exists, a late-joiner gets no answer.
            if (serverTable == null) return;
            TableViewToRpc(Husk.Cards.TableView.ToBytes(serverTable),
                RpcTarget.Single(rpcParams.Receive.SenderClientId, RpcTargetUse.Temp));
        }

        // The ONE join rule — public so the host playing itself runs the identical check.
        // With checkReach the player must stand close to the chair of that seat; the stake is clamped
        // to the money cap.
        public bool ServerSitAtTable(ulong who, int seat, int cents, bool checkReach)
        {
            // Once the run has an outcome, nobody can sit.
            if (!IsServer || serverTable == null || rules == null || Outcome.Value != RunOutcome.None) return false;
            // Away or downed players cannot sit.
            var p = rules.Find(who); if (p == null || p.state != RunPlayerState.Up || p.away) return false;
            if (seat < 0 || seat >= Husk.Cards.BlackjackTable.Seats) return false;
            var cardTable = Husk.Cards.CardTable.Instance;
            // The reach check is skipped when the scene has no card table or that chair is empty.
            if (checkReach && cardTable != null && cardTable.chairs[seat] != null && !CloseEnough(who, cardTable.chairs[seat].transform.position)) return false;
            // Example: a stake of -5 becomes 0, and 150000000 becomes 100000000.
            if (cents < 0 || cents > Husk.Cards.BlackjackTable.MostMoney) cents = Mathf.Clamp(cents, 0, Husk.Cards.BlackjackTable.MostMoney);
            bool ok = serverTable.Sit(seat, who, cents, TableClock);
            if (ok) Debug.Log($"[HUSK co-op] Player {who} sits at the card table (seat {seat}, {Husk.Cards.BlackjackRules.Money(cents)}).");
            ServerPushTable();
            return ok;
        }

        public void ServerLeaveTable(ulong who)
        {
            if (!IsServer || serverTable == null) return;
            if (serverTable.Leave(who, TableClock, out int cashed)) Debug.Log($"[HUSK co-op] Player {who} leaves the card table with {Husk.Cards.BlackjackRules.Money(cashed)}.");
            ServerPushTable();
        }

        public bool ServerTableAction(ulong who, Husk.Cards.TableAction action)
        {
            if (!IsServer || serverTable == null) return false;
            bool ok = serverTable.Act(who, action, TableClock);
            ServerPushTable();
            return ok;
        }

        // Each server tick: first the leave rule — seats whose holder is no longer standing (down, gone,
        // the run over, or walked off from the chair) are given up — then the play clock, told whether
        // every active player is seated.
        private void ServerTableTick()
        {
            if (serverTable == null) return;
            float t = TableClock;
            var cardTable = Husk.Cards.CardTable.Instance;
            // Seat holders are gathered first, so Leave can free seats without changing the seats
            // being walked.
            seatedNow.Clear();
            for (int i = 0; i < Husk.Cards.BlackjackTable.Seats; i++)
            {
                var s = serverTable.SeatAt(i);
                if (s.Taken) seatedNow.Add(s.Id);
            }
            foreach (ulong id in seatedNow)
            {
                var p = rules.Find(id);
                bool leaving = p == null || p.state != RunPlayerState.Up || Outcome.Value != RunOutcome.None;
                var np = NetPlayer.Of(id);
                int chair = serverTable.SeatOf(id);
                // Walking more than 2.5 units from your chair gives up the seat.
                if (!leaving && np != null && cardTable != null && chair >= 0 && cardTable.chairs[chair] != null && Vector3.Distance(np.transform.position, cardTable.chairs[chair].transform.position) > 2.5f) leaving = true;
                if (leaving) serverTable.Leave(id, t, out _);
            }

            // The clock hears "all seated" only if at least one player is active and not away.
            // With nobody active it gets false, and away players never hold it back.
            bool allSeated = true, anyActive = false;
            foreach (var p in rules.Players)
            {
                if (p.state == RunPlayerState.Up && !p.away)
                {
                    anyActive = true;
                    if (!serverTable.IsSeated(p.id)) { allSeated = false; break; }
                }
            }
            serverTable.Tick(t, allSeated && anyActive);
            serverTable.TakeStoodUp();
            ServerPushTable();
        }

        // Push the view: the host's own screen, then every other peer — but only when it changed.
        private void ServerPushTable()
        {
            // Sit, leave, act and tick all push; unchanged views are cut off here by the version
            // check.
            if (serverTable == null || serverTable.Version == tableSentVersion) return;
            tableSentVersion = serverTable.Version;
            byte[] bytes = Husk.Cards.TableView.ToBytes(serverTable);
            // The host receives no NotServer RPC, so its own screen is fed directly here.
            if (Husk.Cards.CardTable.Instance != null) Husk.Cards.CardTable.Instance.ShowFromServer(bytes);
            // The RPC is only sent once this object is spawned.
            if (IsSpawned) TableViewRpc(bytes);
        }

        [Rpc(SendTo.NotServer, InvokePermission = RpcInvokePermission.Server)]
        private void TableViewRpc(byte[] bytes)
        {
            if (Husk.Cards.CardTable.Instance != null) Husk.Cards.CardTable.Instance.ShowFromServer(bytes);
        }

        // Answered to one peer alone — the table as it stands.
        [Rpc(SendTo.SpecifiedInParams, InvokePermission = RpcInvokePermission.Server)]
        private void TableViewToRpc(byte[] bytes, RpcParams rpcParams)
        {
            if (Husk.Cards.CardTable.Instance != null) Husk.Cards.CardTable.Instance.ShowFromServer(bytes);
        }

        // A player who drops out gives up their seat.
        private void ServerTablePlayerLeft(ulong clientId)
        {
            // Only a seated player's departure touches the table.
            if (serverTable != null && serverTable.IsSeated(clientId)) ServerLeaveTable(clientId);
        }

        // Whoever is still seated gets their table money (won or lost) in the run's tally.
        private void ServerTableIntoTally()
        {
            if (serverTable == null) return;
            var tally = TallyNow();
            foreach (ulong id in serverTable.Players) tally.Gambled(id, serverTable.WinningsOf(id));
        }

        // --------------------------------------------------------------------------------------------
        //  Trading — player to player: one asks, the other accepts, and the ledger opens for both. Each
        //  puts up things from their bag, both agree on the same revision, and it swaps. Either can
        //  cancel at any time.
        // --------------------------------------------------------------------------------------------

        public void AskToTrade(ulong to) => TradeAskRpc(to);

        public void AskToAcceptTrade(ulong from) => TradeAcceptInviteRpc(from);

        public void SendTradeOffer(int[] packIndices, int[] bottleIndices, int[] otherSlots = null)
            => TradeOfferRpc(packIndices, bottleIndices, otherSlots ?? new int[0]);

        public void SendTradeAccept(bool accept, int revision = -1) => TradeAcceptRpc(accept, revision);

        public void SendTradeCancel() => TradeCancelRpc();

        private TradeDeal DealOf(ulong id)
        {
            // A player is in at most one deal, since CanTrade refuses anyone already in one.
            foreach (var d in deals) if (d.a == id || d.b == id) return d;
            return null;
        }

        // A party to trade is someone up and not already in a deal.
        private bool CanTrade(ulong id)
        {
            var p = rules != null ? rules.Find(id) : null;
            // Without rules, no one can trade.
            return p != null && p.state == RunPlayerState.Up && DealOf(id) == null;
        }

        [Rpc(SendTo.Server)]
        private void TradeAskRpc(ulong to, RpcParams rpcParams = default)
        {
            ulong from = rpcParams.Receive.SenderClientId;
            if (from == to || Outcome.Value != RunOutcome.None || !CanTrade(from) || !CanTrade(to)) return;
            if (TooSoon(from, Ask.Trade, 2f)) return;
            var f = NetPlayer.Of(from); var t = NetPlayer.Of(to);
            // Trade reach gets 1 unit of slack over the tuned value.
            if (f == null || t == null || Vector3.Distance(f.transform.position, t.transform.position) > tuning.tradeReach + 1f) return;  // stand by them first
            // Each asker keeps at most one open invite, and invites older than 15 s are pruned.
            // The accept window below is only 12 s, so an invite between 12 and 15 s old is still
            // in the list but can no longer be accepted.
            invites.RemoveAll(i => i.from == from || Time.time - i.at > 15f);
            invites.Add(new TradeInvite { from = from, to = to, at = Time.time });
            TradeInvitedRpc(from, NameOf(from), RpcTarget.Single(to, RpcTargetUse.Temp));
        }

        [Rpc(SendTo.Server)]
        private void TradeAcceptInviteRpc(ulong from, RpcParams rpcParams = default)
        {
            ulong to = rpcParams.Receive.SenderClientId;
            // The invite has to match both sides and be at most 12 s old.
            var invite = invites.Find(i => i.from == from && i.to == to && Time.time - i.at <= 12f);
            if (invite == null) return;
            // The invite is used up before opening. ServerOpenTrade checks both players again,
            // because either may have changed state or entered a deal while it waited.
            invites.Remove(invite);
            ServerOpenTrade(from, to);
        }

        // Open the ledger for both — each side is told who it trades with.
        private bool ServerOpenTrade(ulong from, ulong to)
        {
            if (!CanTrade(from) || !CanTrade(to)) return false;
            deals.Add(new TradeDeal { a = from, b = to });
            if (Connected(from)) TradeOpenRpc(to, NameOf(to), RpcTarget.Single(from, RpcTargetUse.Temp));
            if (Connected(to)) TradeOpenRpc(from, NameOf(from), RpcTarget.Single(to, RpcTargetUse.Temp));
            return true;
        }

        [Rpc(SendTo.Server)]
        private void TradeOfferRpc(int[] packIndices, int[] bottleIndices, int[] otherSlots, RpcParams rpcParams = default)
            => ServerOffer(rpcParams.Receive.SenderClientId, packIndices, bottleIndices, otherSlots);

        // Put up what the trader picked: pack items by their index, bottle items by theirs, and any other
        // cell by the head of the stack on it, if that kind is tradable.
        // Any change to what's up clears both sides' agreement.
        private void ServerOffer(ulong who, int[] packIndices, int[] bottleIndices, int[] otherSlots = null)
        {
            TradeDeal deal = DealOf(who);
            otherSlots = otherSlots ?? new int[0];
            // Null other slots count as empty. Lists longer than 64 are refused whole.
            if (deal == null || packIndices == null || bottleIndices == null || packIndices.Length > 64 || bottleIndices.Length > 64 || otherSlots.Length > 64) return;
            var bag = ServerBagOf(who); var stash = new ComfortStash(bag);
            var slots = new List<int>(); var things = new List<BagThing>();
            foreach (int ix in packIndices)
            {
                int slot = stash.PackSlot(ix);
                // A slot named twice, in one list or across lists, is offered only once.
                if (slot >= 0 && !slots.Contains(slot)) { slots.Add(slot); things.Add(bag[slot]); }
            }
            foreach (int ix in bottleIndices)
            {
                int slot = stash.BottleSlot(ix);
                if (slot >= 0 && !slots.Contains(slot)) { slots.Add(slot); things.Add(bag[slot]); }
            }
            foreach (int cell in otherSlots)
            {
                // A cell counts through the head slot of the stack lying on it, so two cells of
                // one stack name the same item.
                int slot = bag.HeadOf(cell);
                if (slot >= 0 && !slots.Contains(slot) && Tradable(bag[slot].kind)) { slots.Add(slot); things.Add(bag[slot]); }
            }
            // The new pick replaces that side's whole offer, and nothing is appended.
            if (who == deal.a) { deal.slotsA = slots; deal.thingsA = things; } else { deal.slotsB = slots; deal.thingsB = things; }
            // Every offer clears both agreements and moves the revision on, even one that repeats
            // the last.
            deal.acceptA = deal.acceptB = false;
            deal.revision++;
            SendTradeState(deal);
        }

        [Rpc(SendTo.Server)]
        private void TradeAcceptRpc(bool accept, int revision, RpcParams rpcParams = default)
            => ServerAcceptTrade(rpcParams.Receive.SenderClientId, accept, revision);
    }
}
