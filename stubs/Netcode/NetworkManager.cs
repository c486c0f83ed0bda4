// Stand-in for Unity.Netcode.NetworkManager and NetworkConfig: the whole network game inside one process.
// A server (or host) listens through its transport; clients are this process's own client managers (found
// by the UnityTransport address and port), the host's own client, or test clients made by StandIn.Net.
// Every client goes through the approval callback; pending things are stepped before each frame.
using System;
using System.Collections.Generic;
using Unity.Netcode.Transports.UTP;
using Unity.Networking.Transport;
using UnityEngine;

namespace Unity.Netcode
{
    public partial class NetworkConfig
    {
        public NetworkTransport NetworkTransport;
        public GameObject PlayerPrefab;
        public NetworkPrefabs Prefabs = new NetworkPrefabs();
        public bool ConnectionApproval;
        public byte[] ConnectionData = new byte[0];
        public uint TickRate = 30;
        public int ClientConnectionBufferTimeout = 10;
        public bool EnableSceneManagement = true;
        public int LoadSceneTimeOut = 120;
        public ushort ProtocolVersion;
    }

    public partial class NetworkPrefab { public GameObject Prefab; }

    public partial class NetworkPrefabs
    {
        readonly List<NetworkPrefab> list = new List<NetworkPrefab>();
        public IReadOnlyList<NetworkPrefab> Prefabs => list;
        public void Add(NetworkPrefab p) { if (p?.Prefab != null && !Contains(p.Prefab)) list.Add(p); }
        public bool Contains(GameObject prefab) => list.Exists(p => p.Prefab == prefab);
        public void Remove(GameObject prefab) => list.RemoveAll(p => p.Prefab == prefab);
    }

    public partial class NetworkClient
    {
        internal NetworkManager manager;
        public ulong ClientId;
        public NetworkObject PlayerObject;
        public List<NetworkObject> OwnedObjects
        {
            get
            {
                var owned = new List<NetworkObject>();
                if (manager != null) foreach (var o in manager.spawned.Values) if (o.OwnerClientId == ClientId) owned.Add(o);
                return owned;
            }
        }
    }

    public struct NetworkTime
    {
        readonly uint tickRate;
        readonly double time;
        public NetworkTime(uint tickRate, double timeSec) { this.tickRate = tickRate == 0 ? 30u : tickRate; time = timeSec; }
        public double Time => time;
        public float TimeAsFloat => (float)time;
        public uint TickRate => tickRate;
        public int Tick => (int)Math.Floor(time * tickRate);
        public double FixedTime => Tick / (double)tickRate;
        public float FixedDeltaTime => 1f / tickRate;
    }

    public class NotServerException : Exception { public NotServerException(string m) : base(m) { } }
    public class NotListeningException : Exception { public NotListeningException(string m) : base(m) { } }
    public class SpawnStateException : Exception { public SpawnStateException(string m) : base(m) { } }

    public partial class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        public static NetworkManager Singleton { get; private set; }

        public struct ConnectionApprovalRequest
        {
            public byte[] Payload;
            public ulong ClientNetworkId;
        }

        public class ConnectionApprovalResponse
        {
            public bool Approved;
            public bool CreatePlayerObject;
            public uint? PlayerPrefabHash;
            public Vector3? Position;
            public Quaternion? Rotation;
            public bool Pending;
            public string Reason;
        }

        public NetworkConfig NetworkConfig = new NetworkConfig();
        public bool RunInBackground = true;
        public Action<ConnectionApprovalRequest, ConnectionApprovalResponse> ConnectionApprovalCallback;
        public event Action<ulong> OnClientConnectedCallback;
        public event Action<ulong> OnClientDisconnectCallback;
        public event Action OnServerStarted;
        public event Action OnClientStarted;
        public event Action<bool> OnServerStopped;
        public event Action<bool> OnClientStopped;
        public event Action OnTransportFailure;

        public bool IsServer { get; private set; }
        public bool IsClient { get; private set; }
        public bool IsHost => IsServer && IsClient;
        public bool IsListening { get; private set; }
        public bool IsConnectedClient { get; private set; }
        public bool IsApproved => IsConnectedClient;
        public bool ShutdownInProgress { get; private set; }
        public ulong LocalClientId { get; private set; }
        public string DisconnectReason { get; private set; } = "";
        public NetworkSceneManager SceneManager { get; private set; }
        public CustomMessagingManager CustomMessagingManager { get; private set; }
        public RpcTarget RpcTarget => RpcTarget.Shared;

