namespace Husk.Creatures
{
    /// <summary>
    /// What the last prank did to the one it hit.
    /// </summary>
    public enum WillieEffect : byte
    {
        /// <summary>
        /// None is zero; byte backing allows at most 256 effects.
        /// </summary>
        None,
        Jolt,
        Pie,
        Soot,
        Slip,
    }
}
