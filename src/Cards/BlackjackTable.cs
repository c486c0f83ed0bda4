using System;
using System.Collections.Generic;

namespace Husk.Cards
{
    /// <summary>The table everyone at it shares: one dealer, four seats the whole table can see.</summary>
    public class BlackjackTable
    {
        /// <summary>
        /// At most this many cards go into the dealer's hand; DealerStep stops drawing at this
        /// count.
        /// </summary>
        public const int Seats = 4;
        public const int MostCards = 11;
        public const int MostMoney = 100000000; // cents a seat is worth at most, so balances can never overflow an int

        readonly TableNumbers numbers;
        readonly Shoe shoe;
        /// <summary>
        /// Seconds of one unbroken stretch with everyone seated; Tick sets it back to 0 as soon as
        /// that stops being true.
        /// </summary>
        float everyoneSeatedFor;

        /// <summary>A seat: who sits there, their stack, their bet(s).</summary>
        public class Seat
        {
            public bool Taken;
            public ulong Id;
            public int Balance;       // cents, kept on the player's own PC between runs
            public int Bet;            // the stake the next deal will use
            public bool BetPlaced;     // the player put this hand's bet down
            public bool InHand;        // this hand is being played (bet down while it was betting time)
            public bool Split;         // at most one split a hand
            public byte Insurance;     // 0 not shown, 1 asked, 2 taken, 3 declined
            public int InsuranceCost; // what it costs, locked when the hand began
            public int LastNet;        // cents this seat won or lost on the last hand
            public readonly List<SeatHand> Hands = new List<SeatHand>();
        }

        /// <summary>One hand on a seat (a split seat has two).</summary>
        public class SeatHand
        {
            public int Bet;           // cents on this hand
            public bool Doubled;      // took the extra big card
            public bool Done;          // standing, busted or blackjack
            public bool FromSplit;    // from a split: blackjack pays 1:1
            public bool SplitAces;    // split from a pair of aces: one card each
            public readonly List<byte> Cards = new List<byte>();
            public HandResult Result;
            public int Net;            // cents won (+) or lost (-), insurance aside
        }

        readonly Seat[] seats = new Seat[Seats];
        readonly List<byte> dealer = new List<byte>();
        readonly Dictionary<ulong, int> winnings = new Dictionary<ulong, int>(); // winnings this visit
        readonly Dictionary<ulong, int> handsPlayed = new Dictionary<ulong, int>(); // hands this visit
        readonly List<ulong> stoodUp = new List<ulong>(); // when the table closes: players to bring back down

        /// <summary>
        /// NaN marks that Tick has not run yet, so the first call counts no time.
        /// </summary>
        float lastTick = float.NaN;
        bool justShuffled;

        /// <summary>Goes up on every change to the table.</summary>
        public int Version { get; private set; }

        public TablePhase Phase { get; private set; } = TablePhase.Waiting;
        public float Deadline { get; private set; }
        public int ActiveSeat { get; private set; } = -1;
        public int ActiveHand { get; private set; } = 0;
        public bool HoleHidden { get; private set; }
        public bool LastHand { get; private set; } = false;
        public bool JustShuffled => justShuffled;
        public int Round { get; private set; }

        public IReadOnlyList<byte> Dealer => dealer;
        public Shoe Shoe => shoe;
        public TableNumbers Numbers => numbers;
        public Seat SeatAt(int i) => seats[i];

        public BlackjackTable(TableNumbers numbers, int seed)
        {
            // With no numbers given, the table plays with the defaults in TableNumbers.
            this.numbers = numbers ?? new TableNumbers();
            shoe = new Shoe(this.numbers.Decks, seed, this.numbers.Penetration);
            for (var i = 0; i < Seats; i++) seats[i] = new Seat();
        }

        void Changed() { Version++; }

        public int SeatOf(ulong id)
        {
            for (var i = 0; i < Seats; i++) if (seats[i].Taken && seats[i].Id == id) return i;
            return -1;
        }

        public bool IsSeated(ulong id) => SeatOf(id) >= 0;

        public int SeatedCount
        {
            get { var n = 0; foreach (var s in seats) if (s.Taken) n++; return n; }
        }