        public IReadOnlyList<ulong> ConnectedClientsIds => IsServer ? ids : server != null ? server.ids : none;
        public IReadOnlyDictionary<ulong, NetworkClient> ConnectedClients => IsServer ? clients : server != null ? server.clients : noClients;
        public IReadOnlyList<NetworkClient> ConnectedClientsList
        {
            get { var l = new List<NetworkClient>(); foreach (ulong id in ConnectedClientsIds) if (ConnectedClients.TryGetValue(id, out var c)) l.Add(c); return l; }
        }
        public NetworkClient LocalClient => IsConnectedClient && ConnectedClients.TryGetValue(LocalClientId, out var c) ? c : null;

        public NetworkTime ServerTime => new NetworkTime(NetworkConfig?.TickRate ?? 30u, server != null ? server.Clock : Clock);
        /// <summary>
        /// LocalTime is the same as ServerTime in this stub. In Netcode a client's LocalTime runs
        /// ahead of ServerTime by about the round-trip time.
        /// </summary>
        public NetworkTime LocalTime => ServerTime;

        static readonly List<ulong> none = new List<ulong>();
        static readonly Dictionary<ulong, NetworkClient> noClients = new Dictionary<ulong, NetworkClient>();

        /// <summary>A client of this server: this process's own client manager, or a test client.</summary>
        internal sealed class Remote
        {
            public ulong Id;
            public NetworkManager Manager;
            public StandIn.Net.Client Test;
            public string Address = "127.0.0.1";
        }

        // Server side.
        internal readonly List<ulong> ids = new List<ulong>();
        internal readonly Dictionary<ulong, NetworkClient> clients = new Dictionary<ulong, NetworkClient>();
        internal readonly Dictionary<ulong, Remote> remotes = new Dictionary<ulong, Remote>();
        internal readonly Dictionary<ulong, NetworkObject> spawned = new Dictionary<ulong, NetworkObject>();
        readonly List<(Remote who, ConnectionApprovalResponse answer)> pending = new List<(Remote, ConnectionApprovalResponse)>();
        ulong nextClientId = 1;
        internal ulong nextObjectId = 1;
        // Client side.
        NetworkManager server;
        bool connecting;
        float connectStarted;
        float startedAt;

        double Clock => Time.realtimeSinceStartup - startedAt;
        NetworkTransport Transport => NetworkConfig?.NetworkTransport;

        private void Awake() { if (Singleton == null) Singleton = this; }

        private void OnDestroy()
        {
            if (IsListening || ShutdownInProgress) ShutdownInternal();
            if (Singleton == this) Singleton = StandIn.Net.live.Count > 0 ? StandIn.Net.live[0] : null;
        }

        public void AddNetworkPrefab(GameObject prefab)
        {
            if (prefab == null || prefab.GetComponent<NetworkObject>() == null)
            {
                Debug.LogError("The prefab " + (prefab != null ? prefab.name : "(null)") + " has no NetworkObject and cannot be a network prefab.");
                return;
            }
            NetworkConfig.Prefabs.Add(new NetworkPrefab { Prefab = prefab });
        }

        public void RemoveNetworkPrefab(GameObject prefab) => NetworkConfig.Prefabs.Remove(prefab);

        // ---- starting and stopping -------------------------------------------------------------------------

        bool Begin(bool asServer, bool asClient)
        {
            if (IsListening || ShutdownInProgress)
            {
                Debug.LogWarning("Cannot start " + (asServer ? asClient ? "host" : "server" : "client") + " while an instance is already running.");
                return false;
            }
            var t = Transport;
            if (t == null) { Debug.LogError("No transport has been selected!"); return false; }
            StandIn.Net.Hook();
            // The one that starts becomes the singleton, unless another one is running.
            if (Singleton == null || (!Singleton.IsListening && !Singleton.ShutdownInProgress)) Singleton = this;
            t.Initialize(this);
            if (!(asServer ? t.StartServer() : t.StartClient()))
            {
                Debug.LogError((asServer ? "Server" : "Client") + " is shutting down due to network transport start failure of " + t.GetType().Name + "!");
                t.Shutdown();
                return false;
            }
            IsServer = asServer; IsClient = asClient; IsListening = true;
            IsConnectedClient = false; LocalClientId = 0; DisconnectReason = "";
            startedAt = Time.realtimeSinceStartup;
            nextClientId = 1;
            SceneManager = new NetworkSceneManager(this);
            CustomMessagingManager = new CustomMessagingManager(this);
            StandIn.Net.live.Add(this);
            return true;
        }

