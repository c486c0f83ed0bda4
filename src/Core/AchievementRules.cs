/*
 * Decides achievements from plain values. During turns a Live snapshot of the night into the
 * achievements it already satisfies. AtTheEnd reads the run's closing RunSummary for the local
 * player. NightAtTheEnd, Crew and WholeCrewDone settle the per-character night achievements and
 * the whole-crew one. Nothing here stores what was earned: each call returns a fresh list, and the
 * caller filters repeats, as AchievementWatch does with its per-run set. SteamName, Title and
 * Description map each AchievementId to its store name and text, and the counts in descriptions
 * come from the same AchievementTuning the checks use.
 */
using System.Collections.Generic;
using Husk.Cards;
using Husk.Net;

namespace Husk.Core
{
    /// <summary>
    /// The achievement rules as plain functions. A caller hands in what the run did
    /// and reads back what was earned.
    /// </summary>
    public static class AchievementRules
    {
        /// <summary>Cricket's character id.</summary>
        public const string CricketId = "eric";

        /// <summary>How far along a ladder counts as having started at the bottom.</summary>
        public const float LadderFootReach = 0.6f;

        /// <summary>
        /// "{0}'s Night" is the fallback title of a night achievement, used when
        /// NightTitles holds none for the character.
        /// </summary>
        public const string NightTitlePattern = "{0}'s Night";

        /// <summary>Night achievement titles, by character id.</summary>
        public static readonly Dictionary<string, string> NightTitles =
            new Dictionary<string, string>();

        // Reaching the top counts only for a climb that started near the foot of the ladder.
        public static bool ClimbCounts(float startedAlong, bool steppedOffAtTop)
        {
            // Both conditions must hold: a climb started 0.5 of the way along that ends at the top
            // counts, one started at 0.7 does not, and exactly 0.6 still counts.
            return steppedOffAtTop && startedAlong <= LadderFootReach;
        }

        /// <summary>The achievement's Steam API name.</summary>
        public static string SteamName(AchievementId id)
        {
            // Each listed id has a fixed Steam API name; any other id falls back to HUSK_ plus the
            // enum's ToString, so a new enum value still gets a name rather than nothing.
            switch (id)
            {
                case AchievementId.OutTheDoor: return "HUSK_OUT_THE_DOOR";
                case AchievementId.AllEight: return "HUSK_ALL_EIGHT";
                case AchievementId.HelpingHand: return "HUSK_HELPING_HAND";
                case AchievementId.TheHunt: return "HUSK_THE_HUNT";
                case AchievementId.Whistle: return "HUSK_WHISTLE";
                case AchievementId.WheelsUp: return "HUSK_WHEELS_UP";
                case AchievementId.SteamboatNight: return "HUSK_STEAMBOAT_NIGHT";
                case AchievementId.NobodyLeft: return "HUSK_NOBODY_LEFT";
                case AchievementId.Untouched: return "HUSK_UNTOUCHED";
                case AchievementId.QuickExit: return "HUSK_QUICK_EXIT";
                case AchievementId.Ladder: return "HUSK_LADDER";
                case AchievementId.Smoke: return "HUSK_SMOKE";
                case AchievementId.CricketDown: return "HUSK_CRICKET_DOWN";
                case AchievementId.WholeCrew: return "HUSK_WHOLE_CREW";
                case AchievementId.Blackjack: return "HUSK_BLACKJACK";
                case AchievementId.DoubleOrNothing: return "HUSK_DOUBLE_OR_NOTHING";
                case AchievementId.HighRoller: return "HUSK_HIGH_ROLLER";
                case AchievementId.HouseWins: return "HUSK_HOUSE_WINS";
                default: return "HUSK_" + id;
            }
        }