        /// <summary>Sit down, with the money kept on this game's own PC.</summary>
        public bool Sit(int seat, ulong id, int balance, float now)
        {
            // One seat per player, and nobody can sit at a closed table.
            if (seat < 0 || seat >= Seats || seats[seat].Taken || IsSeated(id) || Phase == TablePhase.Closed) return false;
            var s = seats[seat];
            s.Taken = true;
            s.Id = id;
            // Keeps the stack between 0 and MostMoney, so a stored -50 becomes 0, and a stack can
            // never go past the cap.
            s.Balance = Math.Max(0, Math.Min(MostMoney, balance));
            s.Bet = numbers.MinBet;
            s.BetPlaced = false;
            s.InHand = false;
            s.Split = false;
            s.Insurance = 0;
            s.InsuranceCost = 0;
            s.Hands.Clear();
            s.LastNet = 0;

            // Sitting during betting joins this round, and sitting at an empty table opens
            // betting. Sitting during a hand waits for the next StartBetting, since the seat is
            // not InHand.
            if (Phase == TablePhase.Betting) OfferBet(s);
            else if (Phase == TablePhase.Waiting) StartBetting(now);
            Changed();
            return true;
        }

        /// <summary>
        /// Stand up. They leave with what they have, so a stack is never lost; leaving during a hand they
        /// are in writes off what that seat had on it.
        /// </summary>
        public bool Leave(ulong id, float now, out int balance)
        {
            balance = 0;
            var seat = SeatOf(id);
            if (seat < 0) return false;
            var s = seats[seat];
            // Stakes left the balance when they were put down (Deal, Double, Split, insurance), so
            // what is left here is all the player walks away with.
            balance = s.Balance;

            // Results is left out because that hand is already settled and counted in the
            // winnings.
            var theirDeal = Phase == TablePhase.Insurance || Phase == TablePhase.Playing || Phase == TablePhase.Dealer;
            if (s.InHand && theirDeal)
            {
                // Example: a 10-dollar bet split into two hands writes off 20 dollars plus the
                // locked insurance cost.
                var risked = s.InsuranceCost;
                foreach (var h in s.Hands) risked += h.Bet;
                AddWinnings(id, -risked);
            }

            s.Taken = false;
            s.InHand = false;
            s.BetPlaced = false;
            s.Hands.Clear();
            s.Insurance = 0;
            s.InsuranceCost = 0;

            // If the leaver was the one playing, play moves on from the next seat. During betting
            // or insurance, the leaver may have been the last one the table was waiting on.
            if (Phase == TablePhase.Playing && ActiveSeat == seat)
            {
                ActiveHand = 0;
                NextTurn(now, seat + 1);
            }
            else if (Phase == TablePhase.Betting) TryDealIfEveryoneBet(now);
            else if (Phase == TablePhase.Insurance) TryEndInsurance(now);

            // The last player left while betting: go back to Waiting until someone sits.
            if (Phase == TablePhase.Betting && SeatedCount == 0) Phase = TablePhase.Waiting;
            Changed();
            return true;
        }

        /// <summary>Players the table ended under (seated when it closed); the host tells them to stand up.</summary>
        public List<ulong> TakeStoodUp()
        {
            // Copies and clears, so each player comes out of here only once.
            var ids = new List<ulong>(stoodUp);
            stoodUp.Clear();
            return ids;
        }

        /// <summary>How much this person has won at the table this visit (negative when they lost).</summary>
        public int WinningsOf(ulong id) => winnings.TryGetValue(id, out var v) ? v : 0;

        /// <summary>Hands this person has been dealt this visit.</summary>
        public int HandsPlayedBy(ulong id) => handsPlayed.TryGetValue(id, out var v) ? v : 0;

        /// <summary>Everyone the table has dealt a hand to this visit.</summary>
        public IEnumerable<ulong> Players => handsPlayed.Keys;

        void AddWinnings(ulong id, int cents)
        {
            winnings[id] = WinningsOf(id) + cents;
        }

