namespace Husk.Net
{
    /// <summary>
    /// What kind of pickup a networked pickup is.
    /// </summary>
    public enum PickupKind : byte
    {
        /// <summary>
        /// Item is zero, so an unset pickup reads as Item.
        /// </summary>
        Item,
        Fuel,
        Spray,
        Comfort,
        Thing,
        Dropped,
        PlanePart,
    }
}
