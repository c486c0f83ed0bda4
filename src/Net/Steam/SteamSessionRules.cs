using System;
using System.Globalization;
using Husk.Core;

namespace Husk.Net.Steam
{
    /// <summary>
    /// The decisions behind HUSK's Steam party, as pure functions of plain data so they can be tested without
    /// Steam: the connect strings and Steam addresses, the session's state machine, why a game ended, and refusing
    /// an invite made for another version instead of connecting anyway and playing out of sync.
    /// </summary>
    public sealed class SteamSessionRules
    {
        /// <summary>Steam addresses are "steam:" plus the decimal id.</summary>
        public const string Prefix = "steam:";

        /// <summary>
        /// The host and the joiner must use the same keys. If they differ, the joiner reads empty
        /// data and refuses the game as not ready.
        /// </summary>
        public const string ConnectSwitch = "+connect_lobby";
        public const string NoSteamSwitch = "-noSteam";
        public const string VersionKey = "husk_version";
        public const string HostKey = "husk_host";
        public const string HostNameKey = "husk_host_name";
        /// <summary>
        /// The most members the lobby allows, passed to CreateLobby.
        /// </summary>
        public const int LobbySize = 4;

        public SteamSessionState State { get; private set; }
        public ulong HostId { get; private set; }
        public ulong LobbyId { get; private set; }
        public string HostName { get; private set; } = "";

        /// <summary>
        /// With Steam not ready, the state starts Off and stays Off through every Reset.
        /// </summary>
        public SteamSessionRules(bool steamReady) => State = steamReady ? SteamSessionState.Idle : SteamSessionState.Off;

        // --- Switching Steam off ------------------------------------------------------------------------

        /// <summary>Why Steam must stay off this run, or null when it may start.</summary>
        public static string WhyNoSteam(bool isEditor, bool isDedicatedServer, bool isBatchMode, bool inTests, string[] args)
        {
            // The order sets which reason is reported when several apply. For example, a dedicated
            // server started in the Editor reports the dedicated server.
            if (isDedicatedServer) return "this is the dedicated server";
            if (isEditor) return "the Unity Editor";
            if (isBatchMode) return "batch mode";
            if (inTests) return "a test run";
            if (HasSwitch(args, NoSteamSwitch)) return "-noSteam was given";
            return null;
        }

