namespace Husk.Creatures
{
    /// <summary>Which set piece he's at. Zero is none.</summary>
    public enum WillieTrick : byte
    {
        None,
        /// <summary>
        /// Knife, Pie, Bomb and Tacks are each one higher here than in WillieHeld.
        /// </summary>
        Anchor,
        Knife,
        Pie,
        Bomb,
        Peel,
        Tacks,
        Grab,
    }
}
