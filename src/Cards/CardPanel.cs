/*
 * Draws the blackjack table as an immediate-mode GUI panel at the right of the screen, built each
 * frame from a TableView snapshot, the local seat index, the clock and the tuning. Draw lays the
 * panel out top to bottom with a running y: heading and rules, status line, divider, dealer row,
 * one row per seat, then a prompt pinned to the cloth's bottom edge. Status, TotalWords and NameOf
 * are public and only build strings; the other helpers format text or place labels. Tuning bet
 * limits are multiplied by 100 before display and comparison, while seat balances and bets are
 * used as they come.
 */
using UnityEngine;
using Husk.Core;
using Husk.Net;
using Husk.UI;

namespace Husk.Cards
{
    /// The drawn cloth, at the right edge of the screen.
    public static class CardPanel
    {
        /// <summary>
        /// The panel is 640*s wide and 470*s tall, its right edge 28*s in from the screen's right
        /// and its top at 12% of screen height; at s=1 on a 1920x1080 screen it starts at x=1252,
        /// y=129.6.
        /// </summary>
        public static Rect Area(float s)
        {
            return new Rect(Screen.width - 640f * s - 28f * s, Screen.height * 0.12f, 640f * s, 470f * s);
        }

        public static void Draw(TableView v, int mySeat, float now, BlackjackTuning tuning)
        {
            // Every size and offset below is multiplied by this scale, so the whole panel grows or
            // shrinks together.
            float s = UiStyle.Scale;
            Rect cloth = Area(s);
            UiStyle.Panel(cloth, 0.94f);
            // There is 22*s of padding on each side, which is why the width loses 44*s.
            float left = cloth.x + 22f * s;
            float width = cloth.width - 44f * s;
            float y = cloth.y + 16f * s;

            GUIStyle headingStyle = UiStyle.Text(UiStyle.Face.Heading, 22, UiStyle.Bright, TextAnchor.MiddleLeft);
            GUIStyle rules = UiStyle.Text(UiStyle.Face.Italic, 15, UiStyle.Muted, TextAnchor.MiddleRight);
            string head = Texts.T("Blackjack");
            GUI.Label(new Rect(left, y, width, 28f * s), head, headingStyle);
            // What fits beside the headline belongs on one line: the rules are the whole point of the
            // card, so we shrink them to the room the title leaves rather than spending a second line.
            float headW = headingStyle.CalcSize(new GUIContent(head)).x + 16f * s;
            // minBet and maxBet are multiplied by 100 here, the same scaling used when a seat's
            // balance is compared with minBet further down.
            string rulesLine = Texts.F("Bets {0} to {1}. Dealer stands on 17. Blackjack pays 3 to 2.",
                BlackjackRules.Money(tuning.minBet * 100), BlackjackRules.Money(tuning.maxBet * 100));
            // ShrinkToFit gets the style, the rules text and only the width the heading leaves, so
            // the rules share the heading's line.
            UiStyle.ShrinkToFit(rules, rulesLine, width - headW);
            GUI.Label(new Rect(left + headW, y, width - headW, 28f * s), rulesLine, rules);
            y += 32f * s;

            GUIStyle status = UiStyle.Text(17, UiStyle.Amber, TextAnchor.MiddleLeft);
            // mySeat is passed so that the active player's status reads as their own turn.
            GUI.Label(new Rect(left, y, width, 24f * s), Status(v, now, mySeat), status);
            y += 28f * s;

            // The divider is at least one pixel thick, so it still shows at small scales.
            UiStyle.Fill(new Rect(left, y, width, Mathf.Max(1f, 1.5f * s)), new Color(UiStyle.Muted.r, UiStyle.Muted.g, UiStyle.Muted.b, 0.45f));
            y += 8f * s;

            // The dealer row shows cards and a total but no middle line or money, and a total only
            // once the dealer holds cards.
            Row(new Rect(left, y, width, 66f * s), Texts.T("Dealer"), v.Dealer, v.Dealer.Count > 0 ? DealerTotal(v) : "", "", "", false, s);
            y += 70f * s;

            // Each row takes 66*s plus a 4*s gap, and y advances before any continue, so an empty
            // chair still keeps its slot.
            for (int i = 0; i < v.Seats.Length; i++)
            {
                TableView.SeatView seat = v.Seats[i];
                Rect row = new Rect(left, y, width, 66f * s);
                y += 70f * s;

                if (!seat.Taken)
                {
                    GUI.Label(row, Texts.T("An empty chair"), UiStyle.Text(UiStyle.Face.Italic, 16, UiStyle.Faint, TextAnchor.MiddleLeft));
                    continue;
                }

                // " (you)" is added only online; offline NameOf already returns "You".
                string name = NameOf(seat.Id) + (i == mySeat && GameManager.Online ? Texts.T(" (you)") : "");
                // Only the seat whose turn it is during Playing gets the amber band, which reaches
                // 8*s past the row on each side and 2*s above and below.
                bool lit = v.Phase == TablePhase.Playing && v.ActiveSeat == i;
                if (lit) UiStyle.Fill(new Rect(row.x - 8f * s, row.y - 2f * s, row.width + 16f * s, row.height + 4f * s),
                    new Color(UiStyle.Amber.r, UiStyle.Amber.g, UiStyle.Amber.b, 0.10f));

                string money = BlackjackRules.Money(seat.Balance);
                if (seat.Hands.Count == 0)
                {
                    // While betting, a seat shows its placed bet, or the amount it is choosing if
                    // its balance covers minBet*100, or that it cannot bet; in any other phase a
                    // seat with no hands is sitting out.
                    string middle = v.Phase == TablePhase.Betting
                        ? (seat.BetPlaced ? Texts.F("bet {0}", BlackjackRules.Money(seat.Bet)) : seat.Balance >= tuning.minBet * 100 ? Texts.F("choosing: {0}", BlackjackRules.Money(seat.Bet)) : Texts.T("cannot cover a bet"))
                        : Texts.T("sitting out");
                    // Row receives no cards and an empty total, so only the name, the middle line
                    // and the money appear.
                    Row(row, name, null, "", middle, money, false, s);
                    continue;
                }

                // Each hand is a column to the right of the player's name: two hands side by side
                // after a split, each with its own bet and its own account on the way out.
                float columnW = (row.width - 150f * s) / seat.Hands.Count;
                // Name and money are drawn here rather than through Row because hands go in
                // columns. At s=1 the row is 596 wide, leaving 446 after 150, so two hands get
                // columns of 223 each.
                GUI.Label(new Rect(row.x, row.y, 140f * s, 24f * s), name, UiStyle.Text(UiStyle.Face.Heading, 18, lit ? UiStyle.Bright : UiStyle.Pale, TextAnchor.MiddleLeft));
                GUI.Label(new Rect(row.x, row.y + 24f * s, 140f * s, 22f * s), money, UiStyle.Text(UiStyle.Face.Typed, 16, UiStyle.Muted, TextAnchor.MiddleLeft));
                // A seat that took insurance says so beneath its money.
                if (seat.Insurance == 2)
                {
                    // Only Insurance value 2 shows as insured; KeyHints offers the insurance
                    // choice only while the value is 1.
                    GUI.Label(new Rect(row.x, row.y + 44f * s, 140f * s, 20f * s), Texts.T("insured"),
                        UiStyle.Text(UiStyle.Face.Italic, 14, UiStyle.Muted, TextAnchor.MiddleLeft));
                }

                for (int h = 0; h < seat.Hands.Count; h++)
                {
                    TableView.HandView hand = seat.Hands[h];
                    // Columns start 150*s from the row's left, next to the name, and each is
                    // trimmed by 6*s so neighbouring hands keep a gap.
                    Rect column = new Rect(row.x + 150f * s + h * columnW, row.y, columnW - 6f * s, row.height);
                    bool active = lit && v.ActiveHand == h;
                    float cardX = column.x;
                    for (int c = 0; c < hand.Cards.Count; c++)
                    {
                        CardPicture(new Rect(cardX, column.y + 2f * s, 40f * s, 56f * s), hand.Cards[c]);
                        // Cards are 40*s wide but step only 22*s, so each overlaps the one before
                        // it; Row steps 26*s for the dealer.
                        cardX += 22f * s;
                    }
                    // cardX has already stepped past the last card, so adding 26*s puts the text
                    // 8*s right of that card's edge. It is capped so the 120*s text block stays
                    // inside the column: three cards in a column at x=0 give min(xMax-120, 92).
                    float textX = Mathf.Min(column.xMax - 120f * s, cardX + 26f * s);
                    // Soft is shown only under 21. A blackjack needs two cards totalling 21 in a
                    // hand not made by a split, so a split hand of 21 shows as a plain number.
                    string total = TotalWords(hand.Total, hand.Soft && hand.Total < 21, hand.Cards.Count == 2 && hand.Total == 21 && !hand.FromSplit);
                    GUI.Label(new Rect(textX, column.y, 120f * s, 22f * s), total,
                        UiStyle.Text(UiStyle.Face.Typed, 17, active ? UiStyle.Bright : UiStyle.Pale, TextAnchor.MiddleLeft));
                    GUI.Label(new Rect(textX, column.y + 21f * s, 120f * s, 20f * s), Texts.F("bet {0}", BlackjackRules.Money(hand.Bet)) + (hand.Doubled ? Texts.T(", doubled") : ""),
                        UiStyle.Text(UiStyle.Face.Typed, 14, UiStyle.Muted, TextAnchor.MiddleLeft));
                    // The result line is green-toned for a gain, rust for a loss and pale when the
                    // net is zero.
                    if (hand.Result != HandResult.None)
                    {
                        GUI.Label(new Rect(textX, column.y + 40f * s, 120f * s, 20f * s), ResultWords(hand),
                            UiStyle.Text(UiStyle.Face.Heading, 15, hand.Net > 0 ? UiStyle.Sage : hand.Net < 0 ? UiStyle.Rust : UiStyle.Pale, TextAnchor.MiddleLeft));
                    }
                }
            }

            // The standing prompt runs along the felt's bottom edge.
            if (mySeat >= 0)
            {
                // A non-negative mySeat means the local player is seated, which KeyHints needs in
                // order to index Seats.
                string hints = KeyHints(v, mySeat, tuning);
                GUI.Label(new Rect(left, cloth.yMax - 34f * s, width, 26f * s), hints,
                    UiStyle.Text(15, UiStyle.Pale, TextAnchor.MiddleCenter));
            }
            else
            {
                GUI.Label(new Rect(left, cloth.yMax - 34f * s, width, 26f * s), Texts.T("Watching. Sit in a free chair to play."),
                    UiStyle.Text(UiStyle.Face.Italic, 15, UiStyle.Muted, TextAnchor.MiddleCenter));
            }
        }

