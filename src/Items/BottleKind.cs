namespace Husk.Items
{
    /// <summary>
    /// Which spirit is in a bottle.
    /// </summary>
    public enum BottleKind
    {
        /// <summary>
        /// Whisky is zero, so an unset bottle reads as Whisky.
        /// </summary>
        Whisky,
        Rum,
        Tequila,
    }
}
