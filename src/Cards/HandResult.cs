namespace Husk.Cards
{
    /// <summary>
    /// How a round ended for one hand at the felt.
    /// </summary>
    public enum HandResult : byte
    {
        /// <summary>
        /// None is zero, so a hand not yet given a result reads as None.
        /// </summary>
        None,
        Win,
        Blackjack,
        Push,
        Lose,
        Bust,
    }
}
