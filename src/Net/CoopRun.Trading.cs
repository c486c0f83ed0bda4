using System.Collections.Generic;
using Husk.Core;
using Husk.Creatures;
using Husk.Items;
using Husk.Player;
using Husk.UI;
using Texts = Husk.Core.Texts;
using Unity.Netcode;
using UnityEngine;

namespace Husk.Net
{
    /// <summary>
    /// The run, for the room, while it is real.
    ///
    /// The room is always one run: either we are playing it together, or I am
    /// playing it and there is nobody else. This object lives in both, as
    /// someone else's to read.
    /// </summary>
    public partial class CoopRun : NetworkBehaviour
    {
        // ══ Trading ════════════════════════════════════════════════════
        //
        // Two players with an offer between them. It happens that I am
        // carrying something you cannot reach, and there is someone here this
        // time who can.
        //
        // It is made of two halves that wait for each other, because it is
        // trading and not giving: a trade can be looked at before it happens,
        // and taken back, and agreed to twice, and refused.
        //
        // Slots and not things: you offer the thing that is in your hand, not
        // something that looks like it.

        /// <summary>Say yes or no to the deal as it stands, and if it was yes say what it was.</summary>
        void ServerAcceptTrade(ulong who, bool accept, int revision = -1)
        {
            TradeDeal d = DealOf(who);
            if (d == null) return;

            // A hand was dealt while this one was reaching. Not into it: the
            // reply to the old deal has nothing under it any more.
            if (accept && revision >= 0 && revision != d.revision)
            {
                SendTradeState(d);
                return;
            }

            if (who == d.a) d.acceptA = accept; else d.acceptB = accept;

            // Nobody has agreed, or one hand agreed and then let go. Say where
            // things stand and wait.
            if (!d.acceptA || !d.acceptB)
            {
                SendTradeState(d);
                return;
            }

            // Both agreed to the same thing. Take the deal off and make the swap.
            deals.Remove(d);

            // The deal is already off the list, so a failed swap cannot be accepted again. Both
            // sides are told, and must start a new trade.
            if (!ServerSwap(d))
            {
                foreach (ulong id in new ulong[] { d.a, d.b })
                    if (Connected(id))
                        TradeClosedRpc("The trade fell through: something was not there any more, or a bag was too full.",
                            RpcTarget.Single(id, RpcTargetUse.Temp));
                // ServerSwap changes nothing when it fails, so this resends the bags as the server
                // holds them, in case a client's view has drifted.
                ServerSyncBag(d.a);
                ServerSyncBag(d.b);
                return;
            }

            // Each side is told how many things it received: a gets the count of b's offer, and b
            // gets the count of a's.
            if (Connected(d.a)) TradeDoneRpc(d.thingsB.Count, RpcTarget.Single(d.a, RpcTargetUse.Temp));
            if (Connected(d.b)) TradeDoneRpc(d.thingsA.Count, RpcTarget.Single(d.b, RpcTargetUse.Temp));
        }

        /// <summary>
        /// Exchange the things, if they are still there and both bags have the
        /// room, or do nothing at all. Nothing is taken that has nowhere to go.
        /// </summary>
        bool ServerSwap(TradeDeal d)
        {
            Bag a = ServerBagOf(d.a), b = ServerBagOf(d.b);

            if (!StillThere(a, d.slotsA, d.thingsA) || !StillThere(b, d.slotsB, d.thingsB)) return false;

            // Each bag has to be able to take what the other is sending, and it
            // is measured against what is leaving it too, because one of the
            // two bags is often the one that has the room because of what it
            // is about to give.
            if (a.FreeSpaces + Spaces(d.thingsA) < Spaces(d.thingsB) ||
                b.FreeSpaces + Spaces(d.thingsB) < Spaces(d.thingsA)) return false;

            // Remove both first so that giving thing one of yours to me does
            // not also fill the hole you are about to fill with mine.
            List<BagThing> fromA = new List<BagThing>(), fromB = new List<BagThing>();
            foreach (int i in d.slotsA) fromA.Add(a.Take(i));
            foreach (int i in d.slotsB) fromB.Add(b.Take(i));

            foreach (BagThing t in fromB) a.Add(t);
            foreach (BagThing t in fromA) b.Add(t);

            // Each call gets the receiving player and the things that player was given, not what
            // they gave.
            ServerLoganGiven(d.a, fromB);
            ServerLoganGiven(d.b, fromA);

            ServerSyncBag(d.a);
            ServerSyncBag(d.b);
            return true;
        }

