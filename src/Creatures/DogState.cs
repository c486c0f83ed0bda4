/*
 * Dog states; Lurking is 0, the default of an unset field.
 */
namespace Husk.Creatures
{
    public enum DogState
    {
        Lurking,
        Rising,
        Staring,
        Dropping,
        Charging,
        Hiding,
    }
}
