using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Husk.Core;

namespace Husk.Net
{
    /// <summary>
    /// The decisions a server makes about somebody who is asking to join, kept out of anything that
    /// sits on the network so they can be checked without one.
    ///
    /// What is checked is only what is ON THE WIRE: what somebody asked to join with, and where the
    /// connection came from.
    /// </summary>
    public static class JoinCheck
    {
        /// <summary>the port a game is hosted on unless another is asked for</summary>
        public const ushort DefaultPort = 7777;

        /// <summary>
        /// What somebody typed, taken apart into where it is and the port on it: "play.example.com:7777",
        /// which is what was just copied off the games list. The port is the default where it is not written.
        /// </summary>
        public static bool TryParseAddress(string typed, out string host, out ushort port)
        {
            host = null;
            port = DefaultPort;
            if (string.IsNullOrWhiteSpace(typed)) return false;

            string text = typed.Trim();
            // Only the last colon splits. Text without one gets port 7777, and "host:" fails.
            int colon = text.LastIndexOf(':');
            if (colon >= 0)
            {
                // The port has to read as 1–65535. Zero is refused, and anything over 65535 does
                // not parse as a ushort.
                if (!ushort.TryParse(text.Substring(colon + 1), out port) || port == 0) return false;
                text = text.Substring(0, colon);
            }
            // An empty host, as in ":7777", or one with a space in it is refused.
            if (text.Length == 0 || text.Contains(" ")) return false;
            host = text;
            return true;
        }

        /// <summary>
        /// Turns a host name into an IPv4 address, waiting on the lookup where one is needed. Nothing where it cannot be
        /// looked up.
        /// </summary>
        public static string ToIPv4(string host)
        {
            // Written-out IPv4 and localhost skip the lookup, so they never block.
            string known = ToIPv4WithoutLookup(host);
            if (known != null) return known;

            try
            {
                // This blocks until DNS answers. The first IPv4 in the order returned is used, and
                // a name with only IPv6 addresses gives null.
                foreach (IPAddress address in Dns.GetHostAddresses(host))
                    if (address.AddressFamily == AddressFamily.InterNetwork) return address.ToString();
            }
            catch (SocketException) { }       // could not be looked up
            catch (ArgumentException) { }     // not a whole one to look up at all
            return null;
        }

        /// <summary>
        /// Turns a host name into an IPv4 address without holding anything up while the name is looked up.
        /// An address written out, and "localhost", are given back without asking anybody.
        /// </summary>
        public static async Task<string> LookUpIPv4(string host)
        {
            string known = ToIPv4WithoutLookup(host);
            if (known != null) return known;

            try
            {
                foreach (IPAddress address in await Dns.GetHostAddressesAsync(host))
                    if (address.AddressFamily == AddressFamily.InterNetwork) return address.ToString();
            }
            catch (SocketException) { }       // could not be looked up
            catch (ArgumentException) { }     // not a whole one to look up at all
            return null;
        }

        /// <summary>
        /// What a host name is without asking anybody, or nothing where it has to be asked.
        /// An IPv4 address written out is given back as it is, and "localhost" is the loopback address.
        /// </summary>
        public static string ToIPv4WithoutLookup(string host)
        {
            if (IPAddress.TryParse(host, out IPAddress literal) && literal.AddressFamily == AddressFamily.InterNetwork)
                return literal.ToString();
            // The name is compared without regard to case, so "LOCALHOST" also maps to loopback.
            if (string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase)) return "127.0.0.1";
            return null;
        }

        /// <summary>
        /// What somebody asking to join sends: the version, the join code where the game has one, and a token, each on
        /// its own line. A request with nothing after the first line reads as having asked with no code.
        /// </summary>
        public static string MakeRequest(string version, string joinCode, string token = "")
            => version + "\n" + (joinCode ?? "").Trim() + "\n" + (token ?? "").Trim();

        /// <summary>What a request says, however much of it is there: the version first and always, then the code and then
        /// the token, each empty where it is missing.</summary>
        public static void ReadRequest(string request, out string version, out string joinCode)
            => ReadRequest(request, out version, out joinCode, out _);

        public static void ReadRequest(string request, out string version, out string joinCode, out string token)
        {
            // Split always gives at least one element, so lines[0] exists even for null. The
            // version is not trimmed and must match exactly in Refusal.
            string[] lines = (request ?? "").Split('\n');
            version = lines[0];
            joinCode = lines.Length > 1 ? lines[1].Trim() : "";
            token = lines.Length > 2 ? lines[2].Trim() : "";
        }

        /// <summary>
        /// The decision on a code, kept apart from what sits on the port so a test can ask without either.
        /// Not case-sensitive: `WINDOW` and `window` are the same code.
        /// </summary>
        public static bool CodeMatches(string typed, string serverCode)
            => string.IsNullOrWhiteSpace(serverCode) ? true : string.Equals((typed ?? "").Trim(), serverCode.Trim(), StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Text made safe to show: never longer than max, anything that does not print left out.
        /// </summary>
        public static string Printable(string text, int max)
        {
            if (string.IsNullOrEmpty(text)) return "";
            // Max must not be negative, because the capacity would throw.
            var sb = new StringBuilder(Math.Min(text.Length, max));
            foreach (char c in text)
            {
                // Characters are counted after dropping control characters, so up to max printable
                // ones are kept.
                if (sb.Length >= max) break;
                if (!char.IsControl(c)) sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// What is written at somebody turned away, or nothing where they are allowed through. One reason a time, and version
        /// first. Somebody coming back to a game under way is let through once the version and code are right.
        /// </summary>
        public static string Refusal(string theirVersion, string serverVersion, int playersNow, int maxPlayers, bool runGoing, string theirCode = "", string serverCode = "", bool comingBack = false, string whyNotBack = null)
        {
            // An exact, case-sensitive match. The version is checked before the code, so a player
            // on the wrong version never learns whether their code was right.
            if (theirVersion != serverVersion)
                return Texts.Wire("The server is on version {0} and you have {1}. Update the game and try again.",
                    serverVersion, string.IsNullOrEmpty(theirVersion) ? "an unknown version" : theirVersion);
            if (!CodeMatches(theirCode, serverCode))
                return string.IsNullOrWhiteSpace(theirCode)
                    ? "This server needs a join code. Ask whoever runs it."
                    : "Wrong join code. Check it with whoever runs the server.";
            // Someone coming back skips both the game-under-way and full checks.
            if (comingBack) return null;
            if (runGoing)
                return string.IsNullOrEmpty(whyNotBack)
                    ? "A game has already started on that server. Only the players who started it can come back in. Try again when it is over."
                    : whyNotBack;
            // This counts everyone already in, so the last slot goes to the first to ask.
            if (playersNow >= maxPlayers)
                return Texts.Wire("The server is full ({0} players).", maxPlayers);
            return null;
        }
    }
}
