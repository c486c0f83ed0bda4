namespace Husk.Creatures
{
    /// <summary>
    /// What the mimic is doing this instant.
    /// </summary>
    public enum MimicState
    {
        /// <summary>
        /// Roaming is zero, so an unset state reads as Roaming.
        /// </summary>
        Roaming,
        Stalking,
        Striking,
        GoingToCopy,
        Copying,
        Disguised,
        GoingToFood,
        Eating,
        Revealing,
        Scurrying,
    }
}
