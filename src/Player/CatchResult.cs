namespace Husk.Player
{
    /// <summary>
    /// What an attempt at a catch came back as, on the client.
    /// </summary>
    public enum CatchResult
    {
        Held,
        /// <summary>
        /// Slipped is 1 here but 2 in CatchAnswer.
        /// </summary>
        Slipped,
        NotUsed,
    }
}
