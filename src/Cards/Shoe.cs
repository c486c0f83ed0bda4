using System;
using System.Collections.Generic;

namespace Husk.Cards
{
    /// <summary>
    /// The cards: <c>decks</c> packs of fifty-two shuffled together, dealt from the top,
    /// reshuffled when the cut card comes out. Shuffling only ever reorders the same cards.
    /// </summary>
    public class Shoe
    {
        readonly List<byte> cards = new List<byte>();
        readonly Random random;
        int next;     // the next card to leave the shoe
        public int Decks { get; }
        public float Penetration { get; }
        public int Shuffles { get; private set; }

        public Shoe(int decks, int seed, float penetration = 0.75f)
        {
            // Always at least one deck.
            Decks = Math.Max(1, decks);
            // Penetration is held between 0.2 and 0.95, so the cut card never falls at the very
            // start or the very end.
            Penetration = Math.Min(0.95f, Math.Max(0.2f, penetration));
            // The same seed gives the same sequence of shuffles.
            random = new Random(seed);
            for (int d = 0; d < Decks; d++)
                for (int c = 0; c < Card.InADeck; c++) cards.Add((byte)c);
            Shuffle();
        }

        public int Count => cards.Count;            // 52 x decks
        public int Left => cards.Count - next;
        public int Dealt => next;

        /// <summary>True once the cut card has come out: shuffle before the next hand.</summary>
        public bool NeedsShuffle => next >= cards.Count * Penetration;

        public void Shuffle()
        {
            // Fisher–Yates: each card swaps with one at or below it, so only the order changes.
            for (int i = cards.Count - 1; i > 0; i--)
            {
                int j = random.Next(i + 1);
                byte t = cards[i]; cards[i] = cards[j]; cards[j] = t;
            }
            next = 0;
            Shuffles++;
        }

        /// <summary>The next card. If none are left (it should not happen: reshuffle when
        /// <see cref="NeedsShuffle"/>), the shoe is shuffled and dealing carries on.</summary>
        public byte Draw()
        {
            if (next >= cards.Count) Shuffle();
            return cards[next++];
        }

        /// <summary>Put these cards next, in this order (drawing for a test or a trick).</summary>
        public void StackNext(params byte[] top)
        {
            for (int i = 0; i < top.Length; i++)
            {
                int at = next + i;
                if (at >= cards.Count) break;
                // The search starts at the undealt part, so cards stacked earlier in this call are
                // not pulled back. Otherwise the card is taken from those already dealt.
                int found = cards.IndexOf(top[i], at);
                if (found < 0) found = cards.IndexOf(top[i]);
                if (found < 0) continue;          // more of that card than the shoe holds
                byte t = cards[at]; cards[at] = cards[found]; cards[found] = t;
            }
        }

        /// <summary>How many of this card the shoe holds (a test: every card is here exactly once).</summary>
        public int CountOf(byte card)
        {
            int n = 0;
            foreach (var c in cards) if (c == card) n++;
            return n;
        }
    }
}
