/*
 * Lists the milestones as int enum values, numbered in the order they are declared.
 */
namespace Husk.Core
{
    /// <summary>The fixed list of milestones.</summary>
    public enum AchievementId
    {
        /// <summary>
        /// OutTheDoor is 0, so inserting a member renumbers every one after it.
        /// </summary>
        OutTheDoor,
        AllEight,
        HelpingHand,
        TheHunt,
        Whistle,
        WheelsUp,
        SteamboatNight,
        NobodyLeft,
        Untouched,
        QuickExit,
        Ladder,
        Smoke,
        CricketDown,
        WholeCrew,
        Blackjack,
        DoubleOrNothing,
        HighRoller,
        HouseWins,
    }
}
