/*
 * Game states; Playing is 0, so an unset GameState reads as Playing.
 */
namespace Husk.Core
{
    public enum GameState
    {
        Playing,
        Reading,
        Paused,
        Won,
        Dying,
        Dead,
    }
}
