/*
 * Figure phases; Dormant is 0, the value an unset field holds.
 */
namespace Husk.Figure
{
    public enum FigurePhase
    {
        Dormant,
        Approaching,
        Watching,
        Away,
        Burned,
    }
}
