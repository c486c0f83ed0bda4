using Husk.Cards;
using Husk.Player;
using StandIn;
using Xunit;

namespace Tests
{
    public class CardTests : GameTest
    {
        /// <summary>Into the Mansion from the menu, looks down at the nearest chair and sits with E
        /// (the player has no floor, so this is done on the frames after the scene comes up).</summary>
        static CardTable SitAtTheTable()
        {
            MenuTests.ThroughFirstLaunch();
            Assert.True(Devices.Click("Play"));
            Frames(4);
            Devices.Look(0, -450);
            Frames(1);
            Assert.IsType<CardChair>(LocalPlayer.Controller.GetComponent<PlayerInteractor>().Target);
            Devices.Press("e");
            Frames(3);
            var table = CardTable.Instance;
            Assert.Equal(0, table.MySeat);
            Assert.Equal(TablePhase.Betting, table.View.Phase);
            return table;
        }

        static void Key(string key, int frames = 3) { Devices.Press(key); Frames(frames); }

        static void Stack(CardTable table, params (int rank, Card.Suits suit)[] cards)
        {
            var bytes = new byte[cards.Length];
            for (int i = 0; i < cards.Length; i++) bytes[i] = Card.Of(cards[i].rank, cards[i].suit);
            table.LocalTable.Shoe.StackNext(bytes);
        }

        [Fact]
        public void AHandPlayedWithTheKeysMovesThePurse()
        {
            var table = SitAtTheTable();
            Assert.Equal(10000, BlackjackMoney.Balance);
            // Dealt in turn: you, the dealer's up card, you, the hole card; then your hit.
            Stack(table, (10, Card.Suits.Hearts), (10, Card.Suits.Spades), (5, Card.Suits.Clubs), (7, Card.Suits.Diamonds), (4, Card.Suits.Spades));

            Key("d");                                   // the stake up to $10
            Key("f");                                   // bet: the only seat has bet, so it deals
            Assert.Equal(TablePhase.Playing, table.View.Phase);
            Assert.Equal(9000, BlackjackMoney.Balance); // the stake has left the purse
            Key("f");                                   // hit: 19
            Key("q");                                   // stand; the dealer turns a 17 and stands
            Assert.Equal(TablePhase.Dealer, table.View.Phase);
            StandIn.Loop.Wait(1.5f);
            Assert.Equal(TablePhase.Results, table.View.Phase);
            Assert.NotNull(DrawList.FindLabel("Win +$10"));
            Assert.Equal(11000, BlackjackMoney.Balance);

            Key("e");                                   // stand up, with the winnings
            Assert.Equal(-1, table.MySeat);
            Assert.False(LocalPlayer.Controller.LookOnly);
            Assert.Equal(11000, BlackjackMoney.Balance);
        }

        [Fact]
        public void ANaturalPaysThreeToTwoAndABustLosesWithoutTheDealerDrawing()
        {
            var table = SitAtTheTable();
            // A natural: no turn is given, and $5 wins $7.50.
            Stack(table, (1, Card.Suits.Spades), (9, Card.Suits.Hearts), (13, Card.Suits.Clubs), (7, Card.Suits.Clubs));
            Key("f");
            StandIn.Loop.Wait(1.5f);
            Assert.Equal(TablePhase.Results, table.View.Phase);
            Assert.Equal(HandResult.Blackjack, table.View.Seats[0].Hands[0].Result);
            Assert.Equal(10750, BlackjackMoney.Balance);

            // The next hand: 16 hits a king and busts, the stake is lost, and with no live hand
            // the dealer turns the hole card (a 12) and draws nothing.
            StandIn.Loop.Wait(4f);
            Assert.Equal(TablePhase.Betting, table.View.Phase);
            Stack(table, (10, Card.Suits.Hearts), (10, Card.Suits.Spades), (6, Card.Suits.Clubs), (2, Card.Suits.Diamonds), (13, Card.Suits.Spades));
            Key("f");
            Assert.Equal(10250, BlackjackMoney.Balance);
            Key("f");
            StandIn.Loop.Wait(1.5f);
            Assert.Equal(TablePhase.Results, table.View.Phase);
            Assert.Equal(HandResult.Bust, table.View.Seats[0].Hands[0].Result);
            Assert.Equal(2, table.View.Dealer.Count);
            Assert.Equal(10250, BlackjackMoney.Balance);
        }
    }
}
