/*
 * Kinds numbered from ThingsToFind at 0 in the order they are declared.
 */
namespace Husk.Creatures
{
    public enum YukiKind
    {
        ThingsToFind,
        LighterFluid,
        SprayCans,
        Cigarettes,
        Bottles,
    }
}
