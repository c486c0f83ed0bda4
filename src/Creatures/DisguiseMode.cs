namespace Husk.Creatures
{
    /// <summary>What the mimic is doing while it wears a player's shape.</summary>
    public enum DisguiseMode
    {
        /// <summary>
        /// Tagging is zero, so an unset mode reads as Tagging.
        /// </summary>
        Tagging,
        Searching,
        Apart,
        Idling,
        Luring,
    }
}