        public bool StartServer()
        {
            if (!Begin(true, false)) return false;
            SpawnSceneObjects(null);
            OnServerStarted?.Invoke();
            return true;
        }

        public bool StartHost()
        {
            if (!Begin(true, true)) return false;
            // The host's own client is asked about like any other, but it cannot be turned away.
            var answer = Ask(NetworkConfig.ConnectionData, ServerClientId);
            if (!answer.Approved) Debug.LogWarning("You cannot decline the host connection. The connection was automatically approved.");
            ids.Add(ServerClientId);
            clients[ServerClientId] = new NetworkClient { manager = this, ClientId = ServerClientId };
            IsConnectedClient = true;
            if (answer.CreatePlayerObject) MakePlayer(ServerClientId, answer);
            SpawnSceneObjects(null);
            OnServerStarted?.Invoke();
            OnClientStarted?.Invoke();
            OnClientConnectedCallback?.Invoke(ServerClientId);
            return true;
        }

        public bool StartClient()
        {
            if (!Begin(false, true)) return false;
            connecting = true;
            connectStarted = Time.realtimeSinceStartup;
            OnClientStarted?.Invoke();
            return true;
        }

        /// <summary>Stops on the next step, as Netcode does; ShutdownInProgress until then.</summary>
        public void Shutdown(bool discardMessageQueue = false)
        {
            // discardMessageQueue is ignored here. In Netcode, false lets queued incoming messages
            // be handled and outgoing ones be sent before the shutdown.
            if (IsListening || IsClient || IsServer) ShutdownInProgress = true;
        }

        internal void ShutdownInternal(bool quiet = false)
        {
            bool wasServer = IsServer, wasClient = IsClient;
            ShutdownInProgress = true;
            if (quiet) foreach (var o in spawned.Values) o.IsSpawned = false;
            else if (wasServer)
            {
                foreach (var r in new List<Remote>(remotes.Values))
                    Drop(r.Id, "[Disconnect Event][Client-" + r.Id + "] The server has shut down.", true);
                foreach (var o in new List<NetworkObject>(spawned.Values))
                {
                    o.DespawnInternal();
                    if (o != null && !o.IsSceneObject) Destroy(o.gameObject);
                }
            }
            else if (server != null && server.remotes.ContainsKey(LocalClientId))
            {
                var s = server; server = null;
                s.Drop(LocalClientId, "", false);
            }
            try { Transport?.Shutdown(); } catch (Exception e) { Debug.LogException(e); }
            IsServer = IsClient = IsListening = IsConnectedClient = connecting = false;
            ids.Clear(); clients.Clear(); remotes.Clear(); spawned.Clear(); pending.Clear();
            server = null; SceneManager = null; CustomMessagingManager = null;
            StandIn.Net.live.Remove(this);
            ShutdownInProgress = false;
            if (quiet) return;
            if (wasClient) OnClientStopped?.Invoke(wasServer);
            if (wasServer) OnServerStopped?.Invoke(wasClient);
        }

        // ---- connecting ------------------------------------------------------------------------------------

        ConnectionApprovalResponse Ask(byte[] payload, ulong id)
        {
            var answer = new ConnectionApprovalResponse();
            if (NetworkConfig.ConnectionApproval && ConnectionApprovalCallback != null)
            {
                try { ConnectionApprovalCallback(new ConnectionApprovalRequest { Payload = payload, ClientNetworkId = id }, answer); }
                catch (Exception e) { Debug.LogException(e); answer.Approved = false; answer.Pending = false; }
            }
            else
            {
                answer.Approved = true;
                answer.CreatePlayerObject = NetworkConfig.PlayerPrefab != null;
            }
            return answer;
        }

        /// <summary>A client asks to join this server: it gets the next id and goes through approval.</summary>
        internal void Request(byte[] payload, Remote who)
        {
            who.Id = nextClientId++;
            if (Transport is UnityTransport u) u.endpoints[who.Id] = NetworkEndpoint.Parse(who.Address, (ushort)(50000 + who.Id % 15000));
            var answer = Ask(payload ?? new byte[0], who.Id);
            if (answer.Pending) pending.Add((who, answer));
            else Finish(who, answer);
        }

