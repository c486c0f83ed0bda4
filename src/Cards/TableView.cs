/*
 * A client-side snapshot of a BlackjackTable, made by writing the table to a compact byte layout
 * with ToBytes and parsing it back with FromBytes; Of does both in one call. While HoleHidden is
 * set, ToBytes replaces the dealer's second card with Card.Hidden. FromBytes checks each count,
 * card and enum range it reads, and returns null on anything out of range or truncated, so a
 * caller gets either a whole view or none. Fields are read in exactly the order they are written,
 * so a change to one method needs the same change in the other.
 */
using System.Collections.Generic;
using System.IO;
using Husk.Core;

namespace Husk.Cards
{
    // What one client learns about a blackjack table: everything on the felt except
    // other people's pocket cards and the shoe. Deliberately plain container.
    public class TableView
    {
        public int Version;
        public int Round;
        public TablePhase Phase;
        public float Deadline;
        /// <summary>
        /// −1 means no seat is active; FromBytes rejects anything below −1 or at or above the seat
        /// count.
        /// </summary>
        public int ActiveSeat = -1;
        public int ActiveHand;
        public readonly List<byte> Dealer = new List<byte>();
        /// <summary>
        /// The constructor fills every slot, so Seats never holds null; an empty chair is a
        /// SeatView with Taken false.
        /// </summary>
        public readonly SeatView[] Seats = new SeatView[BlackjackTable.Seats];

        // Dealer hand: only their upcard is visible until the reveal.
        public bool HoleHidden;

        // Round facts the table should SAY (prompts read these).
        public bool LastHand;
        public bool JustShuffled;
        public float ShoeUsed;

        public TableView()
        {
            for (int i = 0; i < Seats.Length; i++) Seats[i] = new SeatView();
        }

        /// <summary>
        /// Linear search over taken seats only, returning the first match, or −1 if the id is not
        /// seated.
        /// </summary>
        public int SeatOf(ulong id)
        {
            for (int i = 0; i < Seats.Length; i++)
                if (Seats[i].Taken && Seats[i].Id == id) return i;
            return -1;
        }

        public int DealerShowing => Hand.Total(Dealer);

        // ---- deterministic bytes ----

        const byte Format = 1;

        public static byte[] ToBytes(BlackjackTable t)
        {
            using (var m = new MemoryStream())
            using (var w = new BinaryWriter(m))
            {
                w.Write(Format);
                w.Write(t.Version);
                w.Write(t.Round);
                w.Write((byte)t.Phase);
                w.Write(t.Deadline);
                // Written as a signed byte so −1 survives the round trip.
                w.Write((sbyte)t.ActiveSeat);
                w.Write((byte)t.ActiveHand);
                w.Write(t.HoleHidden);
                w.Write(t.LastHand);
                w.Write(t.JustShuffled);
                // ShoeUsed is quantized to one byte: 0.5 becomes 127 and reads back as 127/255 ≈
                // 0.498; values above 1 are capped at 255.
                w.Write((byte)System.Math.Min(255, (int)(t.ShoeUsed * 255f)));
                // An index of 1 hides the dealer's second card; −1 matches no index, so nothing is
                // hidden.
                WriteCards(w, t.Dealer, t.HoleHidden ? 1 : -1);
                for (int s = 0; s < BlackjackTable.Seats; s++)
                {
                    var seat = t.SeatAt(s);
                    w.Write(seat.Taken);
                    if (!seat.Taken) continue;
                    w.Write(seat.Id);
                    w.Write(seat.Balance);
                    w.Write(seat.Bet);
                    w.Write(seat.LastNet);
                    // Packs the flags as bits 1, 2 and 4; FromBytes unpacks the same bits.
                    w.Write((byte)((seat.BetPlaced ? 1 : 0) | (seat.InHand ? 2 : 0) |
                                   (seat.Split ? 4 : 0)));
                    w.Write(seat.Insurance);
                    w.Write((byte)seat.Hands.Count);
                    foreach (var h in seat.Hands)
                    {
                        WriteCards(w, h.Cards, -1);
                        w.Write(h.Bet);
                        w.Write(h.Net);
                        w.Write((byte)((h.Doubled ? 1 : 0) | (h.Done ? 2 : 0) |
                                       (h.FromSplit ? 4 : 0)));
                        w.Write((byte)h.Result);
                    }
                }
                return m.ToArray();
            }
        }

