namespace Husk.Player
{
    /// <summary>
    /// Something that can have its victim taken off it, and is told when the escape from it ended.
    /// </summary>
    public interface ICatcher
    {
        /// <summary>
        /// Takes the escaping player as a CatchEscape, not by id.
        /// </summary>
        void OnEscapeEnded(CatchEscape player, bool escaped);
    }
}
