/*
 * Byte-backed thing kinds, so each value fits in one byte.
 */
namespace Husk.Items
{
    /// <summary>
    /// What a thing is.
    /// </summary>
    public enum ThingKind : byte
    {
        /// <summary>
        /// None is 0, the value of a default or zeroed field.
        /// </summary>
        None,
        HouseItem,
        Cigarettes,
        Bottle,
        MedKit,
        Food,
        Water,
        Inhaler,
        Flashlight,
        Battery,
        Radio,
        PlanePart,
        PlaneSeat,
        Carbide,
        PlaneKeys,
        WalkieTalkie,
    }
}
