namespace Husk.Creatures
{
    /// <summary>
    /// The standing effect handed from the willie to a player.
    /// </summary>
    public enum WillieGag : byte
    {
        /// <summary>
        /// None is zero, the default of any unset gag.
        /// </summary>
        None,
        Squeeze,
        AirRun,
    }
}
