/*
 * Playback states; Stopped is 0, the default of an unset field.
 */
namespace Husk.Items
{
    public enum RadioState
    {
        Stopped,
        Playing,
        Paused,
    }
}