        /// <summary>Move things on: runs the timers and the everyone-seated cap.</summary>
        public void Tick(float now, bool everyoneSeated)
        {
            // The step never goes below zero, even if the clock given goes backwards.
            var dt = float.IsNaN(lastTick) ? 0f : Math.Max(0f, now - lastTick);
            lastTick = now;

            // The cap counts only while someone is seated and the table is open.
            if (everyoneSeated && SeatedCount > 0 && Phase != TablePhase.Closed) everyoneSeatedFor += dt;
            else everyoneSeatedFor = 0f;
            // A cap of 0 means no cap. LastHand is set once, and the table closes after the
            // current hand or at a betting deadline with no bet down.
            if (!LastHand && numbers.EveryoneSeatedSeconds > 0f && everyoneSeatedFor >= numbers.EveryoneSeatedSeconds && Phase != TablePhase.Closed)
            {
                LastHand = true; Changed();
            }

            switch (Phase)
            {
                case TablePhase.Waiting:
                    if (SeatedCount > 0) StartBetting(now);
                    break;
                case TablePhase.Betting:
                    if (now >= Deadline)
                    {
                        // At the deadline, only seats that put a bet down are dealt in; the others
                        // sit this hand out.
                        if (AnyBetPlaced()) Deal(now);
                        else if (LastHand) Close(now);
                        else { Deadline = now + numbers.BetSeconds; Changed(); } // the round ran out with no bet down: go round again
                    }
                    break;
                case TablePhase.Insurance:
                    if (now >= Deadline) EndInsurance(now);
                    break;
                case TablePhase.Playing:
                    // The turn timer ran out: the active hand stands.
                    if (now >= Deadline) Act(seats[ActiveSeat].Id, TableAction.Stand, now);
                    break;
                case TablePhase.Dealer:
                    if (now >= Deadline) DealerStep(now);
                    break;
                case TablePhase.Results:
                    if (now >= Deadline) AfterResults(now);
                    break;
                case TablePhase.Closed:
                    // The seats were emptied in Close. Reopening clears LastHand and the counter,
                    // so the cap must build up again from zero.
                    if (now >= Deadline)
                    {
                        Phase = TablePhase.Waiting;
                        LastHand = false;
                        everyoneSeatedFor = 0f;
                        Changed();
                    }
                    break;
            }
        }

        void StartBetting(float now)
        {
            Phase = TablePhase.Betting;
            Deadline = now + numbers.BetSeconds;
            ActiveSeat = -1;
            dealer.Clear();
            HoleHidden = false;
            foreach (var seat in seats) if (seat.Taken) OfferBet(seat);
            Changed();
        }

        void OfferBet(Seat s)
        {
            s.BetPlaced = false;
            s.InHand = false;
            s.Split = false;
            s.Insurance = 0;
            s.InsuranceCost = 0;
            s.Hands.Clear();
            // The last bet carries over into the new round, passed through ClampBet against the
            // current balance and the limits.
            s.Bet = BlackjackRules.ClampBet(s.Bet, s.Balance, numbers.MinBet, numbers.MaxBet, numbers.BetStep);
        }

        bool AnyBetPlaced()
        {
            foreach (var s in seats) if (s.Taken && s.BetPlaced) return true;
            return false;
        }

        /// <summary>
        /// A seat that cannot cover MinBet is never waited for.
        /// </summary>
        bool CanBet(Seat s) => s.Taken && s.Balance >= numbers.MinBet;

        void TryDealIfEveryoneBet(float now)
        {
            if (Phase != TablePhase.Betting || !AnyBetPlaced()) return;
            // Deals early once every seat that can bet has bet, so a seat short of money does not
            // hold up the table.
            foreach (var s in seats) if (CanBet(s) && !s.BetPlaced) return;
            Deal(now);
        }

        // --- the deal ---

