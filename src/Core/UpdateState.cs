namespace Husk.Core
{
    /// <summary>
    /// Where the self-update stands.
    /// </summary>
    public enum UpdateState
    {
        /// <summary>
        /// Idle is zero, the value of any unset update state.
        /// </summary>
        Idle,
        Checking,
        UpToDate,
        Available,
        Downloading,
        ReadyToRestart,
        Failed,
    }
}