        void Finish(Remote who, ConnectionApprovalResponse answer)
        {
            if (!IsListening || !IsServer) return;
            if (!answer.Approved)
            {
                if (Transport is UnityTransport u) u.endpoints.Remove(who.Id);
                Refused(who, answer.Reason ?? "");
                return;
            }
            ids.Add(who.Id);
            clients[who.Id] = new NetworkClient { manager = this, ClientId = who.Id };
            remotes[who.Id] = who;
            if (answer.CreatePlayerObject) MakePlayer(who.Id, answer);
            if (who.Test != null) { who.Test.Id = who.Id; who.Test.Pending = false; who.Test.Connected = true; }
            var m = who.Manager;
            if (m != null) { m.server = this; m.LocalClientId = who.Id; m.IsConnectedClient = true; m.connecting = false; }
            OnClientConnectedCallback?.Invoke(who.Id);
            if (m != null) m.OnClientConnectedCallback?.Invoke(who.Id);
            if (clients.ContainsKey(who.Id)) SceneManager?.Synchronized(who.Id);
        }

        static void Refused(Remote who, string reason)
        {
            if (who.Test != null) { who.Test.Id = who.Id; who.Test.Pending = false; who.Test.Connected = false; who.Test.Reason = reason; }
            if (who.Manager != null) who.Manager.Lost(reason);
        }

        /// <summary>This client's connection has ended, for the reason given.</summary>
        void Lost(string reason)
        {
            if (!IsClient || IsServer) return;
            server = null;
            DisconnectReason = reason;
            IsConnectedClient = false;
            try { OnClientDisconnectCallback?.Invoke(LocalClientId); } catch (Exception e) { Debug.LogException(e); }
            if (IsListening) ShutdownInternal();
        }

        void MakePlayer(ulong id, ConnectionApprovalResponse answer)
        {
            GameObject prefab = NetworkConfig.PlayerPrefab;
            if (answer.PlayerPrefabHash.HasValue)
                foreach (var p in NetworkConfig.Prefabs.Prefabs)
                    if (p.Prefab.GetComponent<NetworkObject>().PrefabIdHash == answer.PlayerPrefabHash.Value) prefab = p.Prefab;
            if (prefab == null) { Debug.LogWarning("No player prefab is set, so client " + id + " gets no player object."); return; }
            var body = Instantiate(prefab, answer.Position ?? Vector3.zero, answer.Rotation ?? Quaternion.identity);
            body.GetComponent<NetworkObject>().SpawnAsPlayerObject(id);
        }

        /// <summary>Ends a client's connection on this server: the callback, then its objects go.</summary>
        internal void Drop(ulong id, string reason, bool tellClient)
        {
            if (!clients.ContainsKey(id)) return;
            if (!ShutdownInProgress)
            {
                try { OnClientDisconnectCallback?.Invoke(id); } catch (Exception e) { Debug.LogException(e); }
            }
            foreach (var o in new List<NetworkObject>(spawned.Values))
            {
                if (o.OwnerClientId != id || !o.IsSpawned) continue;
                if (o.DontDestroyWithOwner) o.RemoveOwnership();
                else o.Despawn(true);
            }
            ids.Remove(id);
            clients.Remove(id);
            if (Transport is UnityTransport u) u.endpoints.Remove(id);
            else if (Transport != null && tellClient) Transport.DisconnectRemoteClient(id);
            if (!remotes.TryGetValue(id, out var who)) return;
            remotes.Remove(id);
            if (who.Test != null) { who.Test.Connected = false; who.Test.Reason = reason ?? ""; }
            if (who.Manager != null && tellClient) { var m = who.Manager; StandIn.Net.later.Add(() => m.Lost(reason ?? "")); }
        }

        public void DisconnectClient(ulong clientId, string reason = null)
        {
            if (!IsServer) throw new NotServerException("Only server can disconnect remote clients. Please use `Shutdown()` instead.");
            if (clientId == ServerClientId && IsHost)
            {
                Debug.LogError("Disconnecting the local server-host client is not allowed. Use NetworkManager.Shutdown instead.");
                return;
            }
            Drop(clientId, string.IsNullOrEmpty(reason) ? "[Disconnect Event][Client-" + clientId + "] Disconnected by the server." : reason, true);
        }

