namespace Husk.World
{
    /// <summary>
    /// What the soldier says.
    /// </summary>
    public enum SoldierLine
    {
        /// <summary>
        /// None is zero, so an unset line reads as None.
        /// </summary>
        None,
        Halt,
        RoadClosed,
        TurnBack,
        BackUp,
        GetInside,
        GoHome,
        TurnBackAngry,
        LastWarning,
        WarningShot,
    }
}
