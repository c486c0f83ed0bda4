using System;
using UnityEngine;
using Husk.Core;

namespace Husk.UI
{
    /// <summary>
    /// "How the run went" on the end card -- everyone who shared it, with how
    /// long they stayed up, what they collected, how often they went down, who
    /// they helped up, and how far they walked.
    /// </summary>
    public static class RunSummaryTable
    {
        /// <summary>
        /// Same order as the cells built in Draw; index 4 ("Downed") is drawn in the quiet style.
        /// </summary>
        static readonly string[] Headings = { "", "Lasted", "Items", "Parts", "Downed", "Helped up", "Walked" };
        /// <summary>
        /// These sum to 1.00 of the table's width: 0.17 + 0.10 + 0.08 + 0.08 + 0.33 + 0.11 + 0.13.
        /// </summary>
        static readonly float[] Widths = { 0.17f, 0.10f, 0.08f, 0.08f, 0.33f, 0.11f, 0.13f };   // the name over the middle, the numbers over their columns, and "Downed" over a wider box for its words

        static readonly string[] HeadingsWithCards = { "", "Lasted", "Items", "Parts", "Downed", "Helped up", "Walked", "Cards" };
        /// <summary>
        /// These also sum to 1.00. Each column gives up a little room for "Cards".
        /// </summary>
        static readonly float[] WidthsWithCards = { 0.15f, 0.09f, 0.07f, 0.07f, 0.29f, 0.10f, 0.11f, 0.12f };

        /// <summary>What a line won or lost at the card table, or a dash for
        /// one who did not play.</summary>
        public static string CardsWords(Husk.Net.RunSummary.Line l)
            => l.played ? (l.winnings > 0 ? "+" : "") + Husk.Cards.BlackjackRules.Money(l.winnings) : "-";

        /// <summary>How tall the table is, for the caller's own layout.</summary>
        public static float Height(int lines, float s)
            => (36 + 34 * Mathf.Max(1, lines) + (BonusShown(Shown) ? 34 : 0)) * s;   // and the bonus row, under the table it belongs to

        // The summary the table shows: the tour's when it has one, otherwise the
        // last run's.
        public static Husk.Net.RunSummary TourSummary;

        /// <summary>
        /// The tour's summary, when one is set, takes the place of the last run's.
        /// </summary>
        public static Husk.Net.RunSummary Shown => TourSummary ?? Husk.Net.RunSummary.Last;

        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() => TourSummary = null;

        /// <summary>
        /// The bonus row belongs only to the very summary object the bonus was given with, and only
        /// when the bonus is above zero.
        /// </summary>
        static bool BonusShown(Husk.Net.RunSummary summary)
            => summary != null && summary == Husk.Cards.BlackjackMoney.BonusSummary && Husk.Cards.BlackjackMoney.BonusGiven > 0;

        public static void Draw(Husk.Net.RunSummary summary, float top, float width, float s)
        {
            // Nothing is drawn for no summary or no lines, although Height still counts one row.
            if (summary == null || summary.Lines.Count == 0) return;
            bool cardsPlayed = false;
            // One player at the card table is enough to add the column, and then those who did not
            // play show "-".
            foreach (var l in summary.Lines) if (l.played) cardsPlayed = true;
            var headings = cardsPlayed ? HeadingsWithCards : Headings;
            var widths = cardsPlayed ? WidthsWithCards : Widths;
            float left = (Screen.width - width) * 0.5f;
            float row = 34f * s;
            // one panel behind all of it, so the numbers read over the credits
            UiStyle.Fill(new Rect(left - 18f * s, top - 10f * s, width + 36f * s, Height(summary.Lines.Count, s) + 20f * s),
                         new Color(0, 0, 0, 0.45f));
            var headStyle = UiStyle.Text(UiStyle.Face.Heading, 20, UiStyle.Muted, TextAnchor.MiddleCenter, FontStyle.Normal);
            float x = left;
            for (int i = 0; i < headings.Length; i++)
            {
                GUI.Label(new Rect(x, top, width * widths[i], 30f * s), Texts.T(headings[i]), headStyle);
                x += width * widths[i];
            }
            // a rule under the headings
            UiStyle.Fill(new Rect(left + width * 0.05f, top + 32f * s, width * 0.9f, Mathf.Max(1f, 1.5f * s)),
                         new Color(UiStyle.Muted.r, UiStyle.Muted.g, UiStyle.Muted.b, 0.5f));

            var roster = Husk.Net.CharacterRoster.Load();
            // With no network, ulong.MaxValue stands for no local player.
            ulong self = Husk.Net.CoopNetwork.Instance != null ? Husk.Net.CoopNetwork.Instance.LocalId : ulong.MaxValue;
            var nameStyle = UiStyle.Text(UiStyle.Face.Heading, 21, UiStyle.Pale, TextAnchor.MiddleLeft, FontStyle.Normal);
            var numStyle = UiStyle.Text(UiStyle.Face.Typed, 18, UiStyle.Pale, TextAnchor.MiddleCenter, FontStyle.Normal);
            var quietStyle = UiStyle.Text(17, UiStyle.Pale, TextAnchor.MiddleCenter, FontStyle.Italic);
            float y = top + 36f * s;
            foreach (var l in summary.Lines)
            {
                string name = roster != null ? roster.NameOf(l.character) : "";
                if (string.IsNullOrEmpty(name)) name = Texts.T("Player");
                if (l.id == self) name += Texts.T(" (you)");
                // Eight cells, but the loop runs to headings.Length, so without the card column
                // only the first seven are drawn.
                var cells = new[]
                {
                    name,
                    Husk.Net.RunSummary.Clock(l.seconds),
                    l.items.ToString(),
                    l.parts.ToString(),
                    Husk.Net.RunSummary.DownsWords(l),
                    l.revives.ToString(),
                    Husk.Net.RunSummary.Distance(l.metres),
                    CardsWords(l),
                };
                x = left;
                for (int i = 0; i < headings.Length; i++)
                {
                    var cell = new Rect(x, y, width * widths[i], row);
                    GUIStyle st = i == 0 ? nameStyle : (i == 4 ? quietStyle : numStyle);
                    GUI.Label(i == 0 ? new Rect(cell.x + 6f * s, cell.y, cell.width - 6f * s, cell.height) : cell, cells[i], st);
                    x += width * widths[i];
                }
                y += row;
            }
            // the card table's bonus for the run, under the table it is part of
            if (BonusShown(summary))
                GUI.Label(new Rect(left, y, width, row),
                    Texts.F("+{0} for the card table", Husk.Cards.BlackjackRules.Money(Husk.Cards.BlackjackMoney.BonusGiven)),
                    UiStyle.Text(UiStyle.Face.Heading, 19, UiStyle.Sage, TextAnchor.MiddleCenter, FontStyle.Normal));
        }
    }
}