        // ---- the step before each frame --------------------------------------------------------------------

        internal void Tick()
        {
            if (ShutdownInProgress) { ShutdownInternal(); return; }
            if (IsServer)
            {
                foreach (var p in pending.ToArray())
                    if (!p.answer.Pending) { pending.Remove(p); Finish(p.who, p.answer); }
                SceneManager?.Step();
            }
            else if (IsClient && connecting && Transport is UnityTransport u)
            {
                var found = FindServer(u.ConnectionData);
                if (found != null)
                {
                    connecting = false;
                    found.Request(NetworkConfig.ConnectionData, new Remote { Manager = this });
                }
                else if (Time.realtimeSinceStartup - connectStarted >= u.ConnectTimeoutMS * Math.Max(1, u.MaxConnectAttempts) / 1000f)
                {
                    Lost("[Disconnect Event][Client-" + LocalClientId + "][MaxConnectionAttempts] Could not reach the server at "
                        + u.ConnectionData.Address + ":" + u.ConnectionData.Port + " after " + u.MaxConnectAttempts + " attempts.");
                    return;
                }
            }
            if (IsListening && !(Transport is UnityTransport)) PollTransport();
        }

        /// <summary>Other transports are polled for what they can tell without a wire protocol: drops and failures.</summary>
        void PollTransport()
        {
            try
            {
                for (int n = 0; n < 256 && IsListening; n++)
                {
                    var e = Transport.PollEvent(out ulong id, out _, out _);
                    if (e == NetworkEvent.Nothing) break;
                    if (e == NetworkEvent.TransportFailure) { OnTransportFailure?.Invoke(); ShutdownInternal(); return; }
                    // Connect and Data events from a transport other than UnityTransport are
                    // skipped here, so that transport cannot bring in a client or its messages.
                    // Netcode handles both kinds of event.
                    if (e != NetworkEvent.Disconnect) continue;
                    if (IsServer) Drop(id, "", false);
                    else { Lost("[Disconnect Event][Client-" + LocalClientId + "] The transport disconnected."); return; }
                }
            }
            catch (Exception ex) { Debug.LogException(ex); }
        }

        static NetworkManager FindServer(UnityTransport.ConnectionAddressData to)
        {
            var want = NetworkEndpoint.Parse(to.Address, to.Port);
            foreach (var m in StandIn.Net.live)
            {
                if (!m.IsServer || m.ShutdownInProgress || !(m.Transport is UnityTransport u) || !u.Listening) continue;
                var at = u.ConnectionData.ListenEndPoint;
                if (at.Port != to.Port) continue;
                if (at.IsAny || at == want || (at.IsLoopback && want.IsLoopback)) return m;
            }
            return null;
        }

        /// <summary>The active NetworkObjects of a scene (all loaded scenes for null) that were never spawned.</summary>
        internal void SpawnSceneObjects(string sceneName)
        {
            foreach (var o in FindObjectsByType<NetworkObject>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
            {
                if (o == null || o.IsSpawned || o.everSpawned) continue;
                string scene = o.gameObject.scene.name;
                if (scene == "DontDestroyOnLoad" || (sceneName != null && scene != sceneName)) continue;
                o.IsSceneObject = true;
                o.SpawnInternal(ServerClientId, false, true);
            }
        }

        /// <summary>Where this manager's named messages to a client go, or null when not to this process.</summary>
        internal NetworkManager ReceiverOf(ulong clientId, out Remote test)
        {
            test = null;
            if (IsServer)
            {
                if (IsHost && clientId == LocalClientId) return this;
                if (remotes.TryGetValue(clientId, out var r)) { if (r.Manager != null) return r.Manager; test = r; }
                return null;
            }
            return clientId == ServerClientId && IsConnectedClient ? server : null;
        }

        internal NetworkManager ServerOf => IsServer ? this : server;

        /// <summary>Wipes all state without callbacks (for the engine's reset).</summary>
        internal void Wipe()
        {
            try { ShutdownInternal(true); } catch (Exception e) { Debug.LogException(e); }
            if (Singleton == this) Singleton = null;
        }

        internal static void ClearSingleton() => Singleton = null;
    }
}
