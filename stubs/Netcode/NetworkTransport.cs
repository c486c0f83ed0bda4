// Stand-in for Unity.Netcode.NetworkTransport and its enums: the transport a NetworkManager starts, polls and shuts down.
using System;
using UnityEngine;

namespace Unity.Netcode
{
    public enum NetworkDelivery { Unreliable, UnreliableSequenced, Reliable, ReliableSequenced, ReliableFragmentedSequenced }

    public enum NetworkEvent { Data, Connect, Disconnect, TransportFailure, Nothing }

    public abstract partial class NetworkTransport : MonoBehaviour
    {
        public virtual bool IsSupported => true;
        public abstract ulong ServerClientId { get; }
        public delegate void TransportEventDelegate(NetworkEvent eventType, ulong clientId, ArraySegment<byte> payload, float receiveTime);
        public event TransportEventDelegate OnTransportEvent;
        protected void InvokeOnTransportEvent(NetworkEvent e, ulong id, ArraySegment<byte> payload, float at) => OnTransportEvent?.Invoke(e, id, payload, at);
        public abstract void Send(ulong clientId, ArraySegment<byte> payload, NetworkDelivery networkDelivery);
        public abstract NetworkEvent PollEvent(out ulong clientId, out ArraySegment<byte> payload, out float receiveTime);
        public abstract bool StartClient();
        public abstract bool StartServer();
        public abstract void DisconnectRemoteClient(ulong clientId);
        public abstract void DisconnectLocalClient();
        public abstract ulong GetCurrentRtt(ulong clientId);
        public abstract void Shutdown();
        public abstract void Initialize(NetworkManager networkManager = null);
    }
}
