namespace Husk.Net
{
    /// <summary>How a round ended, for the end screen to say which it was.</summary>
    public enum RunOutcome
    {
        /// <summary>Still on.</summary>
        None,

        /// <summary>
        /// Escaped is one and AllDowned two, after None at zero.
        /// </summary>
        Escaped,

        AllDowned,
    }
}
