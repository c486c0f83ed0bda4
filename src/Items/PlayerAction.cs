namespace Husk.Items
{
    /// <summary>
    /// What a player is doing right now.
    /// </summary>
    public enum PlayerAction : byte
    {
        /// <summary>
        /// None is zero, the value of any unset action.
        /// </summary>
        None,
        Smoking,
        Drinking,
        MedKit,
        Eating,
        DrinkingWater,
        Inhaler,
        LoadingBatteries,
        FuellingLamp,
    }
}