        /// <summary>A row's name and money are always there; cards, a total, and a middle line are for the rows that have them.</summary>
        static void Row(Rect row, string name, System.Collections.Generic.IReadOnlyList<byte> cards, string total, string middle, string money, bool lit, float s)
        {
            // Names take the first 140*s and money sits under the name. Cards start at 150*s, the
            // same x the middle line uses, since a row passes one or the other.
            GUI.Label(new Rect(row.x, row.y, 140f * s, 24f * s), name, UiStyle.Text(UiStyle.Face.Heading, 18, lit ? UiStyle.Bright : UiStyle.Pale, TextAnchor.MiddleLeft));
            if (money.Length > 0)
                GUI.Label(new Rect(row.x, row.y + 24f * s, 140f * s, 22f * s), money, UiStyle.Text(UiStyle.Face.Typed, 16, UiStyle.Muted, TextAnchor.MiddleLeft));

            float x = row.x + 150f * s;
            if (cards != null)
            {
                for (int i = 0; i < cards.Count; i++)
                {
                    CardPicture(new Rect(x, row.y + 2f * s, 40f * s, 56f * s), cards[i]);
                    x += 26f * s;
                }
            }
            // The total goes 24*s past where the next card would start: with two cards at s=1 that
            // is 150+52+24 from the row's left.
            if (total.Length > 0)
                GUI.Label(new Rect(x + 24f * s, row.y, 200f * s, 24f * s), total, UiStyle.Text(UiStyle.Face.Typed, 17, UiStyle.Pale, TextAnchor.MiddleLeft));
            if (middle.Length > 0)
                GUI.Label(new Rect(row.x + 150f * s, row.y, row.width - 150f * s, 24f * s), middle, UiStyle.Text(UiStyle.Face.Typed, 16, UiStyle.Pale, TextAnchor.MiddleLeft));
        }