        void Deal(float now)
        {
            // The flag stays on from the shuffle through the next betting round, and goes off when
            // the cards come out.
            if (justShuffled) justShuffled = false;
            Round++;
            dealer.Clear();
            foreach (var s in seats)
            {
                // A seat plays only a placed bet its balance still covers. The stake leaves the
                // balance right away, so Balance never counts chips on the table.
                s.InHand = s.Taken && s.BetPlaced && s.Bet > 0 && s.Bet <= s.Balance;
                s.Hands.Clear();
                s.Split = false;
                s.Insurance = 0;
                s.InsuranceCost = 0;
                s.LastNet = 0;
                if (s.InHand)
                {
                    s.Balance -= s.Bet;
                    var h = new SeatHand { Bet = s.Bet };
                    s.Hands.Add(h);
                    // Counts deals, so a split hand still counts as one hand played.
                    handsPlayed[s.Id] = HandsPlayedBy(s.Id) + 1;
                }
            }
            // two rounds of cards round the table, the dealer last
            for (var round = 0; round < 2; round++)
            {
                // Each seat gets a card, then the dealer, twice over: dealer[0] is the upcard and
                // dealer[1] is the hole card.
                foreach (var s in seats) if (s.InHand) s.Hands[0].Cards.Add(shoe.Draw());
                dealer.Add(shoe.Draw());
            }
            HoleHidden = true;

            // the dealer shows an ace: offer insurance
            if (Card.IsAce(dealer[0]))
            {
                // InsuranceCost is locked here for every seat in the hand. Only seats whose
                // balance covers it are asked (1); the rest are marked declined (3).
                var anyone = false;
                foreach (var s in seats)
                {
                    if (!s.InHand) continue;
                    s.InsuranceCost = BlackjackRules.InsuranceCost(s.Hands[0].Bet);
                    s.Insurance = s.Balance >= s.InsuranceCost && s.InsuranceCost > 0 ? (byte)1 : (byte)3; // not enough money left: offer nothing
                    if (s.Insurance == 1) anyone = true;
                }
                // If nobody could be asked, the table goes straight to the peek with no insurance
                // wait.
                if (anyone)
                {
                    Phase = TablePhase.Insurance;
                    Deadline = now + numbers.InsuranceSeconds;
                    Changed();
                    return;
                }
            }
            Peek(now);
        }

        void TryEndInsurance(float now)
        {
            if (Phase != TablePhase.Insurance) return;
            // Ends the wait early once no seat is still being asked.
            foreach (var s in seats) if (s.Taken && s.InHand && s.Insurance == 1) return;
            EndInsurance(now);
        }

        void EndInsurance(float now)
        {
            // When the timer runs out, a seat that gave no answer counts as declining.
            foreach (var s in seats) if (s.Insurance == 1) s.Insurance = 3; // asked, no answer: refused
            Peek(now);
        }

        void Peek(float now)
        {
            // A dealer blackjack settles the hand at once, against everyone's first two cards.
            if (BlackjackRules.DealerPeeks(dealer[0]) && Hand.IsBlackjack(dealer))
            {
                HoleHidden = false; // the peek checks the hole card; no one is given a turn against a settled hand
                Settle(now);
                return;
            }
            foreach (var s in seats) if (s.InHand && Hand.IsBlackjack(s.Hands[0].Cards)) s.Hands[0].Done = true; // blackjack is over: no turn, nothing to play
            Phase = TablePhase.Playing;
            ActiveHand = 0;
            NextTurn(now, 0);
        }

        void NextTurn(float now, int from)
        {
            // On the active seat, the search picks up at ActiveHand, so a split seat's second hand
            // comes next. Every other seat starts at hand 0.
            for (var i = from; i < Seats; i++)
            {
                var s = seats[i];
                if (!s.Taken || !s.InHand) continue;
                for (var h = i == ActiveSeat ? ActiveHand : 0; h < s.Hands.Count; h++)
                    if (!s.Hands[h].Done)
                    {
                        ActiveSeat = i;
                        ActiveHand = h;
                        Phase = TablePhase.Playing;
                        Deadline = now + numbers.TurnSeconds;
                        Changed();
                        return;
                    }
                if (i == ActiveSeat) ActiveHand = 0;
            }
            // No hand is left to play, so it is the dealer's turn.
            ActiveSeat = -1;
            StartDealer(now);
        }

        // --- the player's choices ---

