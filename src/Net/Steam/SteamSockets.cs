/*
 * Wraps Steamworks peer-to-peer networking sockets behind ISteamSockets. A connection is opened
 * with Connect, or accepted after an Incoming event. Either way it joins one poll group, so Poll
 * can drain received messages from every connection in one pass. Connection state changes arrive
 * through a Steam callback, which queues Incoming, Connected and Closed events in a pending list;
 * Poll hands those out before any data it receives. The open set holds the connections this object
 * connected or accepted, and Send and Close act only on those. Shutdown closes the open
 * connections, the listen socket and the poll group, then disposes the callback.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Steamworks;

namespace Husk.Net.Steam
{
    /// <summary>
    /// The Steamworks networking sockets seam: peer to peer sockets
    /// over Steam's relay network, so neither player needs an open port
    /// or a routable address.
    ///
    /// Relay network access is requested as soon as the sockets are
    /// created.
    /// </summary>
    public sealed class SteamSockets : ISteamSockets
    {
        /// <summary>
        /// Listen and Connect pass this same virtual port, so host and client must agree on it.
        /// </summary>
        private const int VirtualPort = 0;

        // One poll receives at most this many messages per batch, and it
        // keeps receiving while a batch comes back full. The batch
        // buffer is preallocated.
        private const int MaxPerPoll = 64;

        /// <summary>
        /// Shutdown disposes this registration, after which status changes no longer reach
        /// OnStatusChanged.
        /// </summary>
        private readonly Callback<SteamNetConnectionStatusChangedCallback_t> statusChanged;
        /// <summary>
        /// Filled by OnStatusChanged and moved into the caller's list at the start of each Poll.
        /// </summary>
        private readonly List<SocketEvent> pending = new List<SocketEvent>();
        /// <summary>
        /// Raw connection handles, added by Connect and Accept and removed by Close or by
        /// OnStatusChanged when the peer closes or a local problem is detected.
        /// </summary>
        private readonly HashSet<uint> open = new HashSet<uint>();
        private readonly IntPtr[] messages = new IntPtr[MaxPerPoll];

        private HSteamListenSocket listen = HSteamListenSocket.Invalid;
        private HSteamNetPollGroup group = HSteamNetPollGroup.Invalid;

        public SteamSockets()
        {
            statusChanged = Callback<SteamNetConnectionStatusChangedCallback_t>
                .Create(OnStatusChanged);

            SteamNetworkingUtils.InitRelayNetworkAccess();
            group = SteamNetworkingSockets.CreatePollGroup();
        }

        public bool Listen()
        {
            // A repeated call keeps the existing listen socket and reports success.
            if (listen != HSteamListenSocket.Invalid) return true;
            listen = SteamNetworkingSockets.CreateListenSocketP2P(VirtualPort, 0, null);
            return listen != HSteamListenSocket.Invalid;
        }

        public uint Connect(ulong hostSteamId)
        {
            SteamNetworkingIdentity identity = default;
            identity.SetSteamID64(hostSteamId);
            HSteamNetConnection connection =
                SteamNetworkingSockets.ConnectP2P(ref identity, VirtualPort, 0, null);
            // Zero is the failure value; the core treats a zero handle as not connected.
            if (connection == HSteamNetConnection.Invalid) return 0;

            // Joining the poll group here is what lets Poll receive this connection's messages.
            SteamNetworkingSockets.SetConnectionPollGroup(connection, group);
            open.Add(connection.m_HSteamNetConnection);
            return connection.m_HSteamNetConnection;
        }

        public bool Accept(uint connection)
        {
            HSteamNetConnection conn = new HSteamNetConnection(connection);
            if (SteamNetworkingSockets.AcceptConnection(conn) != EResult.k_EResultOK)
                return false;

            SteamNetworkingSockets.SetConnectionPollGroup(conn, group);
            open.Add(connection);
            return true;
        }

        public void Close(uint connection, string reason)
        {
            // Unknown or already removed handles return early, so a second Close for the same
            // connection does nothing.
            if (!open.Remove(connection)) return;
            SteamNetworkingSockets.CloseConnection(
                new HSteamNetConnection(connection),
                0,
                reason ?? "",
                true);
        }

        public bool Send(uint connection, ArraySegment<byte> data, bool reliable)
        {
            // Sends are refused for connections not in the open set, which includes any the peer
            // already closed.
            if (!open.Contains(connection) || data.Array == null) return false;
            int flags = reliable
                ? Constants.k_nSteamNetworkingSend_ReliableNoNagle
                : Constants.k_nSteamNetworkingSend_UnreliableNoNagle;

            // Steamworks copies the bytes in the send call, so pinning
            // the caller's buffer for the duration is enough.
            GCHandle pin = GCHandle.Alloc(data.Array, GCHandleType.Pinned);
            try
            {
                // The pointer starts at the segment's offset. For example, Offset 10 and Count 20
                // send array bytes 10 through 29.
                IntPtr ptr = pin.AddrOfPinnedObject() + data.Offset;
                long number;
                EResult result = SteamNetworkingSockets.SendMessageToConnection(
                    new HSteamNetConnection(connection), ptr, (uint)data.Count, flags, out number);
                return result == EResult.k_EResultOK;
            }
            finally
            {
                pin.Free();
            }
        }

        public void Poll(List<SocketEvent> into)
        {
            // Queued status events come first, so a Connected event precedes data received in the
            // same poll.
            into.AddRange(pending);
            pending.Clear();
            if (group == HSteamNetPollGroup.Invalid) return;

            int count;
            do
            {
                // A full batch of 64 may leave more messages waiting, so the loop receives again.
                // A batch of, say, 30 ends it.
                count = SteamNetworkingSockets.ReceiveMessagesOnPollGroup(group, messages, MaxPerPoll);
                for (int i = 0; i < count; i++)
                {
                    SteamNetworkingMessage_t message = SteamNetworkingMessage_t.FromIntPtr(messages[i]);
                    // The bytes are copied into a managed array so the native message can be
                    // released below. A zero-size message yields an empty array rather than null.
                    byte[] copy = new byte[message.m_cbSize];
                    if (message.m_cbSize > 0)
                    {
                        Marshal.Copy(message.m_pData, copy, 0, message.m_cbSize);
                    }

                    into.Add(new SocketEvent
                    {
                        Kind = SocketEventKind.Data,
                        Connection = message.m_conn.m_HSteamNetConnection,
                        Data = copy
                    });
                    // Releasing hands the message back to Steam, so its data pointer must not be
                    // read after this.
                    SteamNetworkingMessage_t.Release(messages[i]);
                }
            }
            while (count == MaxPerPoll);
        }

        public int PingMs(uint connection)
        {
            SteamNetConnectionRealTimeStatus_t status = default;
            SteamNetConnectionRealTimeLaneStatus_t lanes = default;
            EResult result = SteamNetworkingSockets.GetConnectionRealTimeStatus(
                new HSteamNetConnection(connection), ref status, 0, ref lanes);
            // A failed query also returns 0, which cannot be told apart from a measured ping of 0.
            return result == EResult.k_EResultOK ? status.m_nPing : 0;
        }

        public void Shutdown()
        {
            // Iterates over a snapshot because Close removes entries from the open set.
            foreach (uint connection in new List<uint>(open)) Close(connection, "shut down");
            if (listen != HSteamListenSocket.Invalid)
                SteamNetworkingSockets.CloseListenSocket(listen);
            listen = HSteamListenSocket.Invalid;

            if (group != HSteamNetPollGroup.Invalid)
                SteamNetworkingSockets.DestroyPollGroup(group);
            group = HSteamNetPollGroup.Invalid;

            statusChanged.Dispose();
            pending.Clear();
        }

        private void OnStatusChanged(SteamNetConnectionStatusChangedCallback_t change)
        {
            uint connection = change.m_hConn.m_HSteamNetConnection;
            ulong peer = change.m_info.m_identityRemote.GetSteamID64();

            switch (change.m_info.m_eState)
            {
                case ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_Connecting:
                    // Only requests arriving on this object's listen socket become Incoming. The
                    // Connecting state of an outgoing Connect has no listen socket and is ignored.
                    if (change.m_info.m_hListenSocket != HSteamListenSocket.Invalid &&
                        change.m_info.m_hListenSocket == listen)
                    {
                        // A peer asked for a connection, accepting is
                        // the transport's call, never automatic.
                        pending.Add(new SocketEvent
                        {
                            Kind = SocketEventKind.Incoming,
                            Connection = connection,
                            Peer = peer
                        });
                    }
                    return;

                case ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_Connected:
                    pending.Add(new SocketEvent
                    {
                        Kind = SocketEventKind.Connected,
                        Connection = connection,
                        Peer = peer
                    });
                    return;

                case ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_ClosedByPeer:
                case ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_ProblemDetectedLocally:
                    bool byPeer = change.m_info.m_eState ==
                                  ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_ClosedByPeer;
                    pending.Add(new SocketEvent
                    {
                        Kind = SocketEventKind.Closed,
                        Connection = connection,
                        Peer = peer,
                        ClosedByPeer = byPeer,
                        Reason = change.m_info.m_szEndDebug
                    });
                    // Removing the handle first makes a later Close from the core a no-op for this
                    // connection.
                    open.Remove(connection);
                    // Steam keeps a connection's handle until it is closed locally, even after the
                    // peer ends it, so it is closed here without lingering.
                    SteamNetworkingSockets.CloseConnection(change.m_hConn, 0, null, false);
                    return;
            }
        }
    }
}
