/*
 * Simulates peer-to-peer Steam sockets in memory, with one instance per Steam id sharing a
 * FakeSteamNet that holds the listener table and a single handle counter. A connection is two
 * mirrored Link entries, one in each instance's links, each naming the other instance and its
 * handle. Calls never deliver anything directly: each queues SocketEvents on the affected
 * instance, which Poll hands out. The order is Listen on the host, Connect, the Incoming event,
 * Accept, and only then Send.
 */
using System;
using System.Collections.Generic;

namespace Husk.Net.Steam
{
    /// <summary>
    /// An in-memory stand-in for the Steam sockets, so the networking can be run and tested with Steam switched off.
    /// Every instance of one FakeSteamNet can listen, connect, accept, send and drop as a separate Steam account.
    /// </summary>
    public sealed class FakeSteamSockets : ISteamSockets
    {
        public ulong SteamId { get; }
        /// <summary>
        /// These counters only grow on sends that actually queue data; refused sends leave both
        /// unchanged.
        /// </summary>
        public int SentReliable { get; private set; }
        public int SentUnreliable { get; private set; }

        readonly FakeSteamNet net;
        bool isListening;
        /// <summary>
        /// Keyed by this side's handle; each Link holds the peer instance and the peer's handle for
        /// the same connection.
        /// </summary>
        readonly Dictionary<uint, Link> links = new();
        readonly List<SocketEvent> pending = new();
        public int FakePing = 42;

        internal FakeSteamSockets(FakeSteamNet net, ulong steamId)
        {
            this.net = net;
            SteamId = steamId;
        }

        public bool Listen()
        {
            // Listening twice from the same instance succeeds; only a different instance already
            // registered under this id is refused.
            if (net.listening.TryGetValue(SteamId, out FakeSteamSockets other) && other != this)
                return false;
            net.listening[SteamId] = this;
            isListening = true;
            return true;
        }

        public uint Connect(ulong hostSteamId)
        {
            // The handle is taken even when nobody listens, so the Closed event has a handle, but
            // it never enters links and Accept or Send on it return false.
            uint mine = net.nextHandle++;
            if (!net.listening.TryGetValue(hostSteamId, out FakeSteamSockets host) || !host.isListening)
            {
                // The real thing says this late and asynchronously, so the caller has to handle it.
                pending.Add(new SocketEvent { Kind = SocketEventKind.Closed, Connection = mine, Peer = hostSteamId,
                    ClosedByPeer = false, Reason = "nobody is listening there" });
                return mine;
            }
            // With nextHandle at 5, the caller gets 5 and the host gets 6, and the host's Incoming
            // event carries 6.
            uint theirs = net.nextHandle++;
            links[mine] = new Link { other = host, otherHandle = theirs };
            host.links[theirs] = new Link { other = this, otherHandle = mine };
            host.pending.Add(new SocketEvent { Kind = SocketEventKind.Incoming, Connection = theirs, Peer = SteamId });
            return mine;
        }

        public bool Accept(uint connection)
        {
            if (!links.TryGetValue(connection, out Link link) || link.other == null) return false;
            // Both ends are marked up and both get Connected, so Send works in either direction
            // afterwards.
            link.up = true;
            pending.Add(new SocketEvent { Kind = SocketEventKind.Connected, Connection = connection, Peer = link.other.SteamId });
            if (link.other.links.TryGetValue(link.otherHandle, out Link back))
            {
                back.up = true;
                link.other.pending.Add(new SocketEvent { Kind = SocketEventKind.Connected, Connection = link.otherHandle, Peer = SteamId });
            }
            return true;
        }

        public void Close(uint connection, string reason)
        {
            if (!links.TryGetValue(connection, out Link link)) return;
            links.Remove(connection);
            // The Remove check means the peer is told only once, even if both ends close. The
            // closing side itself gets no event.
            if (link.other != null && link.other.links.Remove(link.otherHandle))
            {
                link.other.pending.Add(new SocketEvent { Kind = SocketEventKind.Closed, Connection = link.otherHandle,
                    Peer = SteamId, ClosedByPeer = true, Reason = reason });
            }
        }

        public void Drop(uint connection)
        {
            if (!links.TryGetValue(connection, out Link link)) return;
            links.Remove(connection);
            // Unlike Close, both ends get a Closed event, and neither is marked as closed by the
            // peer.
            pending.Add(new SocketEvent { Kind = SocketEventKind.Closed, Connection = connection,
                Peer = link.other?.SteamId ?? 0, ClosedByPeer = false, Reason = "timed out" });
            if (link.other != null && link.other.links.Remove(link.otherHandle))
                link.other.pending.Add(new SocketEvent { Kind = SocketEventKind.Closed, Connection = link.otherHandle,
                    Peer = SteamId, ClosedByPeer = false, Reason = "timed out" });
        }

        public bool Send(uint connection, ArraySegment<byte> data, bool reliable)
        {
            // Sends are refused until Accept has marked the link up.
            if (!links.TryGetValue(connection, out Link link) || link.other == null || !link.up) return false;
            if (reliable) SentReliable++; else SentUnreliable++;
            // The payload is copied, so later reuse of the caller's buffer cannot change an event
            // already queued.
            byte[] copy = new byte[data.Count];
            if (data.Count > 0) Array.Copy(data.Array, data.Offset, copy, 0, data.Count);
            link.other.pending.Add(new SocketEvent { Kind = SocketEventKind.Data, Connection = link.otherHandle,
                Peer = SteamId, Data = copy });
            return true;
        }

        public void Poll(List<SocketEvent> into)
        {
            into.AddRange(pending);
            pending.Clear();
        }

        public int PingMs(uint connection) => links.ContainsKey(connection) ? FakePing : 0;

        public void Shutdown()
        {
            // The keys are snapshotted because Close removes entries from links during the loop.
            foreach (uint handle in new List<uint>(links.Keys)) Close(handle, "shut down");
            // The registration is removed only while it still points at this instance.
            if (isListening && net.listening.TryGetValue(SteamId, out FakeSteamSockets current) && current == this)
                net.listening.Remove(SteamId);
            isListening = false;
            pending.Clear();
        }

        sealed class Link
        {
            public FakeSteamSockets other;
            public uint otherHandle;
            public bool up;
        }
    }
}
