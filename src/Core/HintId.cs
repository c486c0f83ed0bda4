namespace Husk.Core
{
    /// <summary>
    /// The controls you can learn as you go.
    /// </summary>
    public enum HintId
    {
        /// <summary>
        /// Lighter is zero; hints are numbered by their order here.
        /// </summary>
        Lighter,
        BurnCorn,
        SprayCan,
        Bag,
        Ladder,
        Revive,
        Radio,
        ShutPlace,
        DebugMode,
    }
}
