using Husk.Core;
using Husk.Net;

namespace Husk.Net.Steam
{
    /// <summary>
    /// Whether the host of a Steam game gets the playtest powers, as Core's playtester rule decides.
    /// </summary>
    public static class PlaytesterLink
    {
        /// <summary>
        /// Read afresh on every access, with nothing cached here.
        /// </summary>
        public static bool HostIsPlaytester => Husk.Core.Playtester.IsPlaytester;
    }
}
