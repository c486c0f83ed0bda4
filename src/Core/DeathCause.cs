namespace Husk.Core
{
    /// <summary>
    /// What the end screen says killed the player.
    /// </summary>
    public enum DeathCause
    {
        /// <summary>
        /// Corn is zero, so an unset cause reads as Corn.
        /// </summary>
        Corn,
        Figure,
        Dog,
        River,
        Fall,
        Mimic,
        Willie,
    }
}