        static void CardPicture(Rect r, byte card)
        {
            // OnGUI also runs for layout and input events, so the texture is drawn only during
            // Repaint.
            if (Event.current.type != EventType.Repaint) return;
            // The card's face is cut from the shared atlas by its UV rectangle and drawn with
            // alpha blending.
            GUI.DrawTextureWithTexCoords(r, CardFaces.Atlas, CardFaces.UvOf(card), true);
        }

        static string DealerTotal(TableView v)
        {
            int shown = v.DealerShowing;
            // Soft is worked out before the hole check but is used only once the hole card is
            // revealed.
            bool soft = Hand.IsSoft(v.Dealer) && shown < 21;
            // The hole card has not been seen, so only the showing card's value is given.
            if (v.HoleHidden) return Texts.F("showing {0}", shown);
            return TotalWords(shown, soft, Hand.IsBlackjack(v.Dealer, false));
        }

        public static string TotalWords(int total, bool soft, bool blackjack)
        {
            // Blackjack is checked before bust, and bust before soft: (23, false, false) gives
            // "Bust (23)" and (17, true, false) gives "soft 17".
            if (blackjack) return Texts.T("Blackjack!");
            if (total > 21) return Texts.F("Bust ({0})", total);
            return soft ? Texts.F("soft {0}", total) : total.ToString();
        }