        /// <summary>
        /// Display titles, with the enum's own name as the fallback for an id not listed.
        /// </summary>
        public static string Title(AchievementId id)
        {
            switch (id)
            {
                case AchievementId.OutTheDoor: return "Fresh Air";
                case AchievementId.AllEight: return "Everything In Its Place";
                case AchievementId.HelpingHand: return "Not Today";
                case AchievementId.TheHunt: return "Eight of Eleven";
                case AchievementId.Whistle: return "Who Blew That?";
                case AchievementId.WheelsUp: return "Wheels Up";
                case AchievementId.SteamboatNight: return "Steamboat Survivor";
                case AchievementId.NobodyLeft: return "Nobody Left Behind";
                case AchievementId.Untouched: return "Not a Scratch";
                case AchievementId.QuickExit: return "Under the Wire";
                case AchievementId.Ladder: return "Higher Ground";
                case AchievementId.Smoke: return "FSC";
                case AchievementId.CricketDown: return "Weight loss";
                case AchievementId.WholeCrew: return "The Whole Crew";
                case AchievementId.Blackjack: return "Blackjack!";
                case AchievementId.DoubleOrNothing: return "Double or Nothing";
                case AchievementId.HighRoller: return "High Roller";
                case AchievementId.HouseWins: return "The House Always Wins";
                default: return id.ToString();
            }
        }

        /// <summary>
        /// Player-facing text. The counts come from the tuning passed in, so the AllEight text
        /// follows t.houseItems just as the check in During does.
        /// </summary>
        public static string Description(AchievementId id, AchievementTuning t)
        {
            switch (id)
            {
                case AchievementId.OutTheDoor:
                    return "Step out of the farmhouse onto the farm.";
                case AchievementId.AllEight:
                    return "Find all " + t.houseItems + " things in the house in one night.";
                case AchievementId.HelpingHand:
                    return "Help a downed friend back to their feet.";
                case AchievementId.TheHunt:
                    return "Fit " + PlaneRules.HuntAfterParts + " parts to the plane.";
                case AchievementId.Whistle:
                    return "Pick up the brass steam whistle on the prairie.";
                case AchievementId.WheelsUp:
                    return "Fly out in the Cessna.";
                case AchievementId.SteamboatNight:
                    // The tuning value is in minutes here, while AtTheEnd compares it as seconds
                    // after multiplying by 60.
                    return "Fly out after Willie has been awake for " + t.willieAwakeMinutes + " minutes.";
                case AchievementId.NobodyLeft:
                    return "Fly out with every one of your friends aboard.";
                case AchievementId.Untouched:
                    return "Fly out without once being downed.";
                case AchievementId.QuickExit:
                    return "Fly out within " + t.quickExitMinutes + " minutes.";
                case AchievementId.Ladder:
                    return "Climb a ladder all the way to the top.";
                case AchievementId.Smoke:
                    return "Smoke a cigarette.";
                case AchievementId.CricketDown:
                    return "Go down while playing as Cricket.";
                case AchievementId.WholeCrew:
                    // Counts the released crew at call time by loading the roster and spelling the
                    // count, so nine released characters read as "the nine"; past twelve, digits
                    // appear instead.
                    return "Play a night as every one of the " + NumberWord(Crew(CharacterRoster.Load()).Count) + ".";
                case AchievementId.Blackjack:
                    return "Be dealt a blackjack at the card table.";
                case AchievementId.DoubleOrNothing:
                    return "Win a hand you doubled down on.";
                case AchievementId.HighRoller:
                    return "Have $1,000 at the card table.";
                case AchievementId.HouseWins:
                    return "Lose your last dollar at the card table.";
                default: return "";
            }
        }

        /// <summary>
        /// Yields every AchievementId lazily, in the order Enum.GetValues returns them, which is by
        /// underlying value.
        /// </summary>
        public static IEnumerable<AchievementId> All()
        {
            foreach (AchievementId id in System.Enum.GetValues(typeof(AchievementId)))
                yield return id;
        }

