namespace Husk.Net
{
    /// <summary>
    /// What a catch attempt came back as.
    /// </summary>
    public enum CatchAnswer : byte
    {
        Escaped,
        Failed,
        /// <summary>
        /// Slipped and NotUsed are each one higher here than in CatchResult.
        /// </summary>
        Slipped,
        NotUsed,
    }
}