        static string ResultWords(TableView.HandView hand)
        {
            // A gain gets an explicit "+", a loss passes Net straight to Money, and a zero net
            // gives no amount, which suits a push.
            string money = hand.Net > 0 ? "+" + BlackjackRules.Money(hand.Net) : hand.Net < 0 ? BlackjackRules.Money(hand.Net) : "";
            switch (hand.Result)
            {
                case HandResult.Blackjack: return Texts.F("Blackjack {0}", money);
                case HandResult.Win: return Texts.F("Win {0}", money);
                case HandResult.Push: return Texts.T("Push");
                case HandResult.Bust: return Texts.F("Bust {0}", money);
                case HandResult.Lose: return Texts.F("Lose {0}", money);
                default: return "";
            }
        }

        /// What the table is waiting for and how long it will wait. A pure function of the view and
        /// the clock, with every sentence frame passed through translation whole.
        public static string Status(TableView v, float now, int mySeat = -1)
        {
            // The remaining time is rounded up and never goes below zero: 3.2 seconds left shows
            // 4, and a passed deadline shows 0.
            int seconds = Mathf.Max(0, Mathf.CeilToInt(v.Deadline - now));
            // The last-hand notice is prefixed to every phase except Waiting and Closed.
            string last = v.LastHand ? Texts.T("Last hand, folks.") + "  " : "";
            switch (v.Phase)
            {
                case TablePhase.Waiting:
                    return Texts.T("Waiting for players.");
                case TablePhase.Betting:
                    string shuffle = v.JustShuffled ? Texts.T("Fresh shoe.") + "  " : "";
                    return last + shuffle + Texts.F("Place your bets: {0}", seconds);
                case TablePhase.Insurance:
                    return last + Texts.F("Dealer shows an ace. Insurance? {0}", seconds);
                case TablePhase.Playing:
                    // With no active seat, or an empty one, the name is blank and the generic "{0}
                    // to play" line is used.
                    TableView.SeatView seat = v.ActiveSeat >= 0 ? v.Seats[v.ActiveSeat] : null;
                    string name = seat != null && seat.Taken ? NameOf(seat.Id) : "";
                    // The player whose hand it is hears it as their own turn.
                    if (seat != null && seat.Taken && mySeat >= 0 && v.ActiveSeat == mySeat)
                        return last + Texts.F("Your turn: {0}", seconds);
                    return last + Texts.F("{0} to play: {1}", name, seconds);
                case TablePhase.Dealer:
                    return last + Texts.T("The dealer plays.");
                case TablePhase.Results:
                    return last + Texts.T("The hand is over.");
                case TablePhase.Closed:
                    // A closed table shows its wait through RunSummary.Clock on the unrounded time
                    // left, not as whole seconds.
                    return Texts.F("The table is closed. It opens again in {0}.", RunSummary.Clock(Mathf.Max(0f, v.Deadline - now)));
                default:
                    return "";
            }
        }