        /// <summary>
        /// What the run has done so far — everything tonight's character might have
        /// earned.
        /// </summary>
        public static List<AchievementId> During(Live live, bool debugUsed, AchievementTuning t)
        {
            // A new list on each call; an achievement whose condition stays true is returned again
            // every frame it is asked for, so the caller must drop repeats.
            var earned = new List<AchievementId>();
            // A run with debug used earns nothing, checked before any flag.
            if (debugUsed) return earned;
            if (live.outside) earned.Add(AchievementId.OutTheDoor);
            // At or above the tuned count: with houseItems at 8, finding 8 or 9 items both
            // qualify.
            if (live.itemsFound >= t.houseItems) earned.Add(AchievementId.AllEight);
            if (live.huntStarted) earned.Add(AchievementId.TheHunt);
            if (live.tookWhistle) earned.Add(AchievementId.Whistle);
            if (live.climbedLadder) earned.Add(AchievementId.Ladder);
            if (live.smoked) earned.Add(AchievementId.Smoke);
            // CricketDown needs both being down and playing the character whose id is CricketId.
            if (live.down && live.character == CricketId) earned.Add(AchievementId.CricketDown);
            if (live.cards.dealtBlackjack) earned.Add(AchievementId.Blackjack);
            if (live.cards.wonDoubled) earned.Add(AchievementId.DoubleOrNothing);
            if (live.cards.highRoller) earned.Add(AchievementId.HighRoller);
            if (live.cards.lostItAll) earned.Add(AchievementId.HouseWins);
            return earned;
        }

        /// <summary>
        /// Reads the finished run for the player whose line id equals me. HelpingHand and
        /// CricketDown are granted whatever the ending; everything after them needs this player to
        /// have escaped.
        /// </summary>
        public static List<AchievementId> AtTheEnd(RunSummary summary, ulong me,
                                                   float willieAwakeSeconds, bool debugUsed,
                                                   AchievementTuning t,
                                                   string myCharacter = null)
        {
            var earned = new List<AchievementId>();
            if (debugUsed || summary == null) return earned;
            RunSummary.Line mine = null;
            int players = 0, escaped = 0;
            // One pass finds the local line and tallies who took part. Lines that Left count
            // neither as players nor as escaped, so lines Escaped, Escaped, Left tally 2 players
            // and 2 escaped.
            foreach (var line in summary.Lines)
            {
                if (line.id == me) mine = line;
                if (line.end == RunSummary.End.Left) continue; // not in the flight, not in the tally
                players++;
                if (line.end == RunSummary.End.Escaped) escaped++;
            }
            // A summary with no line for me earns nothing, even when other players escaped.
            if (mine == null) return earned;
            if (mine.revives >= 1) earned.Add(AchievementId.HelpingHand);
            if (myCharacter == CricketId)
            {
                // Either a recorded downing or ending the run downed counts, so escaping after
                // being downed once still earns it.
                if (mine.TimesDowned > 0 || mine.end == RunSummary.End.Downed)
                    earned.Add(AchievementId.CricketDown);
            }
            // Everything below needs this player's escape.
            if (mine.end != RunSummary.End.Escaped) return earned;
            earned.Add(AchievementId.WheelsUp);
            // Minutes become seconds: with willieAwakeMinutes at 10 the threshold is 600 seconds,
            // and exactly 600 counts.
            if (willieAwakeSeconds >= t.willieAwakeMinutes * 60f)
                earned.Add(AchievementId.SteamboatNight);
            // Needs enough participants and every one of them escaping. With nobodyLeftPlayers at
            // 2, a solo escape never earns it, and two escapes out of two do.
            if (players >= t.nobodyLeftPlayers && escaped == players)
                earned.Add(AchievementId.NobodyLeft);
            if (mine.TimesDowned == 0) earned.Add(AchievementId.Untouched);
            // Strictly under the limit: with quickExitMinutes at 45, a run of 2699 seconds earns
            // it and one of 2700 does not.
            if (mine.seconds < t.quickExitMinutes * 60f)
                earned.Add(AchievementId.QuickExit);
            return earned;
        }

