using UnityEngine;

namespace Husk.Net
{
    /// <summary>
    /// Which game a previous run of this program left, kept in the player preferences where the next
    /// run of the program can read it. A ticket is thrown away once it is too old to be the game they left.
    /// </summary>
    public static class RejoinTicket
    {
        private const string BaseKey = "husk.coop.rejoin";

        // A ticket older than this is not taken as the game the player left.
        public const double MaxAgeHours = 4.0;

        /// <summary>
        /// One saved record: where the game was, its code, this player's token and when it was
        /// written.
        /// </summary>
        public struct Ticket
        {
            public string address;
            public string code;
            public string token;
            public long writtenUtcTicks;
        }

        // Where the record lives. A test run keeps its own key, so two copies of the program on one
        // machine do not read each other's tickets.
        private static string Key => CoopLaunch.TestTicketName == null
            ? BaseKey
            : BaseKey + ".test." + CoopLaunch.TestTicketName;

        /// <summary>One line, so the three things and when they were said stand together.</summary>
        public static string Format(Ticket t) =>
            Clean(t.address) + "\t" + Clean(t.code) + "\t" + Clean(t.token) + "\t" + t.writtenUtcTicks;

        /// <summary>Rejects an empty address or token, a damaged line and one older than MaxAgeHours. The
        /// time is passed in so a test decides how old a ticket is.</summary>
        public static bool TryParse(string text, long nowUtcTicks, out Ticket ticket)
        {
            ticket = default;
            if (string.IsNullOrEmpty(text)) return false;
            string[] field = text.Split('\t');
            // Exactly four fields. The code may be empty, but the address and token may not.
            if (field.Length != 4 || field[0].Length == 0 || field[2].Length == 0) return false;
            if (!long.TryParse(field[3], out long written)) return false;
            // For example, a ticket written five hours ago gives 5.0 and is refused. A time ahead
            // of now gives a negative age and is refused too.
            double age = (nowUtcTicks - written) / (double)System.TimeSpan.TicksPerHour;
            if (age < 0 || age > MaxAgeHours) return false;
            ticket = new Ticket { address = field[0], code = field[1], token = field[2], writtenUtcTicks = written };
            return true;
        }

        /// <summary>
        /// Tabs and line breaks become spaces, so a value can never add a field or a line. For
        /// example, "a\tb" is written as "a b".
        /// </summary>
        private static string Clean(string s) => (s ?? "").Replace("\t", " ").Replace("\n", " ").Replace("\r", " ").Trim();

        public static void Save(string address, string code, string token)
        {
            // Without an address or token nothing is written, and any ticket already saved stays
            // as it was.
            if (string.IsNullOrEmpty(address) || string.IsNullOrEmpty(token)) return;
            PlayerPrefs.SetString(Key, Format(new Ticket
            {
                address = address, code = code, token = token, writtenUtcTicks = System.DateTime.UtcNow.Ticks
            }));
            // Written out now rather than left for a normal quit, so the ticket is still there if
            // the program does not close cleanly.
            PlayerPrefs.Save();
        }

        public static bool TryLoad(out Ticket ticket) =>
            TryParse(PlayerPrefs.GetString(Key, ""), System.DateTime.UtcNow.Ticks, out ticket);

        public static void Clear()
        {
            // Nothing is written when there is no ticket to delete.
            if (!PlayerPrefs.HasKey(Key)) return;
            PlayerPrefs.DeleteKey(Key);
            PlayerPrefs.Save();
        }

        /// <summary>
        /// Spaces at either end and letter case are ignored when comparing addresses.
        /// </summary>
        public static bool IsFor(Ticket t, string address) =>
            string.Equals((t.address ?? "").Trim(), (address ?? "").Trim(), System.StringComparison.OrdinalIgnoreCase);

        // Forgotten between play sessions.
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            offered = false;
        }

        private static bool offered;

        /// <summary>Once per start of the program, and only when this is not a dedicated server, there is
        /// no network running and the ticket is not our own token. The message is set only when nothing
        /// else has been reported yet.</summary>
        public static void OfferOnceAfterRestart()
        {
            if (offered) return;
            // Set before the checks, so a start that fails them is not offered again later in the
            // same run of the program.
            offered = true;
            if (CoopLaunch.IsDedicatedServer || CoopNetwork.Instance != null) return;
            // A ticket carrying this program's own current token is not offered.
            if (!TryLoad(out Ticket t) || t.token == CoopNetwork.PlayerToken) return;
            if (string.IsNullOrEmpty(CoopNetwork.LastMessage))
                CoopNetwork.LastMessage = Core.Texts.Wire(
                    "You were in a game on {0} when HUSK closed. Press Join to get back in.", t.address);
        }
    }
}
