namespace Husk.Player
{
    /// <summary>
    /// How uneasy Logan is.
    /// </summary>
    public enum LoganMood : byte
    {
        /// <summary>
        /// Byte-backed; Together is zero, the value of any unset mood.
        /// </summary>
        Together,
        Alone,
        Isolated,
    }
}
