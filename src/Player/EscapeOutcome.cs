namespace Husk.Player
{
    public enum EscapeOutcome
    {
        /// <summary>Still going, or still waiting to hear how it went.</summary>
        Running,

        /// <summary>
        /// Escaped is one and Failed two, after Running at zero.
        /// </summary>
        Escaped,
        Failed,
    }
}