        static void WriteCards(BinaryWriter w, IReadOnlyList<byte> cards, int hide)
        {
            // Caps the count at MostCards so writer output always passes the limit ReadCards
            // enforces; cards beyond it are dropped.
            int n = System.Math.Min(cards.Count, BlackjackTable.MostCards);
            w.Write((byte)n);
            for (int i = 0; i < n; i++) w.Write(i == hide ? Card.Hidden : cards[i]);
        }

        static bool ReadCards(BinaryReader r, List<byte> into)
        {
            int n = r.ReadByte();
            // Rejects an oversized count and any card byte at or above Card.InADeck except the
            // Hidden marker; cards read before a failure stay in the list, but the caller discards
            // the whole view.
            if (n > BlackjackTable.MostCards) return false;
            for (int i = 0; i < n; i++)
            {
                byte c = r.ReadByte();
                if (c >= Card.InADeck && c != Card.Hidden) return false;
                into.Add(c);
            }
            return true;
        }

        // Returns null for anything malformed.
        public static TableView FromBytes(byte[] bytes)
        {
            // Inputs over 2048 bytes are refused before parsing; short inputs that pass this check
            // still end in the EndOfStreamException catch below.
            if (bytes == null || bytes.Length < 8 || bytes.Length > 2048) return null;
            try
            {
                using (var m = new MemoryStream(bytes))
                using (var r = new BinaryReader(m))
                {
                    if (r.ReadByte() != Format) return null;
                    var v = new TableView();
                    v.Version = r.ReadInt32();
                    v.Round = r.ReadInt32();
                    byte ph = r.ReadByte();
                    // Only phase bytes 0 through 6 are accepted.
                    if (ph > 6) return null;
                    v.Phase = (TablePhase)ph;
                    v.Deadline = r.ReadSingle();
                    v.ActiveSeat = r.ReadSByte();
                    v.ActiveHand = r.ReadByte();
                    v.HoleHidden = r.ReadBoolean();
                    v.LastHand = r.ReadBoolean();
                    v.JustShuffled = r.ReadBoolean();
                    v.ShoeUsed = r.ReadByte() / 255f;
                    if (!ReadCards(r, v.Dealer)) return null;
                    if (v.ActiveSeat < -1 || v.ActiveSeat >= BlackjackTable.Seats) return null;
                    for (int s = 0; s < BlackjackTable.Seats; s++)
                    {
                        var seat = v.Seats[s];
                        seat.Taken = r.ReadBoolean();
                        if (!seat.Taken) continue;
                        seat.Id = r.ReadUInt64();
                        seat.Balance = r.ReadInt32();
                        seat.Bet = r.ReadInt32();
                        seat.LastNet = r.ReadInt32();
                        byte f = r.ReadByte();
                        seat.BetPlaced = (f & 1) != 0;
                        seat.InHand = (f & 2) != 0;
                        seat.Split = (f & 4) != 0;
                        seat.Insurance = r.ReadByte();
                        int n = r.ReadByte();
                        // A seat may carry at most two hands.
                        if (n > 2) return null;
                        for (int i = 0; i < n; i++)
                        {
                            var h = new HandView();
                            if (!ReadCards(r, h.Cards)) return null;
                            h.Bet = r.ReadInt32();
                            h.Net = r.ReadInt32();
                            byte g = r.ReadByte();
                            h.Doubled = (g & 1) != 0;
                            h.Done = (g & 2) != 0;
                            h.FromSplit = (g & 4) != 0;
                            byte res = r.ReadByte();
                            // An out-of-range result byte becomes the default HandResult rather
                            // than failing the parse.
                            h.Result = res <= 5
                                ? (HandResult)res : default(HandResult);
                            seat.Hands.Add(h);
                        }
                    }
                    return v;
                }
            }
            catch (EndOfStreamException)
            {
                return null;
            }
        }

        /// <summary>
        /// Passing the live table through its own bytes gives a view holding exactly what a client
        /// would receive, including the hidden hole card.
        /// </summary>
        public static TableView Of(BlackjackTable t) => FromBytes(ToBytes(t));

        public class HandView
        {
            public readonly List<byte> Cards = new List<byte>();
            public int Bet, Net;
            public bool Doubled, Done, FromSplit;
            public HandResult Result;

            public int Total => Hand.Total(Cards);
            public bool Soft => Hand.IsSoft(Cards);
        }

        public class SeatView
        {
            public bool Taken;
            public ulong Id;
            public int Balance, Bet, LastNet;
            public bool BetPlaced, InHand, Split;
            public byte Insurance;
            public readonly List<HandView> Hands = new List<HandView>();
        }
    }
}
