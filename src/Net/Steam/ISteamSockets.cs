using System;
using System.Collections.Generic;

namespace Husk.Net.Steam
{
    /// <summary>
    /// Reliable and unreliable packets between two peers over Steam networking.
    /// </summary>
    public interface ISteamSockets
    {
        /// <summary>Start accepting connections.</summary>
        bool Listen();

        /// <summary>A connection under way, by Steam id rather than by address.</summary>
        uint Connect(ulong hostSteamId);

        /// <summary>
        /// Takes the Connection carried by an Incoming event, as that kind's note asks.
        /// </summary>
        bool Accept(uint connection);

        void Close(uint connection, string reason);

        /// <summary>
        /// The segment's Offset and Count mark the bytes to send; the array behind it may be
        /// larger.
        /// </summary>
        bool Send(uint connection, ArraySegment<byte> data, bool reliable);

        /// <summary>Everything that's happened since the last poll, in order.</summary>
        void Poll(List<SocketEvent> into);

        /// <summary>
        /// Round-trip time to the far end, in milliseconds.
        /// </summary>
        int PingMs(uint connection);

        void Shutdown();
    }

    public enum SocketEventKind
    {
        /// <summary>Someone connected to us. Answer it with <see cref="ISteamSockets.Accept"/>.</summary>
        Incoming,

        Connected,
        Closed,
        Data,
    }

    /// <summary>
    /// A default event is Incoming on connection zero, with null Data and Reason.
    /// </summary>
    public struct SocketEvent
    {
        public SocketEventKind Kind;
        public uint Connection;
        public ulong Peer;
        public byte[] Data;

        /// <summary>For <see cref="SocketEventKind.Closed"/> only: whether it was the other end that hung up.</summary>
        public bool ClosedByPeer;

        public string Reason;
    }
}
