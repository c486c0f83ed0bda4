namespace Husk.Cards
{
    /// <summary>
    /// The shared round state, the same for everyone at the felt.
    /// </summary>
    public enum TablePhase : byte
    {
        /// <summary>
        /// Waiting is zero, the phase any unset value falls back to.
        /// </summary>
        Waiting,
        Betting,
        Insurance,
        Playing,
        Dealer,
        Results,
        Closed,
    }
}