        /// <summary>Do what the player asked; the table checks whether it is his to do.</summary>
        public bool Act(ulong id, TableAction action, float now)
        {
            var seat = SeatOf(id);
            if (seat < 0) return false;
            var s = seats[seat];

            switch (Phase)
            {
                case TablePhase.Betting:
                {
                    if (!CanBet(s)) return false;
                    var step = numbers.BetStep;
                    if (action == TableAction.BetUp || action == TableAction.BetDown)
                    {
                        if (s.BetPlaced) return false; // the bet is down already; it stays until the deal
                        var next = BlackjackRules.ClampBet(s.Bet + (action == TableAction.BetUp ? step : -step), s.Balance, numbers.MinBet, numbers.MaxBet, step);
                        // At a limit the bet does not move, so the call reports false and Version
                        // stays the same.
                        if (next == s.Bet) return false;
                        s.Bet = next;
                        Changed();
                        return true;
                    }
                    if (action == TableAction.PlaceBet)
                    {
                        if (s.BetPlaced || !BlackjackRules.BetAllowed(s.Bet, s.Balance, numbers.MinBet, numbers.MaxBet, step)) return false;
                        s.BetPlaced = true;
                        Changed();
                        TryDealIfEveryoneBet(now);
                        return true;
                    }
                    return false;
                }

                case TablePhase.Insurance:
                    if (!s.InHand || s.Insurance != 1) return false;
                    // Taking insurance pays the cost now; Settle adds back whatever
                    // InsuranceReturned gives. Stand counts as declining.
                    if (action == TableAction.InsuranceYes && s.Balance >= s.InsuranceCost) { s.Balance -= s.InsuranceCost; s.Insurance = 2; }
                    else if (action == TableAction.InsuranceNo || action == TableAction.Stand) s.Insurance = 3;
                    else return false;
                    Changed();
                    TryEndInsurance(now);
                    return true;

                case TablePhase.Playing:
                    if (seat != ActiveSeat) return false;
                    return Play(s, s.Hands[ActiveHand], action, now);

                default: return false; // results are on the board; otherwise it is nobody's hand
            }
        }

        bool Play(Seat s, SeatHand h, TableAction action, float now)
        {
            switch (action)
            {
                case TableAction.Hit:
                    h.Cards.Add(shoe.Draw());
                    // Reaching 21 or going over ends the hand without waiting for Stand.
                    if (Hand.Total(h.Cards) >= 21) h.Done = true;
                    break;
                case TableAction.Stand:
                    h.Done = true;
                    break;
                case TableAction.Double:
                    // A double puts down the same stake again. Example: a 10-dollar bet becomes 20
                    // on the table, the balance drops another 10, and exactly one card comes.
                    if (!BlackjackRules.CanDouble(h.Cards, h.SplitAces, s.Balance, h.Bet)) return false;
                    s.Balance -= h.Bet;
                    h.Bet *= 2;
                    h.Doubled = true;
                    h.Cards.Add(shoe.Draw());
                    h.Done = true;
                    break;
                case TableAction.Split:
                {
                    // Splitting takes a second stake equal to the bet. The new hand gets the
                    // second card, and both hands are FromSplit, so a two-card 21 counts as 21,
                    // not blackjack.
                    if (!BlackjackRules.CanSplit(h.Cards, s.Split, s.Balance, h.Bet)) return false;
                    s.Balance -= h.Bet;
                    s.Split = true;
                    var fresh = new SeatHand { Bet = h.Bet, FromSplit = true };
                    fresh.Cards.Add(h.Cards[1]);
                    h.Cards.RemoveAt(1);
                    h.FromSplit = true;
                    s.Hands.Insert(ActiveHand + 1, fresh); // the second hand waits until this one is done
                    var aces = Card.IsAce(h.Cards[0]);
                    h.Cards.Add(shoe.Draw());
                    fresh.Cards.Add(shoe.Draw());
                    if (aces) { h.SplitAces = fresh.SplitAces = true; h.Done = fresh.Done = true; } // one card each, no more play
                    else
                    {
                        if (Hand.Total(h.Cards) >= 21) h.Done = true;
                        if (Hand.Total(fresh.Cards) >= 21) fresh.Done = true;
                    }
                    break;
                }
                default:
                    return false;
            }

            // A finished hand moves play on from this same seat, so a waiting split hand is found.
            // Otherwise, the turn timer starts again.
            if (h.Done) NextTurn(now, ActiveSeat);
            else { Deadline = now + numbers.TurnSeconds; Changed(); }
            return true;
        }

        // --- the dealer, step by step ---

        void StartDealer(float now)
        {
            Phase = TablePhase.Dealer;
            HoleHidden = false;
            Deadline = now + numbers.DealerStepSeconds;
            Changed();
        }

        bool AnyLiveHand()
        {
            // A hand is still live if it is not bust and not a natural blackjack. If none are
            // live, the dealer only turns the hole card and draws nothing.
            foreach (var s in seats) if (s.InHand) foreach (var h in s.Hands) if (!Hand.IsBust(h.Cards) && !Hand.IsBlackjack(h.Cards, h.FromSplit)) return true;
            return false;
        }

