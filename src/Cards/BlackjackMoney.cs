using System;
using Husk.Core;
using Husk.Net;
using UnityEngine;

namespace Husk.Cards
{

    /// <summary>
    /// What YOUR blackjack has amounted to at the table.
    /// </summary>
    public struct BlackjackFeats
    {
        public bool dealtBlackjack;
        public bool wonDoubled;
        public bool highRoller;
        public bool lostItAll;

        /// <summary>A balance this large, in cents: $1,000.</summary>
        public const int HighRollerCents = 100_000;

        /// <summary>
        /// What you have done at the table you are sitting at, from the view you just
        /// got.
        /// </summary>
        public static BlackjackFeats From(TableView view, ulong me)
        {
            var f = new BlackjackFeats();
            // The seat is -1 when there is no view or we are not seated, and then every feat is
            // false.
            int seat = view?.SeatOf(me) ?? -1;
            if (seat < 0) return f;

            TableView.SeatView s = view.Seats[seat];
            foreach (TableView.HandView h in s.Hands)
            {
                // A hand that split is a pair, not a deal.
                if (!h.FromSplit && h.Cards.Count == 2 && h.Cards[0] != Card.Hidden && h.Total == 21)
                    f.dealtBlackjack = true;
                if (h.Doubled && h.Result == HandResult.Win)
                    f.wonDoubled = true;
            }
            // 100,000 cents is $1,000.
            f.highRoller = s.Balance >= HighRollerCents;
            // Only while the results are on the table does `LastNet` tell what this hand just did.
            f.lostItAll = view.Phase == TablePhase.Results && s.InHand && s.Balance == 0 && s.LastNet < 0;
            return f;
        }

        /// <summary>
        /// Feats from several views are combined, so a feat seen once stays set.
        /// </summary>
        public BlackjackFeats Or(BlackjackFeats o) => new BlackjackFeats
        {
            dealtBlackjack = dealtBlackjack || o.dealtBlackjack,
            wonDoubled = wonDoubled || o.wonDoubled,
            highRoller = highRoller || o.highRoller,
            lostItAll = lostItAll || o.lostItAll,
        };
    }

    /// <summary>
    /// Your chips. They outlast one round of this and are yours to keep.
    /// </summary>
    public static class BlackjackMoney
    {
        /// <summary>What an escaped run adds to the purse, in cents.</summary>
        public const int WinBonusCents = 50_000;

        /// <summary>
        /// 100,000,000 cents is $1,000,000, well inside the range of an int.
        /// </summary>
        const int Ceiling = 100_000_000;

        static string Key => GameSettings.StorePrefix + "cards.balance";

        /// <summary>Written the first time this player's balance is ever set.</summary>
        static string SeenKey => GameSettings.StorePrefix + "cards.started";

        /// <summary>
        /// The purse in cents: the starting money until a balance was ever set, and the
        /// stored balance clamped to what a purse can hold after that.
        /// </summary>
        public static int Balance
        {
            // Until SeenKey is set, any stored balance is ignored and the starting money is
            // returned.
            get => PlayerPrefs.GetInt(SeenKey, 0) == 0
                ? Starting
                : Mathf.Clamp(PlayerPrefs.GetInt(Key, Starting), 0, Ceiling);
            set
            {
                int v = Mathf.Clamp(value, 0, Ceiling);
                // SeenKey is set before the equality check, so assigning the starting amount still
                // marks the purse as started.
                PlayerPrefs.SetInt(SeenKey, 1);
                // A default of -1 can never equal a clamped value, so the first write is always
                // stored.
                if (PlayerPrefs.GetInt(Key, -1) == v) return;
                PlayerPrefs.SetInt(Key, v);
                PlayerPrefs.Save();
            }
        }

        /// <summary>
        /// Whole units are turned into cents: 500 becomes 50,000.
        /// </summary>
        static int Starting => BlackjackTuning.Load().startingMoney * 100;

        /// <summary>True once there is a purse that means anything.</summary>
        public static bool EverPlayed => PlayerPrefs.GetInt(SeenKey, 0) != 0;

        /// <summary>
        /// The cash bonus this run earns you, or 0. Only a run you PLAYED and ESCAPED, and
        /// never a debug run.
        /// </summary>
        public static int WinBonusFor(RunSummary summary, ulong me, bool debugUsed)
        {
            if (summary == null || debugUsed) return 0;
            foreach (RunSummary.Line l in summary.Lines)
                if (l.id == me)
                    return l.end == RunSummary.End.Escaped ? WinBonusCents : 0;
            return 0;
        }

        /// <summary>The run the bonus was last given for, so that re-showing the screen does not re-pay it.</summary>
        public static RunSummary BonusSummary { get; private set; }

        /// <summary>The bonus last given out.</summary>
        public static int BonusGiven { get; private set; }

        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            // Two plays in one session must not share a reference.
            BonusSummary = null;
            BonusGiven = 0;
        }

        /// <returns>What was added to the purse, or 0.</returns>
        public static int GiveWinBonus(RunSummary summary, ulong me, bool debugUsed)
        {
            // The check is by reference, so showing the same summary object again pays nothing.
            if (summary == null || summary == BonusSummary) return 0;
            int bonus = WinBonusFor(summary, me, debugUsed);
            // The summary is recorded even when the bonus is 0, so it is not worked out again.
            BonusSummary = summary;
            BonusGiven = bonus;
            if (bonus > 0)
                // Added as a long so the sum cannot overflow before it is clamped.
                Balance = (int)Math.Min((long)Balance + bonus, Ceiling);
            return bonus;
        }

