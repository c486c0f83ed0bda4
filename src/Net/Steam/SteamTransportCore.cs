using System;
using System.Collections.Generic;
using Unity.Netcode;

namespace Husk.Net.Steam
{
    /// <summary>
    /// The Netcode-facing half of the Steam transport, with the Steam
    /// half pushed behind ISteamSockets so it runs with no game: ids
    /// are synthetic.
    ///
    /// The Steam identity is keyed onto the synthetic id the moment the
    /// connection arrives, before the Connect event reaches Netcode, so
    /// SteamIdOf answers inside the Connect handler.
    /// </summary>
    public sealed class SteamTransportCore
    {
        public const ulong ServerId = 0;

        private readonly ISteamSockets sockets;

        private uint toHost;
        private bool hostConnected;
        /// <summary>
        /// idOf and connectionOf mirror each other. Forget removes an id from both, and from
        /// steamIdOf.
        /// </summary>
        private readonly Dictionary<uint, ulong> idOf = new Dictionary<uint, ulong>();
        private readonly Dictionary<ulong, uint> connectionOf = new Dictionary<ulong, uint>();
        private readonly Dictionary<ulong, ulong> steamIdOf = new Dictionary<ulong, ulong>();
        private readonly List<SocketEvent> events = new List<SocketEvent>();
        private readonly Queue<Happened> ready = new Queue<Happened>();
        /// <summary>
        /// Ids are never reused: the first client gets 1 and the second 2. If 1 leaves, the next
        /// client gets 3. Shutdown does not reset this counter.
        /// </summary>
        private ulong nextId = 1;

        /// <summary>
        /// Why the client's connection to the host ended, read right
        /// after a Disconnect event is polled. Empty until then.
        /// </summary>
        public string LastCloseReason { get; private set; } = "";

        public SteamTransportCore(ISteamSockets sockets)
        {
            this.sockets = sockets ?? throw new ArgumentNullException(nameof(sockets));
        }

        public bool IsServer { get; private set; }
        public bool IsClient { get; private set; }

        /// <summary>
        /// True while LastCloseReason describes the host closing the
        /// connection, false when it was closed locally or nothing
        /// closed yet.
        /// </summary>
        public bool LastClosedByHost { get; private set; }

        /// <summary>
        /// Live remote connections.
        /// </summary>
        public int ConnectedCount => connectionOf.Count;

        /// <summary>
        /// The SteamID64 behind a synthetic id, zero for anything it
        /// does not know.
        /// </summary>
        public ulong SteamIdOf(ulong clientId)
        {
            return steamIdOf.TryGetValue(clientId, out ulong id) ? id : 0;
        }

        public bool StartServer()
        {
            // A core takes one role, once. Starting it again in either role fails until Shutdown.
            if (IsServer || IsClient) return false;
            if (!sockets.Listen()) return false;
            IsServer = true;
            return true;
        }

        public bool StartClient(ulong hostSteamId)
        {
            // A zero SteamID is rejected before any connect is attempted.
            if (IsServer || IsClient || hostSteamId == 0) return false;
            toHost = sockets.Connect(hostSteamId);
            if (toHost == 0) return false;
            IsClient = true;
            LastClosedByHost = false;
            LastCloseReason = "";
            // The host is always synthetic id 0, so its Steam id is
            // known right away.
            steamIdOf[ServerId] = hostSteamId;
            return true;
        }

        /// <summary>
        /// Everything but the two unreliable deliveries is sent
        /// reliably.
        /// </summary>
        public static bool IsReliable(NetworkDelivery delivery)
        {
            return delivery != NetworkDelivery.Unreliable
                && delivery != NetworkDelivery.UnreliableSequenced;
        }

        public bool Send(ulong clientId, ArraySegment<byte> payload, NetworkDelivery delivery)
        {
            uint connection;
            if (IsClient)
            {
                // A client can only address the host, and only after Connected. Before that, sends
                // return false.
                connection = (clientId == ServerId && hostConnected) ? toHost : 0;
            }
            else
            {
                if (!connectionOf.TryGetValue(clientId, out connection)) return false;
            }

            return connection != 0 && sockets.Send(connection, payload, IsReliable(delivery));
        }

        public NetworkEvent Poll(out ulong clientId, out ArraySegment<byte> payload)
        {
            // A short bounded re-poll while nothing is queued: at most 4
            // gathers, stopping as soon as something is queued or a
            // gather sees nothing new.
            for (int i = 0; i < 4 && ready.Count == 0 && Gather(); i++) { }

            if (ready.Count == 0)
            {
                clientId = 0;
                payload = default;
                return NetworkEvent.Nothing;
            }

            Happened happened = ready.Dequeue();
            clientId = happened.id;
            // The segment's array must always be a real array.
            payload = happened.data != null
                ? new ArraySegment<byte>(happened.data)
                : new ArraySegment<byte>(Array.Empty<byte>());
            return happened.kind;
        }

