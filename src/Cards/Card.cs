using System.Collections.Generic;
using UnityEngine;

namespace Husk.Cards
{
    /// <summary>
    /// A card, as the table sends it: one byte, 0 to 51. Rank-1-of-13 by suit, so a card is never
    /// anything but a card and a game cannot receive a card that is not one.
    /// </summary>
    public static class Card
    {
        public enum Suits { Spades, Hearts, Diamonds, Clubs }
        /// <summary>
        /// Both markers lie outside 0 to 51, so IsAce and IsTen are false for them, and Hand.Total
        /// skips them.
        /// </summary>
        public const byte Hidden = 254;
        public const byte None = 255;
        public const int InADeck = 52;

        /// <summary>1 (ace) to 13 (king).</summary>
        public static int Rank(byte card) => card % 13 + 1;
        /// <summary>
        /// Thirteen cards per suit in enum order. Example: 13 is rank 1 (an ace) of Hearts, and
        /// Of(1, Hearts) gives 13 back.
        /// </summary>
        public static Suits Suit(byte card) => (Suits)(card / 13 % 4);
        public static byte Of(int rank, Suits suit) => (byte)((int)suit * 13 + (rank - 1));

        /// <summary>Faces count 10; the ace's 1 or 11 is the hand's to decide.</summary>
        public static int Points(byte card)
        {
            var r = Rank(card);
            // Jacks, queens and kings (11 to 13) all count 10.
            return r >= 10 ? 10 : r;
        }

        public static bool IsAce(byte card) => card < InADeck && Rank(card) == 1;
        public static bool IsTen(byte card) => card < InADeck && Rank(card) >= 10;
        public static bool IsRed(byte card) => Suit(card) == Suits.Hearts || Suit(card) == Suits.Diamonds;

        public static string RankName(byte card)
        {
            var r = Rank(card);
            return r == 1 ? "A" : r == 11 ? "J" : r == 12 ? "Q" : r == 13 ? "K" : r.ToString();
        }

        /// <summary>"KH", "2S": the card on the board and in the log.</summary>
        public static string Short(byte card)
        {
            if (card == Hidden) return "?";
            if (card >= InADeck) return "-";
            // The letters follow the Suits order, so the index of a card's suit picks its letter.
            return RankName(card) + "SHDC"[(int)Suit(card)];
        }
    }

    /// <summary>A hand's arithmetic: aces count 1 or 11, the highest total that is not over 21.</summary>
    public static class Hand
    {
        public static int Total(IReadOnlyList<byte> cards) => Total(cards, out _);

        /// <summary>
        /// The hand's total; <paramref name="soft"/> says whether an ace counts 11 in it (only when that
        /// does not take the total over 21).
        /// </summary>
        public static int Total(IReadOnlyList<byte> cards, out bool soft)
        {
            // Every ace counts 1 at first; Hidden and None add nothing, so a hidden hole card
            // leaves only the shown card's total.
            var total = 0;
            var aces = false;
            for (var i = 0; i < cards.Count; i++)
            {
                var c = cards[i];
                if (c >= Card.InADeck) continue;
                total += Card.Points(c);
                if (Card.IsAce(c)) aces = true;
            }
            // Only one ace can ever count 11. Example: A A 9 is 11 + 10 = 21, soft; A 9 5 would be
            // 25, so it stays a hard 15.
            soft = aces && total + 10 <= 21;
            return soft ? total + 10 : total;
        }

        public static bool IsSoft(IReadOnlyList<byte> cards)
        {
            Total(cards, out var soft);
            return soft;
        }

        public static bool IsBust(IReadOnlyList<byte> cards) => Total(cards) > 21;

        /// <summary>
        /// Ace and a ten, first deal only: after a split it is 21, and pays as 21.
        /// </summary>
        public static bool IsBlackjack(IReadOnlyList<byte> cards, bool fromSplit = false)
        {
            // Exactly two cards making 21, and only when not from a split.
            return !fromSplit && cards.Count == 2 && Total(cards) == 21;
        }

        public static string Show(IReadOnlyList<byte> cards)
        {
            var parts = new string[cards.Count];
            for (var i = 0; i < cards.Count; i++) parts[i] = Card.Short(cards[i]);
            return string.Join(" ", parts);
        }
    }
}
