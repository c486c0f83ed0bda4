namespace Husk.Cards
{
    /// <summary>
    /// One input from a player at the felt.
    /// </summary>
    public enum TableAction : byte
    {
        /// <summary>
        /// BetUp is zero, so a default or unset action reads as BetUp.
        /// </summary>
        BetUp,
        BetDown,
        PlaceBet,
        Hit,
        Stand,
        Double,
        Split,
        InsuranceYes,
        InsuranceNo,
    }
}