        /// <summary>What a trade is allowed to contain: things that can be put into a bag and said as things.</summary>
        public static bool Tradable(ThingKind kind)
        {
            return kind != ThingKind.None && kind != ThingKind.Radio;
        }

        static bool StillThere(Bag bag, List<int> slots, List<BagThing> things)
        {
            for (int i = 0; i < slots.Count; i++)
            {
                BagThing now = bag[slots[i]];
                // Slots and things are parallel lists. Kind and sub must match exactly, but amount
                // is a float, so it only has to be approximately the same.
                if (now.kind != things[i].kind || now.sub != things[i].sub || !Mathf.Approximately(now.amount, things[i].amount))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// For the room check above: if a has 1 free space, gives away two things of 1 space each
        /// and receives three, then 1 + 2 = 3 is not less than 3, so the swap goes ahead.
        /// </summary>
        static int Spaces(List<BagThing> things)
        {
            int n = 0;
            foreach (BagThing t in things) n += Bag.SpacesFor(t.kind);
            return n;
        }

        /// <summary>The sender walks away from whatever trade it is in.</summary>
        [Rpc(SendTo.Server)]
        void TradeCancelRpc(RpcParams rpcParams = default)
        {
            // The id comes from the rpc sender, so a client can only cancel its own trades.
            ServerEndTradesOf(rpcParams.Receive.SenderClientId);
        }

        /// <summary>Everything the leaver had on foot, on either side.</summary>
        void ServerEndTradesOf(ulong id)
        {
            // Invites sent and received are cleared even when there is no deal to end.
            invites.RemoveAll(i => i.from == id || i.to == id);
            TradeDeal d = DealOf(id);
            if (d == null) return;
            deals.Remove(d);
            foreach (ulong x in new ulong[] { d.a, d.b })
                if (Connected(x))
                    TradeClosedRpc(id == x ? "" : Texts.Pack("{0} ended the trade.", NameOf(id)), RpcTarget.Single(x, RpcTargetUse.Temp));
        }

        /// <summary>A player who is no longer playing ends the trades they are in; deals that can no longer be done are not left sitting.</summary>
        void ServerWatchTrades()
        {
            if (deals.Count == 0) return;
            // This loops over a copy, because ServerEndTradesOf removes deals from the list while
            // the loop runs.
            foreach (TradeDeal d in new List<TradeDeal>(deals))
            {
                RunRules.Player a = rules.Find(d.a), b = rules.Find(d.b);
                // Any state other than the default counts as no longer playing. If both sides are
                // gone, ending a's trades already removes the deal.
                if (a == null || a.state != default) ServerEndTradesOf(d.a);
                else if (b == null || b.state != default) ServerEndTradesOf(d.b);
            }
        }

        void SendTradeState(TradeDeal d)
        {
            byte[] kindsB, kindsA;
            int[] subsB, subsA;
            float[] amountsB, amountsA;
            // Each of you is shown the other's half of it.
            Offer(d.thingsB, out kindsB, out subsB, out amountsB);
            Offer(d.thingsA, out kindsA, out subsA, out amountsA);

            if (Connected(d.a))
                TradeStateRpc(kindsB, subsB, amountsB, d.acceptA, d.acceptB, d.revision, RpcTarget.Single(d.a, RpcTargetUse.Temp));
            if (Connected(d.b))
                TradeStateRpc(kindsA, subsA, amountsA, d.acceptB, d.acceptA, d.revision, RpcTarget.Single(d.b, RpcTargetUse.Temp));
        }

        static void Offer(List<BagThing> things, out byte[] kinds, out int[] subs, out float[] amounts)
        {
            // The three arrays always have the same length and order. The kind is sent as a byte,
            // so it has to fit in one.
            kinds = new byte[things.Count]; subs = new int[things.Count]; amounts = new float[things.Count];
            for (int i = 0; i < things.Count; i++)
            {
                kinds[i] = (byte)things[i].kind; subs[i] = things[i].sub; amounts[i] = things[i].amount;
            }
        }

        /// <summary>An offer, from somebody in this room.</summary>
        [Rpc(SendTo.SpecifiedInParams, InvokePermission = RpcInvokePermission.Server)]
        void TradeInvitedRpc(ulong from, string name, RpcParams rpcParams)
        {
            ComfortKeys.Invited(from, name);
        }

        /// <summary>Open, with the other one's name attached.</summary>
        [Rpc(SendTo.SpecifiedInParams, InvokePermission = RpcInvokePermission.Server)]
        void TradeOpenRpc(ulong other, string name, RpcParams rpcParams)
        {
            // The game is paused while the trade screen is open.
            if (GameManager.Instance != null) GameManager.Instance.Pause();
            TradeScreen.Open(other, name);
        }

        /// <summary>What is on offer, and whether each of you has agreed to it.</summary>
        [Rpc(SendTo.SpecifiedInParams, InvokePermission = RpcInvokePermission.Server)]
        void TradeStateRpc(byte[] kinds, int[] subs, float[] amounts, bool iAccepted, bool theyAccepted, int revision, RpcParams rpcParams)
        {
            TradeScreen.ShowThings(kinds, subs, amounts, iAccepted, theyAccepted, revision);
        }

        [Rpc(SendTo.SpecifiedInParams, InvokePermission = RpcInvokePermission.Server)]
        void TradeDoneRpc(int got, RpcParams rpcParams)
        {
            TradeScreen.DoneOnServer(got);
        }

        [Rpc(SendTo.SpecifiedInParams, InvokePermission = RpcInvokePermission.Server)]
        void TradeClosedRpc(string why, RpcParams rpcParams)
        {
            TradeScreen.Closed(why);
        }

        // ── For the tests ──────────────────────────────────────────────
        /// <summary>Open a deal between two bodies, as if they had both agreed.</summary>
        public bool ServerOpenTradeForTests(ulong a, ulong b) { return ServerOpenTrade(a, b); }
        /// <summary>Put a thing of their own on the shelf.</summary>
        public void ServerOfferForTests(ulong who, int[] packIndices, int[] bottleIndices, int[] otherSlots = null)
        {
            ServerOffer(who, packIndices, bottleIndices, otherSlots);
        }
        /// <summary>Agree to it; if the other side has too, the swap is made.</summary>
        public void ServerAcceptForTests(ulong who) { ServerAcceptTrade(who, true); }
        public void ServerAcceptForTests(ulong who, int revision) { ServerAcceptTrade(who, true, revision); }
        /// <summary>
        /// Returns -1 when the player is in no deal, which is also the value that skips the
        /// revision check.
        /// </summary>
        public int ServerTradeRevisionForTests(ulong who) { var d = DealOf(who); return d == null ? -1 : d.revision; }
        /// <summary>Is he still in a deal, after the server has run?</summary>
        public bool ServerIsTrading(ulong who) { return DealOf(who) != null; }

        // ── Willie ───────────────────────────────────────────
        //
        // The server decides. WillieNet is the truth, and the rpcs below carry
        // the dog's tricks and effects to the bodies that show them.

        /// <summary>Set from the server, wherever it happened. Only changes the value when it differs.</summary>
        public void ServerSetWillie(WillieNet now)
        {
            // Calls before spawn or on a client are ignored without notice.
            if (!IsSpawned || !IsServer) return;
            if (!Willie.Value.Equals(now)) Willie.Value = now;
        }

        public void ServerWillieTrick(byte trick, ulong target, Vector3 point, float landsIn)
        {
            if (!IsSpawned || !IsServer) return;
            WillieTrickRpc(trick, target, point, landsIn);
        }

        /// <summary>
        /// NotServer leaves out the host, so a host's own screen never runs this.
        /// </summary>
        [Rpc(SendTo.NotServer, InvokePermission = RpcInvokePermission.Server)]
        void WillieTrickRpc(byte trick, ulong target, Vector3 point, float landsIn)
        {
            WillieCreature w = WillieCreature.Instance;
            if (w != null) w.ShowTrick((WillieTrick)trick, target, point, landsIn);
        }

        public void ServerWillieEffect(ulong clientId, byte effect)
        {
            if (!IsSpawned || !IsServer) return;
            WillieEffectRpc(effect, RpcTarget.Single(clientId, RpcTargetUse.Temp));
        }

        /// <summary>One body's own dog, on the screen that body has.</summary>
        [Rpc(SendTo.SpecifiedInParams, InvokePermission = RpcInvokePermission.Server)]
        void WillieEffectRpc(byte effect, RpcParams rpcParams)
        {
            WillieEffects.OnMe((WillieEffect)effect);
        }

        /// <summary>Tell the server that this body took the whistle.</summary>
        public void TakeWillieWhistle()
        {
            // Before spawn, taking the whistle is not reported to the server.
            if (!IsSpawned) return;
            TakeWhistleRpc();
        }

        [Rpc(SendTo.Server)]
        void TakeWhistleRpc(RpcParams rpcParams = default)
        {
            WillieCreature w = WillieCreature.Instance;
            // The player who took the whistle is the rpc sender, not an argument the client chose.
            if (w != null) w.ServerWhistleTaken(rpcParams.Receive.SenderClientId);
        }
    }
}
