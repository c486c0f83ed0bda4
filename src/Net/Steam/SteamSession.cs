using System.Globalization;
using Husk.Core;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Husk.Net.Steam
{
    /// <summary>
    /// HUSK's use of Steam lobbies: hosting a friends-only lobby, inviting friends into it, and joining one from an
    /// invite, from Steam's friends list, or from "+connect_lobby &lt;id&gt;" on the command line.
    ///
    /// Without Steam all of this is OFF and the game behaves exactly as before this class existed.
    /// </summary>
    public static class SteamSession
    {
        /// <summary>Set when a Steam join starts or ends without a game, so the menu can show what happened.</summary>
        public static bool WantsPlayTogether;

        /// <summary>
        /// Why the last Steam lobby could not be opened, said once, on the main menu.
        /// Cleared when a game is hosted or the lobby is left.
        /// </summary>
        public static string Notice { get; private set; }

        /// <summary>
        /// These stay set for as long as Steam runs. ResetStatics drops them.
        /// </summary>
        static Steamworks.Callback<Steamworks.GameLobbyJoinRequested_t> lobbyJoinRequested;
        static Steamworks.Callback<Steamworks.GameRichPresenceJoinRequested_t> presenceJoinRequested;
        static Steamworks.CallResult<Steamworks.LobbyCreated_t> lobbyCreated;
        static Steamworks.CallResult<Steamworks.LobbyEnter_t> lobbyEntered;
        /// <summary>
        /// The lobby id from "+connect_lobby" at launch, or 0. It is used once and then cleared.
        /// </summary>
        static ulong joinWhenOnTheMenu;
        /// <summary>
        /// The joinable state last sent to Steam, so SetLobbyJoinable and the presence are only
        /// sent when it changes.
        /// </summary>
        static bool lobbyOpenForJoining = true;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            Rules = new SteamSessionRules(steamReady: false);
            WantsPlayTogether = false;
            Notice = null;
            lobbyJoinRequested = null; presenceJoinRequested = null;
            lobbyCreated = null; lobbyEntered = null;
            joinWhenOnTheMenu = 0;
            lobbyOpenForJoining = true;
        }

        /// <summary>The session's state, kept in plain rules the tests can run.</summary>
        public static SteamSessionRules Rules { get; private set; } = new SteamSessionRules(steamReady: false);

        /// <summary>
        /// Hosting needs an Idle session, so a game in progress or a pending join blocks it.
        /// </summary>
        public static bool CanHost => SteamPlatform.Ready && Rules.State == SteamSessionState.Idle;
        public static bool CanInvite => SteamPlatform.Ready && Rules.CanInvite;
        /// <summary>
        /// EnteringLobby does not count yet, since no connection to the host exists while the lobby
        /// is being entered.
        /// </summary>
        public static bool InSteamGame => Rules.IsHosting || Rules.State == SteamSessionState.Connecting || Rules.State == SteamSessionState.Joined;

        // --- Listening for invites and join clicks ---------------------------------------------------------

        internal static void StartListening()
        {
            Rules = new SteamSessionRules(steamReady: true);
            // An invite hands over the lobby id directly. A friends-list join hands over the
            // connect string, which is parsed back to an id.
            lobbyJoinRequested = Steamworks.Callback<Steamworks.GameLobbyJoinRequested_t>.Create(r => Join(r.m_steamIDLobby.m_SteamID));
            presenceJoinRequested = Steamworks.Callback<Steamworks.GameRichPresenceJoinRequested_t>.Create(r => Join(SteamSessionRules.LobbyToJoin(r.m_rgchConnect)));
            lobbyCreated = Steamworks.CallResult<Steamworks.LobbyCreated_t>.Create(OnLobbyCreated);
            lobbyEntered = Steamworks.CallResult<Steamworks.LobbyEnter_t>.Create(OnLobbyEntered);
            // The launch lobby is only stored here, because the main menu may not be loaded yet.
            joinWhenOnTheMenu = SteamSessionRules.LobbyToJoin(System.Environment.GetCommandLineArgs());
        }

        /// <summary>
        /// Once a frame on the main thread, from the callback pump. A "+connect_lobby" at launch is only acted
        /// on once the main menu has loaded.
        /// </summary>
        internal static void Tick()
        {
            // Cleared before Join, so a refused join is not tried again every frame.
            if (joinWhenOnTheMenu != 0
                && SceneManager.GetActiveScene().name == "MainMenu"
                && CoopNetwork.Instance == null)
            { ulong launchLobby = joinWhenOnTheMenu; joinWhenOnTheMenu = 0; Join(launchLobby); }

            // A game that ends by itself must let go of its lobby too, or the lobby stays open with nobody behind
            // it and friends still Join into it.
            if (Rules.State != SteamSessionState.Off && Rules.State != SteamSessionState.Idle
                && Rules.State != SteamSessionState.EnteringLobby
                && CoopNetwork.Instance == null)
                LeaveLobby();

            // The lobby can be joined only while no run is going.
            if (Rules.CanInvite)
            {
                // Open when there is no lobby object or no run is going.
                bool open = CoopLobby.Instance == null || !CoopLobby.Instance.RunGoing.Value;
                if (open != lobbyOpenForJoining)
                {
                    lobbyOpenForJoining = open;
                    Steamworks.SteamMatchmaking.SetLobbyJoinable(new Steamworks.CSteamID(Rules.LobbyId), open);
                    // An empty connect string while closed keeps friends from being offered Join.
                    Steamworks.SteamFriends.SetRichPresence("connect", open ? SteamSessionRules.ConnectString(Rules.LobbyId) : "");
                }
            }
        }

        // --- Hosting -----------------------------------------------------------------------------------------

        /// <summary>Opens a friends-only lobby and starts a game inside it. The game itself still works without Steam if the lobby fails.</summary>
        public static bool Host()
        {
            // Refused during an existing game, even one not started through Steam.
            if (!CanHost || CoopNetwork.Instance != null) return false;
            // The rules move to OpeningLobby before the network starts. If the network fails,
            // Reset puts them back to Idle.
            if (!Rules.BeginHosting(SteamPlatform.MySteamId, SteamPlatform.MyName)) return false;
            Notice = null;
            var net = CoopNetwork.StartSteamHost();
            if (net == null || !net.IsServer) { Rules.Reset(); return false; }
            // A new lobby starts joinable, so the cached value must match it.
            lobbyOpenForJoining = true;
            lobbyCreated.Set(Steamworks.SteamMatchmaking.CreateLobby(
                Steamworks.ELobbyType.k_ELobbyTypeFriendsOnly, SteamSessionRules.LobbySize));
            Debug.Log("[HUSK Steam] Hosting: opening a friends-only Steam lobby.");
            return true;
        }

        static void OnLobbyCreated(Steamworks.LobbyCreated_t made, bool failed)
        {
            // Any failure becomes lobby id 0, which LobbyMade refuses.
            ulong lobbyId = !failed && made.m_eResult == Steamworks.EResult.k_EResultOK && made.m_ulSteamIDLobby != 0
                ? made.m_ulSteamIDLobby : 0;
            // LobbyMade refuses in two cases. Either the lobby failed while still hosting, which
            // leaves the session in OpeningLobby, or the session already ended before the result
            // came back.
            if (!Rules.LobbyMade(lobbyId))
            {
                if (Rules.IsHosting)
                {
                    Notice = "Steam could not open a lobby, so friends cannot join this game. Leave and try again.";
                    Debug.LogWarning("[HUSK Steam] Steam could not make the lobby (" + made.m_eResult + ").");
                }
                else if (lobbyId != 0) Steamworks.SteamMatchmaking.LeaveLobby(new Steamworks.CSteamID(lobbyId));
                return;
            }
            var lobby = new Steamworks.CSteamID(lobbyId);
            // A joiner reads these keys and refuses the game while the version or host id is
            // missing. So they are written before the connect presence is set.
            Steamworks.SteamMatchmaking.SetLobbyData(lobby, SteamSessionRules.VersionKey, PatchNotes.Current);
            // Written with invariant culture as plain digits, which is what the joiner's
            // NumberStyles.None parse accepts.
            Steamworks.SteamMatchmaking.SetLobbyData(lobby, SteamSessionRules.HostKey, Rules.HostId.ToString(CultureInfo.InvariantCulture));
            Steamworks.SteamMatchmaking.SetLobbyData(lobby, SteamSessionRules.HostNameKey, Rules.HostName ?? "");
            Steamworks.SteamFriends.SetRichPresence("connect", SteamSessionRules.ConnectString(lobbyId));
            Steamworks.SteamFriends.SetRichPresence("status", "Hosting a game of HUSK");
            Debug.Log("[HUSK Steam] The Steam lobby is open: friends can be invited.");
        }

        /// <summary>Opens the Steam overlay's invite dialog for the host's lobby.</summary>
        public static void Invite()
        {
            if (!CanInvite) return;
            Steamworks.SteamFriends.ActivateGameOverlayInviteDialog(new Steamworks.CSteamID(Rules.LobbyId));
        }

        // --- Joining -----------------------------------------------------------------------------------------

        /// <summary>Someone clicked Join on a friend's game, or asked for one on the command line.</summary>
        public static void Join(ulong lobbyId)
        {
            // Lobby id 0 means a failed parse, so it is ignored.
            if (!SteamPlatform.Ready || lobbyId == 0) return;
            if (CoopNetwork.Instance != null)
            {
                Debug.Log("[HUSK Steam] An invite came while already in a game: leave this one first.");
                return;
            }
            // Refused unless the rules are Idle, so a second click during a join is ignored.
            if (!Rules.BeginJoining(lobbyId)) return;
            CoopNetwork.LastMessage = null;
            WantsPlayTogether = true;
            // The result arrives later in OnLobbyEntered, through the callback pump.
            lobbyEntered.Set(Steamworks.SteamMatchmaking.JoinLobby(new Steamworks.CSteamID(lobbyId)));
            Debug.Log("[HUSK Steam] Joining a friend's Steam lobby.");
        }

        static void OnLobbyEntered(Steamworks.LobbyEnter_t entered, bool failed)
        {
            bool ok = !failed && entered.m_EChatRoomEnterResponse == (uint)Steamworks.EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess;
            Steamworks.CSteamID lobby = new(entered.m_ulSteamIDLobby);
            // Read while the lobby is still open: after LeaveLobby the data is gone.
            string version = ok ? Steamworks.SteamMatchmaking.GetLobbyData(lobby, SteamSessionRules.VersionKey) : "";
            string hostText = ok ? Steamworks.SteamMatchmaking.GetLobbyData(lobby, SteamSessionRules.HostKey) : "";
            string hostName = ok ? Steamworks.SteamMatchmaking.GetLobbyData(lobby, SteamSessionRules.HostNameKey) : "";

            string whyNot = Rules.LobbyEntered(ok, version, hostText, hostName, PatchNotes.Current);
            if (whyNot != null)
            {
                // The lobby is left only if it was actually entered.
                if (ok) Steamworks.SteamMatchmaking.LeaveLobby(lobby);
                CoopNetwork.LastMessage = whyNot;
                WantsPlayTogether = true;
                return;
            }
            if (Rules.State != SteamSessionState.Connecting) return; // a second acceptance while already joined
            // If the network cannot start, the lobby is left and the menu is asked to show what
            // happened.
            if (!CoopNetwork.JoinSteam(Rules.HostId, Rules.HostName)) { LeaveLobby(); WantsPlayTogether = true; return; }
        }

        /// <summary>The host's CoopNetwork let us into the game.</summary>
        public static void ConnectedToHost() { Rules.Connected(); Steamworks.SteamFriends.SetRichPresence("status", "Playing HUSK with friends"); }

        /// <summary>Leaves the lobby and takes HUSK out of Steam's friends list. Everything else happens at the call site.</summary>
        public static void LeaveLobby()
        {
            // With Steam off there is nothing to leave, so only the rules are reset.
            if (!SteamPlatform.Ready) { Rules.Reset(); return; }
            if (Rules.LobbyId != 0) Steamworks.SteamMatchmaking.LeaveLobby(new Steamworks.CSteamID(Rules.LobbyId));
            // Clears both the connect string and the status line.
            Steamworks.SteamFriends.ClearRichPresence();
            Rules.Reset();
            Notice = null;
            lobbyOpenForJoining = true;
        }
    }
}
