/*
 * Letter states; Waiting is 0, so an unset field reads as Waiting.
 */
namespace Husk.Player
{
    public enum LetterState
    {
        Waiting,
        Right,
        Wrong,
    }
}