        /// <summary>Puts the purse back at the starting money the next time this player is asked.</summary>
        public static void Forget()
        {
            PlayerPrefs.DeleteKey(Key);
            // Or the purse would still count as started.
            PlayerPrefs.DeleteKey(SeenKey);
        }
    }

    /// <summary>
    /// The rules of blackjack as this game plays them.
    /// </summary>
    public static class BlackjackRules
    {
        /// <summary>The dealer draws below 17.</summary>
        public static bool DealerDraws(System.Collections.Generic.IReadOnlyList<byte> dealer) =>
            Hand.Total(dealer) < 17;

        /// <summary>
        /// What a hand pays back in TOTAL, bet included, and how it went. A blackjack pays
        /// 3-2; a push returns the bet.
        /// </summary>
        public static int Returned(System.Collections.Generic.IReadOnlyList<byte> hand, bool fromSplit,
            int bet, System.Collections.Generic.IReadOnlyList<byte> dealer, out HandResult result)
        {
            int total = Hand.Total(hand);
            int d = Hand.Total(dealer);
            bool blackjack = Hand.IsBlackjack(hand, fromSplit);
            bool dBlackjack = Hand.IsBlackjack(dealer, false);

            // A bust is checked first, so it loses even when the dealer also has blackjack.
            if (total > 21) { result = HandResult.Bust; return 0; }
            if (blackjack && dBlackjack) { result = HandResult.Push; return bet; }
            // Integer division rounds down. A bet of 1000 returns 2500, and a bet of 5 returns 5 +
            // 7 = 12.
            if (blackjack) { result = HandResult.Blackjack; return bet + bet * 3 / 2; }
            if (dBlackjack) { result = HandResult.Lose; return 0; }
            // A dealer bust or a higher total pays even money: a bet of 1000 returns 2000.
            if (d > 21 || total > d) { result = HandResult.Win; return bet * 2; }
            if (total == d) { result = HandResult.Push; return bet; }
            result = HandResult.Lose; return 0;
        }

        /// <summary>Insurance pays 2-1 when the dealer has what it was bought against.</summary>
        public static int InsuranceCost(int bet) => bet / 2;
        /// <summary>
        /// The return is the cost plus 2-1, so a cost of 500 returns 1500. The cost is bet / 2, so
        /// an odd bet of 5 costs 2.
        /// </summary>
        public static int InsuranceReturned(int cost, System.Collections.Generic.IReadOnlyList<byte> dealer) =>
            Hand.IsBlackjack(dealer, false) ? cost * 3 : 0;

        /// <summary>Only pairs of equal rank, only while the purse can cover it.</summary>
        public static bool CanSplit(System.Collections.Generic.IReadOnlyList<byte> hand, bool alreadySplit,
            int balance, int bet) =>
            !alreadySplit && hand.Count == 2 && hand[0] < Card.InADeck && hand[1] < Card.InADeck
                && Card.Rank(hand[0]) == Card.Rank(hand[1]) && balance >= bet;

        /// <summary>
        /// Doubling down: EXACTLY two cards under 21, never on split aces, and only while
        /// the purse can cover a second bet.
        /// </summary>
        public static bool CanDouble(System.Collections.Generic.IReadOnlyList<byte> hand,
            bool splitAces, int balance, int bet) =>
            !splitAces && hand.Count == 2 && Hand.Total(hand) < 21 && balance >= bet;

        /// <summary>The bank peeks its hole card only against an ace or a ten showing.</summary>
        public static bool DealerPeeks(byte upCard) =>
            Card.IsAce(upCard) || Card.IsTen(upCard);

        /// <summary>The stake is between the table's limits, its step, and what you have.</summary>
        public static bool BetAllowed(int bet, int balance, int min, int max, int step) =>
            bet >= min && bet <= max && step > 0 && bet % step == 0 && bet <= balance;

        /// <summary>
        /// What a wanted stake comes out as: clamped into the limits, worked down to the
        /// step, and never more than the purse. 0 means there is no stake at all.
        /// </summary>
        public static int ClampBet(int wanted, int balance, int min, int max, int step)
        {
            // When the purse cannot reach the minimum, or there is no valid step, there is no
            // stake at all.
            if (balance < min || step <= 0) return 0;
            // With balance 1234, step 100 and max 5000, affordable is 1200. A wanted 250 becomes
            // 200, and with a minimum of 500 it is raised to 500.
            int affordable = Math.Min(max, balance / step * step);
            int b = wanted / step * step;
            if (b < min) b = min;
            if (b > affordable) b = affordable;
            return b;
        }

        /// <summary>
        /// Money as it is written at this table, from cents: thousands-separated dollars,
        /// with the cents only when there are any.
        /// </summary>
        public static string Money(int cents)
        {
            string s = cents < 0 ? "-" : "";
            // A long keeps Math.Abs from overflowing on int.MinValue. -123456 gives "-$1,234.56",
            // 100000 gives "$1,000", and 105 gives "$1.05".
            long a = Math.Abs((long)cents);
            long dollars = a / 100, rest = a % 100;
            string d = dollars.ToString("#,0", System.Globalization.CultureInfo.InvariantCulture);
            return s + "$" + d + (rest != 0 ? "." + rest.ToString("00") : "");
        }
    }
}
