namespace Husk.World
{
    /// <summary>What the soldier's body is doing.</summary>
    public enum SoldierDo
    {
        /// <summary>
        /// Nothing is zero, so an unset action reads as Nothing.
        /// </summary>
        Nothing,
        Wave,
        Aim,
        Shoot,
    }
}
