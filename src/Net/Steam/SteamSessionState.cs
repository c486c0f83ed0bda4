namespace Husk.Net.Steam
{
    /// <summary>
    /// Where hosting or joining has got to.
    /// </summary>
    public enum SteamSessionState
    {
        /// <summary>
        /// Off is zero, one below Idle; an unset state reads as Off.
        /// </summary>
        Off,
        Idle,
        OpeningLobby,
        Hosting,
        EnteringLobby,
        Connecting,
        Joined,
    }
}