        /// <summary>
        /// Here "stand up" means leaving the chair. It ends most hints, but the player's own turn
        /// during Playing returns only the play keys.
        /// </summary>
        static string KeyHints(TableView v, int mySeat, BlackjackTuning tuning)
        {
            TableView.SeatView seat = v.Seats[mySeat];
            string stand = Texts.F("{0}: stand up", Name(GameKey.Interact));
            switch (v.Phase)
            {
                case TablePhase.Betting:
                    if (seat.BetPlaced) return Texts.T("Your bet is down.") + "    " + stand;
                    // A balance below minBet*100 cannot place the minimum bet, matching the check
                    // Draw uses for the seat's middle line.
                    if (seat.Balance < tuning.minBet * 100) return Texts.T("You have no money left to bet.") + "    " + stand;
                    return Texts.F("{0}: less    {1}: more    {2}: bet {3}", LeftName(), RightName(), Name(GameKey.Use), BlackjackRules.Money(seat.Bet)) + "    " + stand;
                case TablePhase.Insurance:
                    if (seat.Insurance != 1) return stand;
                    // The insurance price shown is half the first hand's bet, or zero with no
                    // hand: a bet of 1000 offers insurance for 500.
                    return Texts.F("{0}: insurance ({1})    {2}: no insurance", Name(GameKey.Use), BlackjackRules.Money(seat.Hands.Count > 0 ? seat.Hands[0].Bet / 2 : 0), Name(GameKey.PutAway)) + "    " + stand;
                case TablePhase.Playing:
                    if (v.ActiveSeat != mySeat) return stand;
                    TableView.HandView hand = seat.Hands[v.ActiveHand];
                    string line = Texts.F("{0}: hit    {1}: stand", Name(GameKey.Use), Name(GameKey.PutAway));
                    // A split ace hand is one made by a split, still holding two cards, whose
                    // first card is an ace; CanDouble is told of it.
                    bool splitAces = hand.FromSplit && hand.Cards.Count == 2 && Card.IsAce(hand.Cards[0]);
                    if (BlackjackRules.CanDouble(hand.Cards, splitAces, seat.Balance, hand.Bet))
                        line += "    " + Texts.F("{0}: double", Name(GameKey.Drop));
                    if (BlackjackRules.CanSplit(hand.Cards, seat.Split, seat.Balance, hand.Bet))
                        line += "    " + Texts.F("{0}: split", Name(GameKey.Crouch));
                    return line;
                default:
                    return stand;
            }
        }

        /// The key's name for the way the player is actually playing: on a pad the button, otherwise the key.
        static string Name(GameKey key)
        {
            // On a pad the button's name is used if it has one; otherwise the keyboard binding is
            // shown.
            if (UiStyle.UsingPad)
            {
                string button = KeyBindings.Pad(key);
                if (!string.IsNullOrEmpty(button)) return button;
            }
            return KeyBindings.Key(key);
        }
        /// <summary>
        /// On a pad, left and right are the stick, named by fixed translated text instead of a
        /// binding.
        /// </summary>
        static string LeftName() { return UiStyle.UsingPad ? Texts.T("Stick left") : KeyBindings.Key(GameKey.Left); }
        static string RightName() { return UiStyle.UsingPad ? Texts.T("Stick right") : KeyBindings.Key(GameKey.Right); }

        /// Offline the speaker is the player. Online the seat's character name is used;
        /// "Player" is the last resort.
        public static string NameOf(ulong id)
        {
            // Offline every seat is named "You".
            if (!GameManager.Online) return Texts.T("You");
            NetPlayer player = NetPlayer.Of(id);
            CharacterRoster roster = CharacterRoster.Load();
            // A missing player, a missing roster or an empty roster name all lead to "Player".
            string name = player != null && roster != null ? roster.NameOf(player.Character.Value) : "";
            return string.IsNullOrEmpty(name) ? Texts.T("Player") : name;
        }
    }
}
