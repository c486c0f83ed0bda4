/*
 * Holds the game's title text and its item total as compile-time constants.
 */
namespace Husk.Core
{
    public static class GameInfo
    {
        public const string Title = "HUSK";
        public const int TotalItems = 8;
    }
}
