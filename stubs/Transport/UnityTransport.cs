// Stand-in for Unity.Netcode.Transports.UTP.UnityTransport: keeps its connection data, binds a real UDP
// socket when a server listens (so a busy port is refused), and knows the endpoints of its clients.
// The game traffic itself stays inside this process (see NetworkManager).
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using Unity.Networking.Transport;
using UnityEngine;

namespace Unity.Netcode.Transports.UTP
{
    public partial class UnityTransport : NetworkTransport
    {
        [Serializable]
        public struct ConnectionAddressData
        {
            public string Address;
            public ushort Port;
            public string ServerListenAddress;
            public NetworkEndpoint ServerEndPoint => NetworkEndpoint.Parse(Address, Port);
            public NetworkEndpoint ListenEndPoint => NetworkEndpoint.Parse(string.IsNullOrEmpty(ServerListenAddress) ? Address : ServerListenAddress, Port);
        }

        public ConnectionAddressData ConnectionData = new ConnectionAddressData { Address = "127.0.0.1", Port = 7777 };
        public int ConnectTimeoutMS = 1000;
        public int MaxConnectAttempts = 60;
        public int DisconnectTimeoutMS = 30000;
        public int HeartbeatTimeoutMS = 500;
        public int MaxPacketQueueSize = 128;
        public int MaxPayloadSize = 6144;

        Socket socket;
        static readonly List<UnityTransport> open = new List<UnityTransport>();
        internal readonly Dictionary<ulong, NetworkEndpoint> endpoints = new Dictionary<ulong, NetworkEndpoint>();
        internal bool Listening => socket != null;

        public override ulong ServerClientId => 0;

        public void SetConnectionData(string ipv4Address, ushort port, string listenAddress = null)
            => SetConnectionData(false, ipv4Address, port, listenAddress);

        /// <summary>
        /// The flag is ignored here; in Unity it decides whether this data overrides an address and
        /// port given on the command line.
        /// </summary>
        public void SetConnectionData(bool forceOverrideCommandLineArgs, string ipv4Address, ushort port, string listenAddress = null)
            => ConnectionData = new ConnectionAddressData { Address = ipv4Address, Port = port, ServerListenAddress = listenAddress };

        public void SetConnectionData(NetworkEndpoint endPoint, NetworkEndpoint listenEndPoint = default)
        {
            string ip = endPoint.Address; ip = ip.Substring(0, ip.LastIndexOf(':')).Trim('[', ']');
            string listen = null;
            if (listenEndPoint.IsValid) { listen = listenEndPoint.Address; listen = listen.Substring(0, listen.LastIndexOf(':')).Trim('[', ']'); }
            SetConnectionData(ip, endPoint.Port, listen);
        }

        /// <summary>The address a client of this server connects from; invalid for one it does not know.</summary>
        public NetworkEndpoint GetEndpoint(ulong clientId) => endpoints.TryGetValue(clientId, out var e) ? e : default;

        public override void Initialize(NetworkManager networkManager = null) { endpoints.Clear(); }

        public override bool StartServer()
        {
            if (socket != null) { Debug.LogError("Attempting to start a server that is already active."); return false; }
            NetworkEndpoint listen = ConnectionData.ListenEndPoint;
            if (!listen.IsValid)
            {
                Debug.LogError("Network listen address (" + ConnectionData.ServerListenAddress + ") is not a valid IPv4 address.");
                return false;
            }
            var s = new Socket(listen.IP.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
            try
            {
                s.ExclusiveAddressUse = true;
                s.Bind(new IPEndPoint(listen.IP, ConnectionData.Port));
            }
            catch (SocketException e)
            {
                s.Dispose();
                Debug.LogError("Server failed to bind to " + listen.Address + ": " + e.Message + ". Another process may be using that port.");
                return false;
            }
            socket = s;
            open.Add(this);
            return true;
        }

        /// <summary>
        /// Only checks the address here; Unity also starts connecting to the server.
        /// </summary>
        public override bool StartClient()
        {
            if (!ConnectionData.ServerEndPoint.IsValid)
            {
                Debug.LogError("Invalid network endpoint: " + ConnectionData.Address + ":" + ConnectionData.Port + ".");
                return false;
            }
            return true;
        }

        // The traffic never goes through the socket: the manager hands it over inside the process.
        public override void Send(ulong clientId, ArraySegment<byte> payload, NetworkDelivery networkDelivery) { }
        /// <summary>
        /// Always returns Nothing here, so no connect, data or disconnect event ever arrives,
        /// unlike Unity, which reports the events it receives.
        /// </summary>
        public override NetworkEvent PollEvent(out ulong clientId, out ArraySegment<byte> payload, out float receiveTime)
        {
            clientId = 0; payload = default; receiveTime = Time.realtimeSinceStartup;
            return NetworkEvent.Nothing;
        }
        public override void DisconnectRemoteClient(ulong clientId) => endpoints.Remove(clientId);
        /// <summary>
        /// Does nothing here, unlike Unity, which disconnects from the server.
        /// </summary>
        public override void DisconnectLocalClient() { }
        /// <summary>
        /// Always 0 here; Unity reports the measured round-trip time.
        /// </summary>
        public override ulong GetCurrentRtt(ulong clientId) => 0;

        public override void Shutdown()
        {
            socket?.Dispose();
            socket = null;
            endpoints.Clear();
            open.Remove(this);
        }

        /// <summary>Closes every socket a transport still holds (the engine's reset).</summary>
        internal static void CloseAll() { foreach (var t in open.ToArray()) t.Shutdown(); }

        private void OnDestroy() => Shutdown();
    }
}
