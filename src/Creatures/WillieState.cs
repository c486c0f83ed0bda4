/*
 * Byte-backed states; Asleep is 0, so a default-valued field reads as Asleep.
 */
namespace Husk.Creatures
{
    public enum WillieState : byte
    {
        Asleep,
        Waking,
        Wandering,
        Stalking,
        BoatPopping,
        Dashing,
        HoppingOff,
        Tricking,
        Gag,
    }
}
