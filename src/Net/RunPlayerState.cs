namespace Husk.Net
{
    /// <summary>
    /// Where each player stands in a round.
    /// </summary>
    public enum RunPlayerState
    {
        /// <summary>
        /// Up is zero, so an unset player state reads as Up.
        /// </summary>
        Up,
        Downed,
        Escaped,
        LeftBehind,
    }
}