        /// <summary>
        /// Collects what the sockets have seen into the id maps and
        /// Netcode's queue. Returns whether anything new was collected
        /// at all, which is what the re-poll loop above keys on.
        /// </summary>
        private bool Gather()
        {
            events.Clear();
            sockets.Poll(events);
            foreach (SocketEvent e in events)
            {
                if (IsServer) Server(e);
                else if (IsClient) Client(e);
            }

            return events.Count > 0;
        }

        private void Server(SocketEvent e)
        {
            switch (e.Kind)
            {
                case SocketEventKind.Incoming:
                    // A failed accept is not reported. That connection never sees Connected, so it
                    // never gets an id.
                    sockets.Accept(e.Connection);
                    break;

                case SocketEventKind.Connected:
                    // A repeated Connected for a known connection is ignored, keeping one id per
                    // connection.
                    if (idOf.ContainsKey(e.Connection)) break;
                    ulong id = nextId++;
                    idOf[e.Connection] = id;
                    connectionOf[id] = e.Connection;
                    steamIdOf[id] = e.Peer;
                    ready.Enqueue(new Happened { kind = NetworkEvent.Connect, id = id });
                    break;

                case SocketEventKind.Closed:
                    // A Closed for a connection that never got an id, or was already forgotten,
                    // yields no Disconnect.
                    if (idOf.TryGetValue(e.Connection, out ulong closed))
                    {
                        Forget(closed);
                        ready.Enqueue(new Happened { kind = NetworkEvent.Disconnect, id = closed });
                    }

                    break;

                case SocketEventKind.Data:
                    // Data from a connection with no id is dropped.
                    if (idOf.TryGetValue(e.Connection, out ulong from))
                    {
                        ready.Enqueue(new Happened { kind = NetworkEvent.Data, id = from, data = e.Data });
                    }

                    break;
            }
        }

        private void Client(SocketEvent e)
        {
            // Events on any other connection are ignored. Once toHost is 0, that covers
            // everything.
            if (e.Connection != toHost) return;
            switch (e.Kind)
            {
                case SocketEventKind.Connected:
                    // A second Connected for the host is ignored.
                    if (hostConnected) break;
                    hostConnected = true;
                    ready.Enqueue(new Happened { kind = NetworkEvent.Connect, id = ServerId });
                    break;

                case SocketEventKind.Closed:
                    // The reason is stored before Disconnect is queued, so it is readable when
                    // that event is polled.
                    LastClosedByHost = e.ClosedByPeer;
                    LastCloseReason = e.Reason ?? "";
                    toHost = 0;
                    hostConnected = false;
                    ready.Enqueue(new Happened { kind = NetworkEvent.Disconnect, id = ServerId });
                    break;

                case SocketEventKind.Data:
                    if (hostConnected)
                    {
                        ready.Enqueue(new Happened { kind = NetworkEvent.Data, id = ServerId, data = e.Data });
                    }

                    break;
            }
        }

        private void Forget(ulong id)
        {
            if (connectionOf.TryGetValue(id, out uint connection)) idOf.Remove(connection);
            connectionOf.Remove(id);
            steamIdOf.Remove(id);
        }

        public void DisconnectRemote(ulong clientId)
        {
            if (!connectionOf.TryGetValue(clientId, out uint connection)) return;
            // The id is forgotten before the close, so no Disconnect is queued for it. A Closed
            // event arriving later finds no mapping.
            Forget(clientId);
            sockets.Close(connection, "sent away by the host");
        }

        public void DisconnectLocal()
        {
            // Leaving queues no Disconnect and leaves LastCloseReason unchanged.
            if (toHost != 0) sockets.Close(toHost, "left");
            toHost = 0;
            hostConnected = false;
        }

        /// <summary>
        /// Real measured ping through Steam, zero when not yet known.
        /// </summary>
        public ulong Rtt(ulong clientId)
        {
            uint connection = IsClient ? toHost
                : connectionOf.TryGetValue(clientId, out uint c) ? c : 0;
            // A negative ping is clamped to 0 before the cast. Without that, -1 would become
            // 18446744073709551615.
            return connection != 0 ? (ulong)Math.Max(0, sockets.PingMs(connection)) : 0UL;
        }

        public void Shutdown()
        {
            // Events the sockets still hold are dropped along with the maps.
            sockets.Shutdown();
            idOf.Clear();
            connectionOf.Clear();
            steamIdOf.Clear();
            ready.Clear();
            toHost = 0;
            hostConnected = false;
            IsServer = IsClient = false;
        }

        private struct Happened
        {
            public NetworkEvent kind;
            public ulong id;
            public byte[] data;
        }
    }
}
