/*
 * Named spots, numbered from Field at 0 in the order they are declared.
 */
namespace Husk.Core
{
    public enum CompareSpot
    {
        Field,
        Far,
        Yard,
        Fog,
        Sky,
        Room,
        Wall,
        HouseCorn,
        Barn,
        Cobweb,
    }
}