        void DealerStep(float now)
        {
            if (AnyLiveHand() && BlackjackRules.DealerDraws(dealer) && dealer.Count < MostCards)
            {
                dealer.Add(shoe.Draw()); // one at a time, so the cards can be seen to come
                Deadline = now + numbers.DealerStepSeconds;
                Changed();
                return;
            }
            Settle(now);
        }

        void Settle(float now)
        {
            HoleHidden = false;
            foreach (var s in seats)
            {
                if (!s.InHand) continue;
                var net = 0;
                foreach (var h in s.Hands)
                {
                    // Returned gives the whole amount coming back. Example: if it gives 20 on a 10
                    // bet, Net is +10; a loss returning 0 gives -10.
                    var back = BlackjackRules.Returned(h.Cards, h.FromSplit, h.Bet, dealer, out var result);
                    h.Result = result;
                    h.Net = back - h.Bet;
                    h.Done = true;
                    s.Balance += back;
                    net += h.Net;
                }
                if (s.Insurance == 2)
                {
                    var back = BlackjackRules.InsuranceReturned(s.InsuranceCost, dealer);
                    s.Balance += back;
                    // Insurance counts in LastNet and the visit's winnings, but never in a hand's
                    // Net.
                    net += back - s.InsuranceCost;
                }
                // Payouts can push a stack past the cap; it is cut back to MostMoney here.
                s.Balance = Math.Min(MostMoney, s.Balance);
                s.LastNet = net;
                AddWinnings(s.Id, net);
            }

            ActiveSeat = -1;
            Phase = TablePhase.Results;
            Deadline = now + numbers.ResultSeconds;
            Changed();
        }

        void AfterResults(float now)
        {
            if (LastHand)
            {
                Close(now); // the last hand is over: the table closes
                return;
            }
            // The shoe is shuffled only between hands, never in the middle of one.
            if (shoe.NeedsShuffle)
            {
                shoe.Shuffle(); // past the cut card: shuffle between hands
                justShuffled = true;
            }
            // If the table emptied during the hand, it waits with no cards showing.
            if (SeatedCount > 0) { StartBetting(now); return; }
            Phase = TablePhase.Waiting;
            dealer.Clear();
            foreach (var s in seats) s.Hands.Clear();
            Changed();
        }

        void Close(float now)
        {
            // everyone gets up off the chair
            var ids = new List<ulong>();
            // The ids are gathered first, then each seat is freed. Every one goes into stoodUp, so
            // the host can stand those players up.
            foreach (var s in seats) if (s.Taken) ids.Add(s.Id);
            foreach (var id in ids)
            {
                var seat = SeatOf(id);
                var s = seats[seat];
                stoodUp.Add(id);
                s.Taken = false;
                s.InHand = false;
                s.BetPlaced = false;
                s.Hands.Clear();
            }
            dealer.Clear();
            ActiveSeat = -1;
            Phase = TablePhase.Closed;
            Deadline = now + numbers.ClosedSeconds;
            everyoneSeatedFor = 0f;
            Changed();
        }

        /// <summary>How far the shoe has been dealt, for the board.</summary>
        public float ShoeUsed => shoe.Count > 0 ? (float)shoe.Dealt / shoe.Count : 0f;
    }

    /// <summary>The numbers a table is played with: a <see cref="BlackjackTuning"/>'s, money in cents.</summary>
    public class TableNumbers
    {
        /// <summary>
        /// These defaults match a BlackjackTuning's defaults after Numbers() converts them; for
        /// example, 5 dollars becomes 500 cents.
        /// </summary>
        public int Decks = 6;
        public float Penetration = 0.75f;
        public int MinBet = 500;
        public int MaxBet = 5000;
        public int BetStep = 500;
        public float BetSeconds = 15f;
        public float InsuranceSeconds = 8f;
        public float TurnSeconds = 15f;
        public float DealerStepSeconds = 0.8f;
        public float ResultSeconds = 4f;
        /// <summary>
        /// Left at 0, there is no everyone-seated cap.
        /// </summary>
        public float EveryoneSeatedSeconds;
        public float ClosedSeconds = 120f;
    }
}
