/*
 * Runs the Unity Netcode side of co-op play through one active object that survives scene loads.
 * One of the start or join methods builds that object over UDP or Steam sockets. The server
 * approves each join by version, join code, capacity and rejoin token, seats players in the lobby,
 * loads the house for everyone and spawns their bodies. It also keeps the place of a starter who
 * drops so they can be put back where they were. Clients turn a lost connection into a message
 * and, where the reason allows, a request to rejoin. Closing detaches the object and leaves Update
 * to destroy it once shutdown settles, so a new connection can be built in the meantime.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Husk.Audio;
using Husk.Core;
using Husk.Net.Steam;
using Husk.Net.Voice;
using Husk.Player;
using Husk.Scares;
using Husk.UI;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using Unity.Networking.Transport;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;
namespace Husk.Net
{
    /// <summary>
    /// The connection between the games of a co-op game: a dedicated server,
    /// a host that also plays, or a client. Lives through scene changes.
    /// </summary>
    public class CoopNetwork : MonoBehaviour
    {
        /// <summary>
        /// Scene names are compared with the names of loaded scenes to tell the lobby from the
        /// house, so they must match the scene assets exactly.
        /// </summary>
        public const string LobbyScene = "Lobby";
        public const string RunScene = "Mansion";
        /// <summary>
        /// Paths under a Resources folder; Build loads all three and registers each one that loads
        /// as a network prefab.
        /// </summary>
        public const string PlayerPrefabPath = "Net/NetPlayer";
        public const string LobbyPrefabPath = "Net/CoopLobby";
        public const string RunPrefabPath = "Net/CoopRun";
        /// <summary>
        /// Holds the player-facing reason for the last failure or departure. Join methods clear it
        /// to null when they start, and Leave overwrites it whenever a message is given.
        /// </summary>
        public static string LastMessage;
        /// <summary>Leaving a run that is still going: rejoin it.</summary>
        public static bool RejoinAfterDrop;
        /// <summary>A rejoin is only wanted once real time passes this.</summary>
        public static float RejoinNotBefore;
        /// <summary>
        /// How long a client waits before rejoining after the server says the run just ended, added
        /// to unscaled time in LeaveAfterDrop.
        /// </summary>
        public const float JustEndedRetrySeconds = 4f;
        /// <summary>
        /// The server disconnects a player who timed out loading with this exact text.
        /// LeaveAfterDrop recognises it by comparing strings, so the two uses must stay identical.
        /// </summary>
        public const string LoadedTooSlowly =
            "Your game took too long to load the house. Getting you back in...";
        /// <summary>
        /// Used as the refusal while a run is marked going but its run object does not exist yet.
        /// </summary>
        public const string StillLoading =
            "The others are still loading the house. Try again in a moment.";
        /// <summary>How long the server waits for everyone to load the house.</summary>
        public const int LoadWaitSeconds = 120;
        /// <summary>
        /// Built in Build and never replaced; most members treat null as not connected.
        /// </summary>
        private NetworkManager manager;
        /// <summary>
        /// Only one of transport and steamTransport is set, depending on how Build was called;
        /// IsSteamGame tests which.
        /// </summary>
        private UnityTransport transport;
        private SteamSocketsTransport steamTransport;
        /// <summary>
        /// Becomes true on the first local connect. A Steam drop before that is reported as an
        /// unreachable host rather than a lost game.
        /// </summary>
        private bool everConnected;
        private GameObject playerPrefab;
        private GameObject lobbyPrefab;
        private GameObject runPrefab;
        /// <summary>
        /// Guards Leave and LeaveAfterDrop against running twice, because a disconnect and a client
        /// stop can both report the same drop.
        /// </summary>
        private bool leaving;
        /// <summary>
        /// Restored in OnDestroy so the application's own background setting comes back once
        /// networking ends.
        /// </summary>
        private bool runInBackgroundBefore;
        /// <summary>
        /// An instance that has been closed but whose manager is still shutting down. Update
        /// destroys it when done, and Make destroys it at once if a new connection is wanted first.
        /// </summary>
        private static CoopNetwork closing;
        private float closeStartedAt;
        /// <summary>
        /// Upper bound on waiting for a shutdown; after three seconds ShutdownFinished reports true
        /// even if Netcode still says it is in progress.
        /// </summary>
        private const float MaxCloseSeconds = 3f;
        /// <summary>
        /// With the lockout below: five wrong codes from one address, each within sixty seconds of
        /// the last, lock that address out until sixty seconds after the last one.
        /// </summary>
        private const int WrongCodesAllowed = 5;
        private const float WrongCodeLockoutSeconds = 60f;
        /// <summary>
        /// Set when a scene load back to the lobby did not start; Update retries every half second
        /// while it stays set.
        /// </summary>
        private bool backToLobbyOwed;
        /// <summary>
        /// When set, a retry is dropped as soon as any remote player is connected, so a lobby
        /// return meant for an empty server does not pull people out of a run.
        /// </summary>
        private bool backToLobbyOnlyIfEmpty;
        /// <summary>
        /// True from a call to ServerBackToLobby until the lobby reports the run is no longer
        /// going. Approve uses it to answer rejoiners with the just-ended refusal instead of the
        /// still-loading one.
        /// </summary>
        private bool goingBackToLobby;
        private float nextLobbyTryAt;
        /// <summary>
        /// Static so the count survives the object being destroyed and rebuilt between automatic
        /// rejoins. A successful local connect resets it to zero.
        /// </summary>
        private static int takeoverTries;
        private const int MaxTakeoverTries = 4;
        /// <summary>
        /// Next unscaled time at which WriteStatus may write, giving one write every five seconds.
        /// </summary>
        private float nextStatusAt;
        /// <summary>
        /// Set by Make and cleared by Close and OnDestroy, so it is null while no connection is
        /// wanted, even if a closing instance still exists.
        /// </summary>
        public static CoopNetwork Instance { get; private set;
        }
        /// <summary>
        /// How many players started the current run, as recorded by rejoin.Begin in ServerStartRun.
        /// </summary>
        public int StarterCount
        {
            get 
            {
                return rejoin.StarterCount;
            }
        }
        /// <summary>
        /// Whether a dropped starter with this token still has a kept place in the run.
        /// </summary>
        public bool HasKeptPlace(string token)
        {
            return rejoin.HasPlace(token);
        }
        /// <returns>Empty for one not yet approved.</returns>
        public string TokenOf(ulong clientId)
        {
            // Tokens are stored only for approved clients, so a client still waiting or refused
            // gets the empty string.
            string token;
            return tokenOf.TryGetValue(clientId, out token) ? token : "";
        }
        /// <summary>
        /// Runs before the first scene loads on every entry into play mode. It clears statics so
        /// nothing carries over when the editor skips reloading the domain.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            Instance = null;
            closing = null;
            LastMessage = null;
            SteamHostName = "";
            ServerCapacity = LobbyRules.MaxPlayers;
            ServerJoinCode = "";
            RejoinAfterDrop = false;
            RejoinNotBefore = 0f;
            takeoverTries = 0;
        }
        /// <summary>
        /// True when Build was asked for Steam sockets, because only then is steamTransport added.
        /// </summary>
        public bool IsSteamGame { get { return steamTransport != null; } }
        public NetworkManager Manager
        {
            get 
            {
                return manager;
            }
        }
        public bool IsServer
        {
            get 
            {
                return manager != null && manager.IsServer;
            }
        }
        /// <summary>Connected as a player of the game, not just waiting to be.</summary>
        public bool IsConnectedClient
        {
            get 
            {
                // Netcode can report IsClient while still waiting for approval, so
                // IsConnectedClient is also required.
                return manager != null && manager.IsClient && manager.IsConnectedClient;
            }
        }
        public ulong LocalId
        {
            get 
            {
                // Zero stands in for no manager; callers must check the manager before trusting
                // it.
                return manager == null ? 0UL : manager.LocalClientId;
            }
        }
        /// <summary>
        /// Returns the existing instance if there is one, so every argument, including steam, is
        /// ignored in that case.
        /// </summary>
        private static CoopNetwork Make(bool steam = false)
        {
            if (Instance != null)
            {
                return Instance;
            }
            // A closing instance is destroyed immediately instead of waiting for Update, so its
            // manager and transport are gone before the new components are added.
            if (closing != null)
            {
                CoopNetwork detached = closing;
                closing = null;
                if (detached.manager != null && detached.manager.ShutdownInProgress)
                {
                    Debug.Log("[HUSK co-op] A new connection before the last one had finished closing.");
                }
                UnityEngine.Object.DestroyImmediate(detached.gameObject);
            }
            GameObject holder = new GameObject("Co-op Network");
            // The holder must survive scene loads because the network connection spans the lobby,
            // the house and the return to the lobby.
            UnityEngine.Object.DontDestroyOnLoad(holder);
            Instance = holder.AddComponent<CoopNetwork>();
            Instance.Build(steam);
            return Instance;
        }
        /// <summary>
        /// Sets up the transport, manager, prefabs and callbacks once per instance. Everything here
        /// must be in place before StartServer, StartHost or StartClient is called.
        /// </summary>
        private void Build(bool steam)
        {
            runInBackgroundBefore = Application.runInBackground;
            // Outside the editor the game keeps running unfocused, so a server or client in the
            // background keeps ticking and does not time out.
            if (!Application.isEditor)
            {
                Application.runInBackground = true;
            }
            if (steam)
            {
                steamTransport = base.gameObject.AddComponent<SteamSocketsTransport>();
            }
            else
            {
                transport = base.gameObject.AddComponent<UnityTransport>();
                // One second per attempt and ten attempts gives about ten seconds before a UDP
                // client gives up connecting.
                transport.ConnectTimeoutMS = 1000;
                transport.MaxConnectAttempts = 10;
            }
            manager = base.gameObject.AddComponent<NetworkManager>();
            if (manager.NetworkConfig == null)
            {
                manager.NetworkConfig = new NetworkConfig();
            }
            manager.NetworkConfig.NetworkTransport = (steam ? ((NetworkTransport)steamTransport) : (NetworkTransport)transport);
            // Turns on approval so every join passes through Approve, where version, code,
            // capacity and rejoin token are checked.
            manager.NetworkConfig.ConnectionApproval = true;
            manager.NetworkConfig.EnableSceneManagement = true;
            manager.NetworkConfig.TickRate = 30u;
            // Clients that have not finished loading after 120 seconds are reported as timed out
            // to OnServerSceneLoaded, which sends them away to rejoin.
            manager.NetworkConfig.LoadSceneTimeOut = CoopNetwork.LoadWaitSeconds;
            // Default payload with an empty join code. StartSteamHost, JoinSteam and Join each
            // rebuild it with the right code and token before starting.
            manager.NetworkConfig.ConnectionData = Encoding.UTF8.GetBytes(JoinCheck.MakeRequest(PatchNotes.Current, "", CoopNetwork.PlayerToken));
            playerPrefab = Resources.Load<GameObject>(PlayerPrefabPath);
            lobbyPrefab = Resources.Load<GameObject>(LobbyPrefabPath);
            runPrefab = Resources.Load<GameObject>(RunPrefabPath);
            // A missing prefab is logged but not fatal. Each loaded one is still registered, and
            // spawning code checks for null where it can.
            if (playerPrefab == null || lobbyPrefab == null || runPrefab == null)
            {
                Debug.LogError("[HUSK co-op] The network prefabs are missing from Resources/Net. Run Tools > HUSK > Build Co-op.");
            }
            if (playerPrefab != null)
            {
                manager.AddNetworkPrefab(playerPrefab);
            }
            if (lobbyPrefab != null)
            {
                manager.AddNetworkPrefab(lobbyPrefab);
            }
            if (runPrefab != null)
            {
                manager.AddNetworkPrefab(runPrefab);
            }
            // Netcode allows only one approval callback, so it is assigned, while the connect,
            // disconnect and stop events are added to.
            manager.ConnectionApprovalCallback = new Action<NetworkManager.ConnectionApprovalRequest, NetworkManager.ConnectionApprovalResponse>(Approve);
            manager.OnClientConnectedCallback += new Action<ulong>(OnClientConnected);
            manager.OnClientDisconnectCallback += new Action<ulong>(OnClientDisconnected);
            manager.OnClientStopped += new Action<bool>(OnClientStopped);
            // Subscribed here and removed in OnDestroy. OnSceneLoaded fires for every scene this
            // machine loads, networked or not.
            SceneManager.sceneLoaded += new UnityEngine.Events.UnityAction<Scene, LoadSceneMode>(OnSceneLoaded);
        }
        private void OnDestroy()
        {
            // Unsubscribing with a new delegate works because delegates to the same method on the
            // same object compare equal.
            SceneManager.sceneLoaded -= new UnityEngine.Events.UnityAction<Scene, LoadSceneMode>(OnSceneLoaded);
            if (Instance == this)
            {
                Instance = null;
            }
            if (!Application.isEditor)
            {
                Application.runInBackground = runInBackgroundBefore;
            }
        }
        /// <summary>
        /// Open a server. The server is not a player: nothing is spawned for it.
        /// </summary>
        /// <param name="listenAddress">
        /// What to listen on. Leave it as is and everything that can reach this
        /// machine can connect. Set it to the address of one network card and
        /// only that card is listened on.
        /// </param>
        public static CoopNetwork StartServer(ushort port, string listenAddress = "0.0.0.0", int maxPlayers = LobbyRules.MaxPlayers, string joinCode = "")
        {
            // Capacity and join code are static and set before Make, so Approve and the status
            // display read them from the first connection.
            ServerCapacity = LobbyRules.ClampCapacity(maxPlayers);
            ServerJoinCode = (joinCode ?? "").Trim();
            CoopNetwork co = Make();
            // The listen address is used both as the bound address and as the address given in the
            // connection data.
            co.transport.SetConnectionData(true, listenAddress, port, listenAddress);
            bool started;
            try
            {
                started = co.manager.StartServer();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                started = false;
            }
            // On failure the object is returned anyway, not closed. A dedicated server instead
            // quits with exit code 1 so a process supervisor can see it failed.
            if (!started)
            {
                Debug.LogError("[HUSK co-op] The server could not start on UDP port " + port + ". Is another server already using it?");
                if (CoopLaunch.IsDedicatedServer)
                {
                    Application.Quit(1);
                }
                return co;
            }
            Debug.Log("[HUSK co-op] Server version " + PatchNotes.Current + " listening on UDP port " + port + " (" + listenAddress + "), up to " + ServerCapacity + " players, " + (ServerJoinCode.Length > 0 ? "join code required." : "no join code."));
            VoiceRelay.Register(co.manager);
            // Hooks the scene events and loads the lobby, so a server is always in the lobby scene
            // right after starting.
            co.ListenAsServer();
            return co;
        }
        /// <summary>
        /// Must run after the manager has started, because manager.SceneManager exists only while
        /// it is listening.
        /// </summary>
        private void ListenAsServer()
        {
            manager.SceneManager.OnLoadEventCompleted += new NetworkSceneManager.OnEventCompletedDelegateHandler(OnServerSceneLoaded);
            manager.SceneManager.OnSynchronizeComplete += new NetworkSceneManager.OnSynchronizeCompleteDelegateHandler(OnClientSynchronized);
            // OnLoadComplete fires per client, while OnLoadEventCompleted fires once everyone has
            // loaded or timed out; both are needed for the house.
            manager.SceneManager.OnLoadComplete += new NetworkSceneManager.OnLoadCompleteDelegateHandler(OnClientLoadedScene);
            ServerLoad(LobbyScene);
        }
        /// <summary>Host a game and play it, on this machine.</summary>
        public static CoopNetwork StartHost(ushort port)
        {
            ServerCapacity = LobbyRules.MaxPlayers;
            ServerJoinCode = "";
            CoopNetwork co = Make();
            // Host mode listens only on the loopback address, so only this machine can reach it
            // over UDP.
            co.transport.SetConnectionData(true, "127.0.0.1", port, "127.0.0.1");
            if (!co.manager.StartHost())
            {
                Debug.LogError("[HUSK co-op] The host could not start.");
                return co;
            }
            VoiceRelay.Register(co.manager);
            co.ListenAsServer();
            return co;
        }
        public static CoopNetwork StartSteamHost()
        {
            ServerCapacity = LobbyRules.MaxPlayers;
            ServerJoinCode = "";
            // A zero Steam id means no signed-in account is known; the random token is kept then.
            ulong me = SteamPlatform.MySteamId;
            if (me != 0UL)
            {
                CoopNetwork.PlayerToken = SteamSessionRules.TokenOf(me);
            }
            CoopNetwork co = Make(steam: true);
            // Set again here because Make may have returned an existing instance whose payload
            // still carries an older token.
            co.manager.NetworkConfig.ConnectionData = Encoding.UTF8.GetBytes(JoinCheck.MakeRequest(PatchNotes.Current, "", CoopNetwork.PlayerToken));
            bool started;
            try
            {
                started = co.manager.StartHost();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                started = false;
            }
            if (!started)
            {
                Debug.LogError("[HUSK co-op] The Steam host could not start.");
                CoopNetwork.LastMessage = "Could not start a game through Steam.";
                // Unlike StartHost, a failed Steam host is closed and null is returned, so callers
                // must check for null.
                co.Close();
                return null;
            }
            Debug.Log("[HUSK co-op] Hosting version " + PatchNotes.Current + " for Steam friends, up to " + ServerCapacity + " players.");
            VoiceRelay.Register(co.manager);
            co.ListenAsServer();
            return co;
        }
        /// <summary>Join a game through Steam whose host is known by number.</summary>
        public static bool JoinSteam(ulong hostId, string hostName = "")
        {
            if (hostId == 0UL)
            {
                CoopNetwork.LastMessage = "That Steam game could not be found.";
                return false;
            }
            // Tells the Steam session rules which host is being joined before the connection
            // starts.
            SteamSession.Rules.Reconnecting(hostId, hostName);
            ulong me = SteamPlatform.MySteamId;
            if (me != 0UL)
            {
                CoopNetwork.PlayerToken = SteamSessionRules.TokenOf(me);
            }
            CoopNetwork co = Make(steam: true);
            CoopNetwork.LastAddress = SteamSessionRules.AddressOf(hostId);
            CoopNetwork.LastCode = "";
            CoopNetwork.SteamHostName = hostName ?? "";
            RejoinTicket.Ticket kept;
            // A saved rejoin ticket for this same host address overrides the account token, so a
            // returning player claims the place the server kept under the old token.
            if (RejoinTicket.TryLoad(out kept) && RejoinTicket.IsFor(kept, CoopNetwork.LastAddress))
            {
                CoopNetwork.PlayerToken = kept.token;
            }
            co.manager.NetworkConfig.ConnectionData = Encoding.UTF8.GetBytes(JoinCheck.MakeRequest(PatchNotes.Current, "", CoopNetwork.PlayerToken));
            CoopNetwork.LastMessage = null;
            // The Steam transport connects to a host by account number rather than by address, so
            // this must be set before StartClient.
            co.steamTransport.HostSteamId = hostId;
            co.Status = ((CoopNetwork.SteamHostName.Length > 0) ? Husk.Core.Texts.Wire("Connecting to {0}'s game through Steam...", new object[] { CoopNetwork.SteamHostName }) : "Connecting to your friend's game through Steam...");
            bool started;
            try
            {
                started = co.manager.StartClient();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                started = false;
            }
            if (!started)
            {
                CoopNetwork.LastMessage = "Could not start connecting through Steam.";
                co.Close();
                return false;
            }
            VoiceRelay.Register(co.manager);
            return true;
        }
        /// <returns>False if it could not start, with LastMessage saying why.</returns>
        public static bool Join(string address, string joinCode = "")
        {
            ulong steamAddress;
            // Steam addresses typed or saved as text are sent to JoinSteam, reusing the remembered
            // host name for the status line.
            if (SteamSessionRules.TryParseAddress(address, out steamAddress))
            {
                // Steam must be ready unless SteamSocketsTransport.MakeSockets is set.
                if (!SteamPlatform.Ready && SteamSocketsTransport.MakeSockets == null)
                {
                    CoopNetwork.LastMessage = "That was a game through Steam, and Steam is not running. Start Steam, then try again.";
                    return false;
                }
                return JoinSteam(steamAddress, SteamHostName);
            }
            string host;
            ushort port;
            if (!JoinCheck.TryParseAddress(address, out host, out port))
            {
                CoopNetwork.LastMessage = "That address does not look right. Type it like 10.0.0.54 or 10.0.0.54:7777.";
                return false;
            }
            CoopNetwork co = Make();
            // Saved trimmed so RejoinTicket.IsFor and a later rejoin compare against the same text
            // the player gave.
            CoopNetwork.LastAddress = address.Trim();
            CoopNetwork.LastCode = joinCode ?? "";
            RejoinTicket.Ticket kept;
            if (RejoinTicket.TryLoad(out kept) && RejoinTicket.IsFor(kept, CoopNetwork.LastAddress))
            {
                CoopNetwork.PlayerToken = kept.token;
            }
            co.manager.NetworkConfig.ConnectionData = Encoding.UTF8.GetBytes(JoinCheck.MakeRequest(PatchNotes.Current, joinCode, CoopNetwork.PlayerToken));
            CoopNetwork.LastMessage = null;
            // A literal IPv4 address connects at once. Anything else is resolved in a coroutine,
            // and true then only means the lookup started; a later failure shows in LastMessage
            // and closes the object.
            string direct = JoinCheck.ToIPv4WithoutLookup(host);
            if (direct != null)
            {
                return co.Connect(direct, host, port);
            }
            co.Status = Husk.Core.Texts.Wire("Looking up {0}...", new object[] { host });
            co.StartCoroutine(co.LookUpThenConnect(host, port));
            return true;
        }
        /// <summary>
        /// Polls the lookup task once per frame so the main thread never blocks on name resolution.
        /// </summary>
        private IEnumerator LookUpThenConnect(string host, ushort port)
        {
            Task<string> lookup = JoinCheck.LookUpIPv4(host);
            while (!lookup.IsCompleted)
            {
                yield return null;
            }
            // A faulted or cancelled lookup counts the same as no result.
            string ip = ((lookup.Status == TaskStatus.RanToCompletion) ? lookup.Result : null);
            if (ip == null)
            {
                CoopNetwork.LastMessage = Husk.Core.Texts.Wire("Could not find a server called {0}.", new object[] { host });
                Close();
                yield break;
            }
            Connect(ip, host, port);
        }
        private bool Connect(string ip, string host, ushort port)
        {
            // The resolved address is used to connect, while host is kept only for the message
            // shown to the player.
            transport.SetConnectionData(true, ip, port, null);
            // The port is shown only when it differs from the default: connecting to a host on the
            // default port reads "Connecting to host...", on port 7778 it reads "Connecting to
            // host:7778...".
            Status = Husk.Core.Texts.Wire("Connecting to {0}...", new object[] { host + ((port != JoinCheck.DefaultPort) ? (":" + port) : "") });
            if (!manager.StartClient())
            {
                CoopNetwork.LastMessage = "Could not start connecting.";
                Close();
                return false;
            }
            VoiceRelay.Register(manager);
            return true;
        }
        /// <summary>
        /// Stop being connected and go to the title screen.
        /// </summary>
        public void Leave(string message = null)
        {
            // Only the first call acts; later calls cannot replace the message or load the menu
            // again.
            if (leaving)
            {
                return;
            }
            leaving = true;
            if (message != null)
            {
                CoopNetwork.LastMessage = message;
            }
            // A connected remote client tells the run it is quitting before Close shuts the
            // connection, while the message can still be sent.
            if (CoopRun.Instance != null && manager != null && manager.IsConnectedClient && !manager.IsServer)
            {
                CoopRun.Instance.TellQuitting();
            }
            Close();
            // The menu is loaded with Unity's own scene manager, because networked scene
            // management stops with the connection.
            if (SceneManager.GetActiveScene().name != GameManager.MainMenuScene)
            {
                SceneManager.LoadScene(GameManager.MainMenuScene);
            }
        }
        /// <remarks>A shutdown still settling is finished in Update before the
        /// object is destroyed.</remarks>
        private void Close()
        {
            // Cleared first so the next Make builds a fresh instance even while this one is still
            // shutting down.
            Instance = null;
            bool shuttingDown = manager != null && (manager.IsListening || manager.IsClient);
            if (shuttingDown)
            {
                manager.Shutdown();
            }
            // When the application is not playing there is no Update to finish the shutdown, so
            // the object is destroyed straight away.
            if (shuttingDown && Application.isPlaying)
            {
                CoopNetwork.closing = this;
                closeStartedAt = Time.realtimeSinceStartup;
            }
            else
            {
                UnityEngine.Object.Destroy(base.gameObject);
            }
        }
        private bool ShutdownFinished
        {
            get 
            {
                // Finished when there is no manager, Netcode reports the shutdown done, or more
                // than MaxCloseSeconds have passed since Close.
                return manager == null || !manager.ShutdownInProgress || Time.realtimeSinceStartup - closeStartedAt > MaxCloseSeconds;
            }
        }
        /// <summary>
        /// Decides each join from the request payload of version, join code and token. It fills the
        /// token maps, queues old connections of the same token for closing, and counts wrong join
        /// codes per address.
        /// </summary>
        private void Approve(NetworkManager.ConnectionApprovalRequest request, NetworkManager.ConnectionApprovalResponse response)
        {
            string version;
            string joinCode;
            string token;
            JoinCheck.ReadRequest((request.Payload != null) ? Encoding.UTF8.GetString(request.Payload) : "", out version, out joinCode, out token);
            // The version is cut to printable text of at most 24 characters before it is logged or
            // compared.
            version = JoinCheck.Printable(version, 24);
            // The host's own request has no remote address, so lockout and wrong-code counting
            // skip it.
            string address = ((request.ClientNetworkId != NetworkManager.ServerClientId) ? AddressOf(request.ClientNetworkId) : null);
            WrongCodes recorded;
            // Checked before anything else, so a locked-out address is refused without extending
            // its lockout or touching the token maps.
            if (address != null && wrongCodes.TryGetValue(address, out recorded) && recorded.count >= WrongCodesAllowed && Time.realtimeSinceStartup < recorded.until)
            {
                response.Approved = false;
                response.Reason = "Too many wrong join codes. Wait a minute, then try again.";
                response.CreatePlayerObject = false;
                return;
            }
            // The count of players already connected, which JoinCheck.Refusal compares with
            // ServerCapacity.
            int count = manager.ConnectedClientsIds.Count;
            bool going = CoopLobby.Instance != null && CoopLobby.Instance.RunGoing.Value;
            // The run counts as over once its outcome differs from the default value.
            bool over = CoopRun.Instance != null && CoopRun.Instance.IsSpawned && CoopRun.Instance.Outcome.Value != default;
            // True when another live connection already holds this token, such as the same player
            // coming back from a fresh start of the game.
            bool comingBackAlready = tokenOf.ContainsValue(token);
            string notIn = (going ? rejoin.WhyNotBack(token, comingBackAlready, over) : null);
            // The rejoin rules may let a player back in before the run object exists. They are
            // then held off, told the run just ended if a return to the lobby is under way, or
            // asked to wait while the house loads.
            if (going && notIn == null && CoopRun.Instance == null)
            {
                notIn = (goingBackToLobby ? RejoinRules<DroppedPlayer>.JustEnded : StillLoading);
            }
            // A join during a run is allowed only as a rejoin, so that player's place is held.
            bool holdingPlace = going && notIn == null;
            // The host's own request is never refused; every other request goes through
            // JoinCheck.Refusal with all the facts gathered above.
            string refusal = ((request.ClientNetworkId == NetworkManager.ServerClientId) ? null : JoinCheck.Refusal(version, PatchNotes.Current, count, ServerCapacity, going, joinCode, ServerJoinCode, holdingPlace, notIn));
            if (refusal == null)
            {
                // Recorded only on approval, so TokenOf stays empty for refused players.
                // comingBack is read when the player connects and again when their scene has
                // synchronized.
                tokenOf[request.ClientNetworkId] = token;
                if (holdingPlace)
                {
                    comingBack[request.ClientNetworkId] = token;
                }
            }
            // Here & binds after == but before &&. Old connections with the same token are closed
            // when the refusal is StillClosing, or when it is JustEnded, that token is already in
            // use and the token is not empty.
            if (refusal == RejoinRules<DroppedPlayer>.StillClosing
                || refusal == RejoinRules<DroppedPlayer>.JustEnded & comingBackAlready && token.Length > 0)
            {
                // Disconnecting from inside approval is avoided: the old ids are queued and Update
                // closes them on the next frame.
                foreach (KeyValuePair<ulong, string> pair in tokenOf)
                {
                    if (pair.Value == token && pair.Key != request.ClientNetworkId)
                    {
                        closeForTakeover.Add(pair.Key);
                    }
                }
            }
            response.Approved = refusal == null;
            response.Reason = refusal ?? "";
            // Player bodies are never created on approval; they are spawned by the server when the
            // house loads or when a rejoiner synchronizes.
            response.CreatePlayerObject = false;
            if (refusal != null)
            {
                Debug.Log("[HUSK co-op] Turned away player " + request.ClientNetworkId + ": " + refusal);
            }
            if (address != null)
            {
                // Only a refusal from a player on the same version whose code does not match
                // counts as a wrong code, so refusals for version or capacity reasons never lead
                // to a lockout.
                if (refusal != null && version == PatchNotes.Current && !JoinCheck.CodeMatches(joinCode, ServerJoinCode))
                {
                    // The table is emptied once it passes 1000 addresses, which also forgives
                    // every address it held.
                    if (wrongCodes.Count > 1000)
                    {
                        wrongCodes.Clear();
                    }
                    WrongCodes record;
                    wrongCodes.TryGetValue(address, out record);
                    // A missing record defaults to a count of zero and an end time of zero. The
                    // first wrong code, or the first after the window has lapsed, starts again at
                    // a count of one.
                    if (Time.realtimeSinceStartup >= record.until)
                    {
                        record.count = 0;
                    }
                    record.count++;
                    // Each wrong code pushes the end sixty seconds on. With five wrong codes, each
                    // within a minute of the last, the count reaches 5 and the address is refused
                    // until a minute after the fifth.
                    record.until = Time.realtimeSinceStartup + WrongCodeLockoutSeconds;
                    wrongCodes[address] = record;
                }
                else if (refusal == null)
                {
                    // A successful join from an address forgets its wrong codes.
                    wrongCodes.Remove(address);
                }
            }
        }
        /// <returns>Null if there is no valid address for the client, or it cannot be read.</returns>
        private string AddressOf(ulong clientId)
        {
            // Steam connections have no UDP transport, so they have no address here and are never
            // locked out by address.
            if (transport == null)
            {
                return null;
            }
            try
            {
                NetworkEndpoint endpoint = transport.GetEndpoint(clientId);
                // The port is zeroed so every connection from one machine shares one address key
                // in wrongCodes.
                return endpoint.IsValid ? endpoint.WithPort(0).Address : null;
            }
            catch (Exception)
            {
                return null;
            }
        }
        /// <summary>Who by Steam account is there, where there is a record of it.</summary>
        public ulong SteamIdOf(ulong clientId)
        {
            // Zero when not on Steam sockets or when the transport core is missing.
            return (steamTransport == null || steamTransport.Core == null) ? 0UL : steamTransport.Core.SteamIdOf(clientId);
        }
        private void OnClientConnected(ulong clientId)
        {
            // The server gives a new client a seat. A rejoiner gets their old character and leader
            // flag from the kept place, which is only peeked at here and taken in
            // OnClientSynchronized.
            if (manager.IsServer)
            {
                Debug.Log("[HUSK co-op] Player " + clientId + " joined (" + manager.ConnectedClientsIds.Count + " connected).");
                string token;
                CoopNetwork.DroppedPlayer back;
                if (comingBack.TryGetValue(clientId, out token) && rejoin.TryPeek(token, out back) && CoopLobby.Instance != null)
                {
                    Debug.Log("[HUSK co-op] Player " + clientId + " is coming back into the run.");
                    CoopLobby.Instance.ServerRejoin(clientId, back.character, back.wasLeader);
                }
                else if (CoopLobby.Instance != null && !CoopLobby.Instance.ServerJoin(clientId))
                {
                    bool runGoing = CoopLobby.Instance.RunGoing.Value;
                    Debug.Log("[HUSK co-op] No seat for player " + clientId + "; sending them away.");
                    // A player with no seat is sent away, with the not-a-starter reason during a
                    // run and a server-full message naming the capacity otherwise.
                    manager.DisconnectClient(clientId, runGoing ? RejoinRules<DroppedPlayer>.NotAStarter : Husk.Core.Texts.Wire("The server is full ({0} players).", new object[] { CoopNetwork.ServerCapacity }));
                }
            }
            // Only the local client's own connect marks success, resets the takeover retry count
            // and records that this session has connected.
            if (clientId == manager.LocalClientId)
            {
                Status = "Connected.";
                takeoverTries = 0;
                everConnected = true;
                if (steamTransport != null && !manager.IsServer)
                {
                    SteamSession.ConnectedToHost();
                }
            }
        }
        private void OnClientDisconnected(ulong clientId)
        {
            if (manager == null)
            {
                return;
            }
            // The server handles a departure; the rest of this method is for clients.
            if (manager.IsServer)
            {
                Debug.Log("[HUSK co-op] Player " + clientId + " left.");
                // Must run before the token is removed below, because RememberDropped looks the
                // token up in tokenOf.
                bool keeping = RememberDropped(clientId);
                tokenOf.Remove(clientId);
                comingBack.Remove(clientId);
                if (CoopLobby.Instance != null)
                {
                    CoopLobby.Instance.ServerLeave(clientId);
                }
                if (CoopRun.Instance != null)
                {
                    CoopRun.Instance.ServerPlayerLeft(clientId, keeping);
                }
                // The leaving id is skipped in case the connected list still contains it while
                // this callback runs.
                int stillHere = 0;
                foreach (ulong id in manager.ConnectedClientsIds)
                {
                    if (id != clientId)
                    {
                        stillHere++;
                    }
                }
                // A dedicated server left empty during a run either waits for kept players to
                // return, timed in Update, or heads straight back to the lobby.
                if (stillHere == 0 && CoopLobby.Instance != null && CoopLobby.Instance.RunGoing.Value && !manager.IsHost)
                {
                    if (rejoin.KeptCount > 0)
                    {
                        everyoneGoneSince = Time.realtimeSinceStartup;
                        Debug.Log("[HUSK co-op] Everyone has gone: holding the run for " + CoopTuning.Load().everyoneGoneSeconds.ToString("0") + " s for them to come back.");
                    }
                    else
                    {
                        ServerBackToLobby(onlyIfEmpty: true);
                    }
                }
                return;
            }
            // A client treats its own disconnect, or any disconnect once it is no longer
            // connected, as losing the game.
            if (clientId == manager.LocalClientId || !manager.IsConnectedClient)
            {
                LeaveAfterDrop(manager.DisconnectReason);
            }
        }
        private void OnClientStopped(bool wasHost)
        {
            // A stop is treated as a drop unless Leave started it or this machine was the host.
            if (!(leaving || wasHost))
            {
                LeaveAfterDrop((manager != null) ? manager.DisconnectReason : null);
            }
        }
        /// <summary>
        /// Picks the message for a lost connection and decides whether RejoinAfterDrop asks for an
        /// automatic rejoin, then leaves through Leave.
        /// </summary>
        private void LeaveAfterDrop(string reason)
        {
            if (leaving)
            {
                return;
            }
            // Reasons with this prefix are treated as no reason, so they fall through to the
            // generic lost-connection handling below.
            if (reason != null && reason.StartsWith("[Disconnect Event]"))
            {
                reason = null;
            }
            // A player sent away for loading too slowly always rejoins if there is an address to
            // go back to.
            if (reason == LoadedTooSlowly)
            {
                RejoinAfterDrop = LastAddress.Length > 0;
                Leave(reason);
                return;
            }
            if (reason == RejoinRules<DroppedPlayer>.StillClosing)
            {
                // Each takeover refusal uses up one try. With MaxTakeoverTries at 4, the first
                // four refusals rejoin and the fifth gives up with a message asking to try again
                // later.
                takeoverTries++;
                RejoinAfterDrop = LastAddress.Length > 0 && takeoverTries <= MaxTakeoverTries;
                Leave(RejoinAfterDrop ? reason : "Could not get back into that game. Try Join again in a minute.");
                return;
            }
            if (reason == RejoinRules<DroppedPlayer>.JustEnded)
            {
                takeoverTries++;
                RejoinAfterDrop = LastAddress.Length > 0 && takeoverTries <= MaxTakeoverTries;
                // After the run has just ended, the rejoin waits four seconds of unscaled time,
                // giving the server time to return to the lobby.
                RejoinNotBefore = Time.unscaledTime + JustEndedRetrySeconds;
                Leave(RejoinAfterDrop ? reason : "That game ended. Try Join again in a moment.");
                return;
            }
            // Any other reason from the server is shown as it is, with RejoinAfterDrop left
            // unchanged.
            if (reason != null && reason.Length > 0)
            {
                Leave(reason);
                return;
            }
            if (steamTransport != null)
            {
                // Never having connected means the Steam host was not reached, so no rejoin is
                // attempted.
                if (!everConnected)
                {
                    RejoinAfterDrop = false;
                    Leave(SteamSessionRules.CouldNotReach(SteamHostName));
                    return;
                }
                // A Steam game the host closed is over: the rejoin ticket is cleared so it is not
                // offered again.
                string ended = SteamSessionRules.WhyEnded(steamTransport.Core != null && steamTransport.Core.LastClosedByHost, null, SteamHostName);
                if (ended != null)
                {
                    RejoinAfterDrop = false;
                    RejoinTicket.Clear();
                    Leave(ended);
                    return;
                }
            }
            // Without a reason, an automatic rejoin is wanted only when the drop happened inside
            // the house and there is an address to return to.
            bool inTheHouse = SceneManager.GetActiveScene().name == RunScene;
            RejoinAfterDrop = inTheHouse && LastAddress.Length > 0;
            // A test drop length above zero turns off automatic rejoin, so the test controls when
            // the client comes back.
            if (CoopLaunch.TestDropForSeconds > 0f)
            {
                RejoinAfterDrop = false;
            }
            Leave(inTheHouse ? "Lost the connection to the server. Trying to get back into the game..." : "Lost the connection to the server.");
        }
        /// <returns>True if this player's place in the run is kept for them to
        /// come back to.</returns>
        private bool RememberDropped(ulong clientId)
        {
            // Places are kept only while a run is going and only for players whose token was
            // recorded as a starter.
            if (CoopLobby.Instance == null || !CoopLobby.Instance.RunGoing.Value)
            {
                return false;
            }
            string token;
            if (!tokenOf.TryGetValue(clientId, out token) || !rejoin.IsStarter(token))
            {
                return false;
            }
            RunRules.Player player = ((CoopRun.Instance != null && CoopRun.Instance.Rules != null) ? CoopRun.Instance.Rules.Find(clientId) : null);
            // A player who had escaped is marked as out and gets no place back.
            if (player != null && player.state == RunPlayerState.Escaped)
            {
                rejoin.GotOut(token);
                return false;
            }
            // A player with no record in the run who already holds a place keeps that earlier
            // place, such as the fresh one given to a player who loaded too slowly.
            if (player == null && rejoin.HasPlace(token))
            {
                return false;
            }
            CoopNetwork.DroppedPlayer place;
            // With no record in the run, a fresh full-health place at the spawn point is kept;
            // otherwise character, health, state and last seen position are copied.
            if (player == null)
            {
                place = FreshPlace(clientId);
            }
            else
            {
                place = new CoopNetwork.DroppedPlayer();
                place.character = CoopLobby.Instance.CharacterOf(clientId);
                place.health = player.health;
                place.state = player.state;
                // LastSeen is given the spawn point as the position to use when it has nothing
                // better.
                place.position = CoopRun.Instance.LastSeen(clientId, spawnPoint);
                place.formerId = clientId;
            }
            place.wasLeader = CoopLobby.Instance.ServerIsLeader(clientId);
            bool kept = rejoin.Keep(token, place);
            if (kept)
            {
                Debug.Log("[HUSK co-op] Keeping player " + clientId + "'s place in case they come back.");
                // Returns true only for a kept player who had a record in the run, so
                // ServerPlayerLeft is told to hold their body only then.
                return player != null;
            }
            return false;
        }
        /// <remarks>For the test harness: a player who dropped some seconds ago.</remarks>
        public void ServerTestDropped(string token, float secondsAgo)
        {
            // Made a starter first so the place can be kept, with droppedAt moved back by
            // secondsAgo.
            rejoin.AddStarter(token);
            rejoin.Keep(token, new CoopNetwork.DroppedPlayer
            {
                state = RunPlayerState.Up,
                health = 100f,
                droppedAt = (Time.realtimeSinceStartup - secondsAgo)
            });
        }
        /// <returns>How many of the run's kept players are on their feet and
        /// dropped within this many seconds.</returns>
        public int AwayAndUp(float withinSeconds)
        {
            int away = 0;
            float now = Time.realtimeSinceStartup;
            foreach (CoopNetwork.DroppedPlayer dropped in rejoin.Kept)
            {
                // For example, with withinSeconds of 30, a kept player who is up and dropped 10
                // seconds ago counts, while one who is down or dropped 40 seconds ago does not.
                if (dropped.state == RunPlayerState.Up && now - dropped.droppedAt < withinSeconds)
                {
                    away++;
                }
            }
            return away;
        }
        private CoopNetwork.DroppedPlayer FreshPlace(ulong clientId)
        {
            return new CoopNetwork.DroppedPlayer
            {
                character = ((CoopLobby.Instance != null) ? CoopLobby.Instance.CharacterOf(clientId) : (-1)),
                health = CoopRun.MaxHealth(),
                state = RunPlayerState.Up,
                position = SafeSpot(spawnPoint)
            };
        }
        /// <summary>The player's own computer has the scene now, so their
        /// player may be spawned.</summary>
        private void OnClientSynchronized(ulong clientId)
        {
            // Only players approved as rejoiners are handled here; others were seated in
            // OnClientConnected and get a body when the house loads.
            string token;
            if (!comingBack.TryGetValue(clientId, out token))
            {
                return;
            }
            comingBack.Remove(clientId);
            CoopNetwork.DroppedPlayer parked;
            // The place is taken here, so it is used once. A second synchronize for the same token
            // finds nothing and spawns nothing.
            if (!rejoin.TryTake(token, out parked))
            {
                return;
            }
            if (CoopLobby.Instance != null)
            {
                CoopLobby.Instance.ServerRejoin(clientId, parked.character, parked.wasLeader);
            }
            // No body is spawned outside the house, without the run object, or without the player
            // prefab, though the seat has already been restored.
            if (SceneManager.GetActiveScene().name != RunScene || CoopRun.Instance == null || playerPrefab == null)
            {
                return;
            }
            Vector3 spot = parked.position;
            NavMeshHit hit;
            // The kept position snaps to the navigation mesh within two units and is lifted 0.05
            // above it; if none is found the exact kept position is used.
            if (NavMesh.SamplePosition(parked.position, out hit, 2f, NavMesh.AllAreas))
            {
                spot = hit.position + Vector3.up * 0.05f;
            }
            GameObject body = UnityEngine.Object.Instantiate<GameObject>(playerPrefab, spot, spawnTurn);
            body.GetComponent<NetworkObject>().SpawnAsPlayerObject(clientId, destroyWithScene: true);
            body.GetComponent<NetPlayer>().ServerSetCharacter(parked.character);
            // The former id lets the run carry the player's record over from their old connection
            // id.
            CoopRun.Instance.ServerRejoined(clientId, parked.health, parked.state, parked.formerId);
            // A returning player ends any hold for everyone gone.
            everyoneGoneSince = -1f;
            Debug.Log("[HUSK co-op] Player " + clientId + " is back in the run.");
        }
        /// <summary>Load a scene for everyone, and say whether that started.</summary>
        private bool ServerLoad(string scene)
        {
            // Single mode unloads the current scene, which is how the server moves everyone
            // between the lobby and the house.
            SceneEventProgressStatus status = manager.SceneManager.LoadScene(scene, LoadSceneMode.Single);
            if (status == SceneEventProgressStatus.Started)
            {
                return true;
            }
            Debug.LogError("[HUSK co-op] Could not load " + scene + ": " + status);
            return false;
        }
        /// <summary>Start a run for everyone seated. False if the house could not
        /// be loaded.</summary>
        public bool ServerStartRun()
        {
            Debug.Log("[HUSK co-op] Starting a run with " + manager.ConnectedClientsIds.Count + " players.");
            // Collects the tokens of seated players, or of every connected player if there is no
            // lobby, and records them as the run's starters.
            List<string> tokens = new List<string>();
            foreach (ulong id in manager.ConnectedClientsIds)
            {
                LobbySeat seat;
                if (CoopLobby.Instance == null || CoopLobby.Instance.TryGetSeat(id, out seat))
                {
                    tokens.Add(TokenOf(id));
                }
            }
            rejoin.Begin(tokens);
            if (CoopLobby.Instance != null)
            {
                CoopLobby.Instance.ServerHouseLoading(tokens.Count);
            }
            bool loading = ServerLoad(RunScene);
            if (!loading)
            {
                // If the house could not load, the starters are dropped again so no places are
                // kept for a run that never began.
                rejoin.End();
            }
            return loading;
        }
        /// <summary>Counts who has loaded the house before the run has begun.</summary>
        private void OnClientLoadedScene(ulong clientId, string sceneName, LoadSceneMode mode)
        {
            // Counts each client's house load only before the run object exists. The server's own
            // load counts only when it is also a player, as a host.
            if (sceneName == RunScene && CoopLobby.Instance != null && CoopRun.Instance == null && (clientId != NetworkManager.ServerClientId || manager.IsHost))
            {
                CoopLobby.Instance.ServerOneLoadedTheHouse();
            }
        }
        public void ServerBackToLobby(bool onlyIfEmpty = false)
        {
            // A load that did not start is left owed for Update to retry. onlyIfEmpty only affects
            // those retries.
            backToLobbyOwed = ServerLoad(LobbyScene) == false;
            backToLobbyOnlyIfEmpty = onlyIfEmpty;
            goingBackToLobby = true;
        }
        private void OnServerSceneLoaded(string sceneName, LoadSceneMode mode, List<ulong> done, List<ulong> timedOut)
        {
            // Returning to the lobby ends the run's rejoin records.
            if (sceneName == LobbyScene)
            {
                rejoin.End();
            }
            if (sceneName == LobbyScene)
            {
                // The first lobby load spawns the lobby object and keeps it across scene loads;
                // later returns tell the existing one the lobby is back.
                if (CoopLobby.Instance == null && lobbyPrefab != null)
                {
                    GameObject lobby = UnityEngine.Object.Instantiate<GameObject>(lobbyPrefab);
                    UnityEngine.Object.DontDestroyOnLoad(lobby);
                    lobby.GetComponent<NetworkObject>().Spawn();
                }
                else if (CoopLobby.Instance != null)
                {
                    CoopLobby.Instance.ServerBackInLobby();
                }
            }
            else if (sceneName == RunScene)
            {
                // Clients that timed out loading the house get no body now. The server's own id is
                // removed, since a host's own load is not sent away.
                HashSet<ulong> tooSlow = new HashSet<ulong>(timedOut ?? new List<ulong>());
                tooSlow.Remove(NetworkManager.ServerClientId);
                foreach (ulong id in tooSlow)
                {
                    string token;
                    if (tokenOf.TryGetValue(id, out token))
                    {
                        // A fresh place is kept before they are sent away, so when they come back
                        // Approve lets them in and RememberDropped does not replace this place.
                        rejoin.Keep(token, FreshPlace(id));
                    }
                    Debug.Log("[HUSK co-op] Player " + id + " did not load the house in " + LoadWaitSeconds + " s; sending them away to come back in.");
                }
                int spawned = 0;
                foreach (ulong id in manager.ConnectedClientsIds)
                {
                    if (!tooSlow.Contains(id))
                    {
                        LobbySeat seat;
                        // Connected players without a seat get no body.
                        if (CoopLobby.Instance != null && !CoopLobby.Instance.TryGetSeat(id, out seat))
                        {
                            continue;
                        }
                        // Bodies are spread along the spawn point's right-hand side in steps of
                        // 0.55, centred for four players: offsets -0.825, -0.275, 0.275 and 0.825.
                        Vector3 across = spawnTurn * new Vector3(((float)spawned - 1.5f) * 0.55f, 0f, 0f);
                        GameObject body = UnityEngine.Object.Instantiate<GameObject>(playerPrefab, SafeSpot(spawnPoint + across), spawnTurn);
                        body.GetComponent<NetworkObject>().SpawnAsPlayerObject(id, destroyWithScene: true);
                        body.GetComponent<NetPlayer>().ServerSetCharacter(CoopLobby.Instance != null ? CoopLobby.Instance.CharacterOf(id) : (-1));
                        spawned++;
                    }
                }
                // The run object is spawned after every body, so it exists once the bodies do.
                if (runPrefab != null)
                {
                    UnityEngine.Object.Instantiate<GameObject>(runPrefab).GetComponent<NetworkObject>().Spawn(true);
                }
                // The slow players are disconnected last with LoadedTooSlowly, which makes their
                // own game rejoin at once.
                foreach (ulong id in tooSlow)
                {
                    manager.DisconnectClient(id, LoadedTooSlowly);
                }
            }
        }
        /// <summary>The point if it can be stood on, otherwise the spawn point.</summary>
        private Vector3 SafeSpot(Vector3 wanted)
        {
            NavMeshHit hit;
            // A navigation-mesh point within one unit is accepted only if it lies within 0.6 units
            // of the spawn point's height, so a spot on another floor is refused.
            if (NavMesh.SamplePosition(wanted, out hit, 1f, NavMesh.AllAreas) && Mathf.Abs(hit.position.y - spawnPoint.y) < 0.6f)
            {
                return hit.position + Vector3.up * 0.05f;
            }
            // When refused, the spawn point itself is returned if it was asked for, and otherwise
            // the spawn point lifted by 0.05.
            return (wanted == spawnPoint) ? spawnPoint : (spawnPoint + Vector3.up * 0.05f);
        }
        /// <summary>A client's run has begun: remember the place just joined,
        /// so a dropped connection can be answered with a rejoin.</summary>
        public void ClientRunBegan()
        {
            // Only a remote client saves a rejoin ticket; a server or host never needs one.
            if (manager == null || !manager.IsClient || manager.IsServer)
            {
                return;
            }
            // A test client saves a ticket only when it has been given a ticket name.
            if (CoopLaunch.TestClientAddress != null && CoopLaunch.TestTicketName == null)
            {
                return;
            }
            RejoinTicket.Save(LastAddress, LastCode, PlayerToken);
        }
        public void ClientRunOver()
        {
            if (manager == null || !manager.IsClient || manager.IsServer)
            {
                return;
            }
            RejoinTicket.Clear();
        }
        /// <summary>
        /// Runs when this machine loads a scene, before the server's load-completed event spawns
        /// bodies, so the spawn point is already known by then.
        /// </summary>
        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            if (scene.name == GameManager.MainMenuScene)
            {
                return;
            }
            // A remote client back in the lobby has no run to rejoin, so its ticket is cleared.
            if (scene.name == LobbyScene && manager != null && manager.IsClient && !manager.IsServer)
            {
                RejoinTicket.Clear();
            }
            if (scene.name == RunScene)
            {
                PrepareTheHouse(scene);
            }
            // Every client, the host included, gets a HUD in the house. Moving it into the scene
            // means it unloads with the house.
            if (scene.name == RunScene && manager != null && manager.IsClient)
            {
                GameObject hud = new GameObject("Co-op HUD");
                SceneManager.MoveGameObjectToScene(hud, scene);
                hud.AddComponent<CoopHud>();
            }
            PlayerController[] players = UnityEngine.Object.FindObjectsByType<PlayerController>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            for (int i = 0; i < players.Length; i++)
            {
                // Any player controller in the new scene without a network object is the scene's
                // own offline player. Its position and rotation become the spawn point, and it is
                // destroyed so only networked bodies remain.
                if (!(players[i].GetComponent<NetworkObject>() != null) && !(players[i].gameObject.scene != scene))
                {
                    spawnPoint = players[i].transform.position;
                    spawnTurn = players[i].transform.rotation;
                    UnityEngine.Object.Destroy(players[i].gameObject);
                }
            }
        }
        private void PrepareTheHouse(Scene scene)
        {
            GameObject[] roots = scene.GetRootGameObjects();
            for (int i = 0; i < roots.Length; i++)
            {
                // Only a pure server, which renders no player, turns off scares, ambience,
                // overlays and screens. Clients and hosts keep them all.
                if (manager == null || manager.IsClient)
                    continue;
                ScareDirector[] directors = roots[i].GetComponentsInChildren<ScareDirector>(true);
                for (int j = 0; j < directors.Length; j++)
                {
                    directors[j].enabled = false;
                }
                AmbienceDirector[] ambience = roots[i].GetComponentsInChildren<AmbienceDirector>(true);
                for (int k = 0; k < ambience.Length; k++)
                {
                    ambience[k].enabled = false;
                }
                HudOverlay[] overlays = roots[i].GetComponentsInChildren<HudOverlay>(true);
                for (int l = 0; l < overlays.Length; l++)
                {
                    overlays[l].enabled = false;
                }
                GameScreens[] screens = roots[i].GetComponentsInChildren<GameScreens>(true);
                for (int m = 0; m < screens.Length; m++)
                {
                    screens[m].enabled = false;
                }
            }
        }
        /// <summary>A status line across the top of a dedicated server's window.</summary>
        private void OnGUI()
        {
            // Drawn only on a dedicated server, and only with the UDP transport, since the line
            // shows its port.
            if (manager == null || !manager.IsServer || manager.IsHost)
            {
                return;
            }
            float scale = UiStyle.Scale;
            if (transport == null)
            {
                return;
            }
            string line = "HUSK server " + PatchNotes.Current + "   |   UDP port " + transport.ConnectionData.Port + "   |   players: " + manager.ConnectedClientsIds.Count + "/" + CoopNetwork.ServerCapacity + "   |   " + ((CoopLobby.Instance != null && CoopLobby.Instance.RunGoing.Value) ? "a game is going" : "waiting in the lobby") + "\nClose this window to stop the server.";
            // Heights and offsets grow with UiStyle.Scale so the bar stays readable on large
            // screens.
            UiStyle.Fill(new Rect(0f, 0f, Screen.width, 80f * scale), new Color(0f, 0f, 0f, 0.85f));
            GUI.Label(new Rect(16f * scale, 8f * scale, Screen.width - 32f * scale, 70f * scale), line, UiStyle.Text(22, UiStyle.Pale, TextAnchor.UpperLeft, FontStyle.Normal));
        }
        private void Update()
        {
            // A closing instance does nothing but wait for its shutdown to finish, then destroys
            // itself.
            if (CoopNetwork.closing == this)
            {
                if (ShutdownFinished)
                {
                    if (CoopNetwork.closing == this)
                    {
                        CoopNetwork.closing = null;
                    }
                    UnityEngine.Object.Destroy(base.gameObject);
                }
                return;
            }
            // A dedicated server is held to 60 frames per second so it does not run uncapped.
            if (manager != null && manager.IsServer && !manager.IsHost && Application.targetFrameRate != 60)
            {
                Application.targetFrameRate = 60;
            }
            // Drains the connections queued in Approve. Only those still connected are closed,
            // with the taken-over reason.
            if (closeForTakeover.Count > 0 && manager != null && manager.IsServer)
            {
                foreach (ulong old in closeForTakeover)
                {
                    if (IsConnected(old))
                    {
                        Debug.Log("[HUSK co-op] Closing player " + old + "'s old connection: they came back in from a new start of the game.");
                        manager.DisconnectClient(old, RejoinRules<DroppedPlayer>.TakenOver);
                    }
                }
                closeForTakeover.Clear();
            }
            if (everyoneGoneSince >= 0f && manager != null && manager.IsServer)
            {
                // Holding stops as soon as any player is back or the run is no longer going.
                bool anyoneOut = manager.ConnectedClientsIds.Count > (manager.IsHost ? 1 : 0);
                bool runGoing = CoopLobby.Instance != null && CoopLobby.Instance.RunGoing.Value;
                if (anyoneOut || !runGoing)
                {
                    everyoneGoneSince = -1f;
                }
                else if (Time.realtimeSinceStartup - everyoneGoneSince >= CoopTuning.Load().everyoneGoneSeconds)
                {
                    everyoneGoneSince = -1f;
                    Debug.Log("[HUSK co-op] Nobody came back: back to the lobby.");
                    ServerBackToLobby(onlyIfEmpty: true);
                }
            }
            // The return is over once the lobby shows no run going, or there is no lobby.
            if (goingBackToLobby && (CoopLobby.Instance == null || CoopLobby.Instance.RunGoing.Value == false))
            {
                goingBackToLobby = false;
            }
            if (backToLobbyOwed && manager != null && manager.IsServer && Time.unscaledTime >= nextLobbyTryAt)
            {
                // Retries the owed lobby load twice a second. If players are back by then and the
                // return was only meant for an empty server, it is called off instead.
                nextLobbyTryAt = Time.unscaledTime + 0.5f;
                int othersHere = manager.ConnectedClientsIds.Count - (manager.IsHost ? 1 : 0);
                if (backToLobbyOnlyIfEmpty && othersHere > 0)
                {
                    backToLobbyOwed = false;
                    goingBackToLobby = false;
                }
                else
                {
                    backToLobbyOwed = manager.SceneManager.LoadScene(LobbyScene, LoadSceneMode.Single) != SceneEventProgressStatus.Started;
                }
            }
            // Runs on every update except while closing, so a dedicated server keeps its status
            // file up to date.
            WriteStatus();
        }
        /// <summary>
        /// A straight scan of the connected ids.
        /// </summary>
        private bool IsConnected(ulong clientId)
        {
            foreach (ulong other in manager.ConnectedClientsIds)
            {
                if (other == clientId)
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>True while the server is waiting for absent players to come back
        /// into the run.</summary>
        public bool HoldingForEveryone
        {
            // everyoneGoneSince is -1 while not holding and a start time while holding.
            get 
            {
                return everyoneGoneSince >= 0f;
            }
        }
        /// <summary>Dedicated server only: every few seconds, one status line
        /// written in full to the status file, if one was given.</summary>
        private void WriteStatus()
        {
            if (manager == null || !manager.IsServer || manager.IsHost || Time.unscaledTime < nextStatusAt)
            {
                return;
            }
            // The wait is set before checking for a path, so without a status file the check runs
            // only every five seconds.
            nextStatusAt = Time.unscaledTime + 5f;
            string path = CoopLaunch.StatusFile;
            if (string.IsNullOrEmpty(path))
            {
                return;
            }
            bool runGoing = CoopLobby.Instance != null && CoopLobby.Instance.RunGoing.Value;
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  players " + manager.ConnectedClientsIds.Count + "  " + (runGoing ? "game going" : "in the lobby") + "  version " + PatchNotes.Current;
            try
            {
                // The file is overwritten each time with one line. Write errors are ignored so
                // they cannot stop Update.
                File.WriteAllText(path, line + Environment.NewLine);
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Connection id to rejoin token, for approved clients only; an entry is removed when that
        /// client disconnects.
        /// </summary>
        private readonly Dictionary<ulong, string> tokenOf = new Dictionary<ulong, string>();
        /// <summary>
        /// Holds the run's starters and the kept places of dropped starters, from ServerStartRun
        /// until the lobby loads again.
        /// </summary>
        private readonly RejoinRules<CoopNetwork.DroppedPlayer> rejoin = new RejoinRules<CoopNetwork.DroppedPlayer>();
        /// <summary>Who is coming back into the run, from approval until their
        /// scene has synchronized.</summary>
        private readonly Dictionary<ulong, string> comingBack = new Dictionary<ulong, string>();
        /// <summary>
        /// Used until a scene's offline player replaces it in OnSceneLoaded.
        /// </summary>
        private Vector3 spawnPoint = new Vector3(-3f, 0.05f, -3f);
        private Quaternion spawnTurn = Quaternion.identity;
        public string Status
        {
            get;
            private set;
        } = "";
        /// <summary>
        /// Filled by Approve and emptied by Update on the next frame.
        /// </summary>
        private readonly HashSet<ulong> closeForTakeover = new HashSet<ulong>();
        /// <summary>
        /// Keyed by address without port.
        /// </summary>
        private readonly Dictionary<string, CoopNetwork.WrongCodes> wrongCodes = new Dictionary<string, CoopNetwork.WrongCodes>();
        /// <summary>
        /// -1 means not holding; otherwise the real time when the last player left a running game.
        /// </summary>
        private float everyoneGoneSince = -1f;
        public static int ServerCapacity = LobbyRules.MaxPlayers;
        public static string ServerJoinCode = "";
        public static string PlayerToken
        {
            // A random id per run of the game, 32 hex digits. It is replaced by the Steam
            // account's token or by a saved rejoin ticket.
            get; private set;
        } = Guid.NewGuid().ToString("N");
        /// <summary>
        /// Remembered from the last join so a rejoin can reach the same server; an empty value
        /// rules out automatic rejoin.
        /// </summary>
        public static string LastAddress = "";
        public static string LastCode = "";
        /// <summary>The name of the Steam host being joined.</summary>
        public static string SteamHostName = "";
        /// <summary>
        /// A kept place in a run: what is needed to put a dropped player back as they were.
        /// </summary>
        private class DroppedPlayer
        {
            public int character;
            public float health;
            public RunPlayerState state;
            public Vector3 position;
            public bool wasLeader;
            /// <summary>
            /// Set when the place is created, which counts as the moment of dropping for AwayAndUp.
            /// </summary>
            public float droppedAt = Time.realtimeSinceStartup;
            /// <summary>
            /// ulong.MaxValue means no earlier connection is known, as for a fresh place.
            /// </summary>
            public ulong formerId = ulong.MaxValue;
        }
        /// <summary>
        /// Wrong join codes from one address, and the real time at which the count stops applying.
        /// </summary>
        private struct WrongCodes
        {
            public int count;
            public float until;
        }
    }
}