        /// <summary>The Steam API name of a character's night achievement.</summary>
        public static string NightSteamName(string characterId)
        {
            // Upper-cases the id invariantly, so an id abc becomes HUSK_PLAYED_ABC whatever the
            // machine's culture.
            return "HUSK_PLAYED_" + characterId.ToUpperInvariant();
        }

        /// <summary>
        /// The title of a character's night achievement: its own from NightTitles,
        /// else "{0}'s Night" with the display name.
        /// </summary>
        public static string NightTitle(string characterId, string displayName)
        {
            // An entry that is present but empty counts as absent, so the pattern applies: display
            // name Cricket gives "Cricket's Night".
            if (NightTitles.TryGetValue(characterId, out var title) && !string.IsNullOrEmpty(title))
                return title;
            return string.Format(NightTitlePattern, displayName);
        }

        public static string NightDescription(string displayName)
        {
            return "Play a night as " + displayName + ".";
        }

        /// <summary>
        /// The character this player played tonight, or null when debug was used or
        /// the player left before the end.
        /// </summary>
        public static string NightAtTheEnd(RunSummary summary, ulong me,
                                           bool debugUsed, CharacterRoster roster)
        {
            // A missing summary or roster gives null, just as debug use does.
            if (debugUsed || summary == null || roster == null) return null;
            foreach (var line in summary.Lines)
            {
                // The first line with the local id decides. Its character index is turned into an
                // id through the roster, and an index the roster cannot resolve gives null.
                if (line.id != me) continue;
                if (line.end == RunSummary.End.Left) return null;
                var c = roster.Get(line.character);
                return c != null ? c.id : null;
            }
            // No line for the local player also means no night.
            return null;
        }

        /// <summary>
        /// Whether every character of the crew has had a night played — and the crew
        /// is not empty.
        /// </summary>
        public static bool WholeCrewDone(ICollection<string> nightsDone, IEnumerable<string> crew)
        {
            // n counts crew members so that an empty crew returns false rather than a vacuous
            // true; the first id missing from nightsDone ends the check at once.
            int n = 0;
            foreach (var id in crew)
            {
                n++;
                if (!nightsDone.Contains(id)) return false;
            }
            return n > 0;
        }

        /// <summary>Every character the roster releases, by id.</summary>
        public static List<string> Crew(CharacterRoster roster)
        {
            // A null roster gives an empty crew, which WholeCrewDone then reports as not done.
            var ids = new List<string>();
            if (roster == null) return ids;
            // Only released characters count, and any index for which the roster returns no
            // character is skipped.
            foreach (int i in roster.Released())
            {
                var c = roster.Get(i);
                if (c != null) ids.Add(c.id);
            }
            return ids;
        }

        /// <summary>
        /// "nine" rather than "9" — small counts spelled out for the description text.
        /// </summary>
        private static string NumberWord(int n)
        {
            string[] words = { "none", "one", "two", "three", "four", "five", "six",
                               "seven", "eight", "nine", "ten", "eleven", "twelve" };
            // Zero through twelve come from the table (0 gives "none"); negative numbers and
            // anything from 13 up fall back to digits.
            return n >= 0 && n < words.Length ? words[n] : n.ToString();
        }

        /// <summary>Everything the game watches during the night.</summary>
        public struct Live
        {
            public bool outside;
            /// <summary>
            /// Compared against t.houseItems in During, not against a fixed eight.
            /// </summary>
            public int itemsFound;
            public bool huntStarted;
            public bool tookWhistle;
            public bool climbedLadder;
            public bool smoked;
            /// <summary>
            /// Matched against CricketId for CricketDown.
            /// </summary>
            public string character;
            public bool down;
            public BlackjackFeats cards;
        }
    }
}
