namespace Husk.Creatures
{
    /// <summary>Which prop hangs in his hand.</summary>
    public enum WillieHeld
    {
        /// <summary>
        /// None is zero, the value of any unset held prop.
        /// </summary>
        None,
        Knife,
        Pie,
        Bomb,
        BananaPeel,
        Tacks,
    }
}