        /// <summary>
        /// Whether to start the game again through Steam: true only when the build is not Valve's test app and its
        /// data folder sits under a Steam library's steamapps/common, the way an installed copy does.
        /// </summary>
        public static bool ShouldRestartThroughSteam(bool testApp, string dataPath)
        {
            if (testApp || string.IsNullOrEmpty(dataPath)) return false;
            // Backslashes are turned into slashes so Windows paths match. For example,
            // "D:\SteamLibrary\steamapps\common\HUSK" matches, in any letter case.
            return dataPath.Replace('\\', '/').IndexOf("/steamapps/common/", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// An exact, case-insensitive match, so a longer switch that starts with the same name does not count.
        /// </summary>
        static bool HasSwitch(string[] args, string name)
        {
            if (args == null) return false;
            foreach (string arg in args)
                if (string.Equals(arg, name, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// For example, id 12345 gives "steam:12345".
        /// </summary>
        public static string AddressOf(ulong steamId) => Prefix + steamId.ToString(CultureInfo.InvariantCulture);
        public static string TokenOf(ulong steamId) => AddressOf(steamId);

        public static bool IsSteamAddress(string address) => TryParseAddress(address, out _);

        /// <summary>False for anything that is not a Steam address, such as a typed ip.</summary>
        public static bool TryParseAddress(string address, out ulong steamId)
        {
            steamId = 0;
            if (string.IsNullOrEmpty(address)) return false;
            string a = address.Trim();
            if (!a.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase)) return false;
            // The prefix matches in any case and the whole string is trimmed first.
            // NumberStyles.None refuses signs, inner spaces and separators, so "steam: 5" and
            // "steam:-5" fail. An id of 0 is also refused.
            return ulong.TryParse(a.Substring(Prefix.Length), NumberStyles.None, CultureInfo.InvariantCulture, out steamId) && steamId != 0;
        }

        /// <summary>The lobby Steam asked HUSK to join, from "+connect_lobby 1234567890", or 0 when it did not.</summary>
        public static ulong LobbyToJoin(string[] args)
        {
            if (args == null) return 0;
            // A switch given as the last argument has no value and is skipped. The first valid
            // pair wins.
            for (int i = 0; i + 1 < args.Length; i++)
                if (string.Equals(args[i], ConnectSwitch, StringComparison.OrdinalIgnoreCase)
                    && ulong.TryParse(args[i + 1], NumberStyles.None, CultureInfo.InvariantCulture, out ulong id) && id != 0)
                    return id;
            return 0;
        }

        /// <summary>The same, from the connect string itself, which is what a friends-list join hands over.</summary>
        public static ulong LobbyToJoin(string connect) => string.IsNullOrEmpty(connect) ? 0 : LobbyToJoin(connect.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries));

        /// <summary>
        /// ConnectString(7) gives "+connect_lobby 7", which LobbyToJoin(string) reads back as 7.
        /// </summary>
        public static string ConnectString(ulong lobbyId) => ConnectSwitch + " " + lobbyId.ToString(CultureInfo.InvariantCulture);

        // --- The session --------------------------------------------------------------------------------

        public bool BeginHosting(ulong mySteamId, string myName)
        {
            // An id of 0 means Steam is off or has no user, so hosting is refused.
            if (State != SteamSessionState.Idle || mySteamId == 0) return false;
            State = SteamSessionState.OpeningLobby;
            HostId = mySteamId; HostName = myName ?? ""; LobbyId = 0;
            return true;
        }

        public bool LobbyMade(ulong lobbyId)
        {
            // A lobby result that arrives after Reset finds the state no longer OpeningLobby. It
            // returns false so the caller leaves that lobby.
            if (State != SteamSessionState.OpeningLobby) return false;
            if (lobbyId == 0) return false; // stays in OpeningLobby
            LobbyId = lobbyId; State = SteamSessionState.Hosting;
            return true;
        }

        public bool CanInvite => State == SteamSessionState.Hosting && LobbyId != 0;
        public bool IsHosting => State == SteamSessionState.OpeningLobby || State == SteamSessionState.Hosting;

        public bool BeginJoining(ulong lobbyId)
        {
            if (lobbyId == 0 || State != SteamSessionState.Idle) return false;
            // The host id is cleared here and is learned only from the lobby's data in
            // LobbyEntered.
            State = SteamSessionState.EnteringLobby; LobbyId = lobbyId; HostId = 0; HostName = "";
            return true;
        }

        /// <summary>Null when the join may go on, otherwise what to say to the player, which names the host when the lobby said who it was.</summary>
        public string LobbyEntered(bool entered, string theirVersion, string hostIdText, string hostName, string myVersion)
        {
            if (State != SteamSessionState.EnteringLobby) return null; // a second enter-lobby callback; already decided
            if (!entered) { Reset(); return "Could not join that Steam game. It may have ended."; }
            HostName = hostName ?? "";                      // kept so the refusals below can name them
            bool named = HostName.Length > 0;
            // A missing version or host id is treated as not ready, since the host writes that
            // data only after its lobby has been made.
            if (string.IsNullOrEmpty(theirVersion)
                || !ulong.TryParse(hostIdText, NumberStyles.None, CultureInfo.InvariantCulture, out ulong hostId) || hostId == 0)
            { Reset(); return named ? Texts.Wire("{0}'s game is not ready to join yet. Try again in a moment.", hostName)
                : "That game is not ready to join yet. Try again in a moment."; }
            // An exact, case-sensitive comparison, so any difference at all refuses the join.
            if (theirVersion != myVersion)
            { Reset(); return named ? Texts.Wire("{0}'s game is on {1} and yours is {2}. You both need the same version.", hostName, theirVersion, myVersion)
                : Texts.Wire("That game is on {0} and yours is {1}. You both need the same version.", theirVersion, myVersion); }
            HostId = hostId; State = SteamSessionState.Connecting;
            return null;
        }

        /// <summary>
        /// Starts connecting again straight to a known host, without a lobby. False when there is no id to ask for
        /// or a session is already going.
        /// </summary>
        public bool Reconnecting(ulong hostId, string hostName)
        {
            if (State != SteamSessionState.Idle || hostId == 0) return false;
            HostId = hostId; HostName = hostName ?? ""; LobbyId = 0;
            State = SteamSessionState.Connecting;
            return true;
        }

        /// <summary>
        /// Ignored in any state but Connecting.
        /// </summary>
        public void Connected() { if (State == SteamSessionState.Connecting) State = SteamSessionState.Joined; }

        /// <summary>Why the game ended: the reason given, else, when the host closed it, that the host left.</summary>
        public static string WhyEnded(bool closedByHost, string reason, string hostName)
        {
            // A given reason always wins. With no reason and no close by the host, the result is
            // null.
            if (!string.IsNullOrEmpty(reason)) return reason;
            if (!closedByHost) return null;
            return HostLeft(hostName);
        }

        /// <summary>The host-left line, naming the host when known.</summary>
        public static string HostLeft(string hostName) => string.IsNullOrEmpty(hostName)
            ? "The host left, so the game has ended."
            : Texts.Wire("The host ({0}) left, so the game has ended.", hostName);

        public static string CouldNotReach(string hostName) => string.IsNullOrEmpty(hostName)
            ? "Could not reach the host's game. The host may have left."
            : Texts.Wire("Could not reach {0}'s game. The host may have left.", hostName);

        public void Reset()
        {
            // Off stays Off, so rules made while Steam was not running never become Idle.
            if (State != SteamSessionState.Off) State = SteamSessionState.Idle;
            HostId = 0; LobbyId = 0; HostName = "";
        }

        // --- The debug switches ------------------------------------------------------------------------------

        /// <summary>
        /// Whether the debug switches apply here. The switches belong to the host, so a joiner cannot change a
        /// game by fiddling on their own machine; in a Steam game the host must also be a playtester.
        /// </summary>
        /// <param name="isHost">True when this game's CoopNetwork is the host's.</param>
        /// <param name="steamGame">True when this game is a Steam game, rather than LAN or a hand-typed ip.</param>
        /// <param name="hostIsPlaytester">True when the host is a playtester.</param>
        public static bool DebugAllowed(bool isHost, bool steamGame, bool hostIsPlaytester, bool allowDebugSwitch)
        {
            // The switch allows debug on its own, even for a joiner.
            if (allowDebugSwitch) return true;
            if (!isHost) return false;
            // A host of a LAN or typed-ip game is always allowed.
            return !steamGame || hostIsPlaytester;
        }
    }
}
