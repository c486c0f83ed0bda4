using System.Globalization;

namespace Husk.Net.Steam
{
    /// <summary>
    /// Which Steam app this build runs as, and the text of the steam_appid.txt file that tells Steamworks the same.
    /// </summary>
    public static class SteamAppId
    {
        /// <summary>The app id this build runs as.</summary>
        public const uint Value = 480;

        /// <summary>Valve's own test app.</summary>
        public const uint ValveTestApp = 480;

        /// <summary>The file Steamworks reads the app id from when the game is started outside Steam.</summary>
        public const string FileName = "steam_appid.txt";

        /// <summary>True while this build runs as Valve's test app.</summary>
        public static bool IsTestApp => Value == ValveTestApp;

        /// <summary>
        /// Invariant culture keeps the text plain digits whatever the machine's locale. For the app
        /// id 480 this is "480".
        /// </summary>
        public static string FileText => Value.ToString(CultureInfo.InvariantCulture);
    }
}
