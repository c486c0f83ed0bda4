namespace Husk.Creatures
{
    /// <summary>
    /// What the skunk is doing this second.
    /// </summary>
    public enum RiverState
    {
        /// <summary>
        /// Submerged is zero, the default of any unset skunk state.
        /// </summary>
        Submerged,
        Surfacing,
        ClimbingOut,
        Chasing,
        Striking,
        Flinching,
        Returning,
        Diving,
    }
}
