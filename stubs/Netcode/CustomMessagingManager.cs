// Stand-in for Unity.Netcode.CustomMessagingManager: named messages between the server and its clients.
// A message to a client this process hosts (the host's own client, or a client manager of this process)
// reaches that manager's handler with the sender's id on the next step; one to a test client is kept in
// StandIn.Net.Sent.
using System;
using System.Collections.Generic;
using Unity.Collections;
using UnityEngine;

namespace Unity.Netcode
{
    public partial class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        readonly NetworkManager manager;
        readonly Dictionary<string, HandleNamedMessageDelegate> named = new Dictionary<string, HandleNamedMessageDelegate>();

        internal CustomMessagingManager(NetworkManager manager) { this.manager = manager; }

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => named[name] = callback;
        public void UnregisterNamedMessageHandler(string name) => named.Remove(name);

        /// <summary>
        /// The networkDelivery argument is ignored here. Netcode sends with the chosen delivery
        /// type, and with that type unreliable messages may be lost.
        /// </summary>
        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
            => Send(messageName, clientId, messageStream.ToArray());

        public void SendNamedMessage(string messageName, IReadOnlyList<ulong> clientIds, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            byte[] data = messageStream.ToArray();
            foreach (ulong id in clientIds) Send(messageName, id, data);
        }

        public void SendNamedMessageToAll(string messageName, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            if (!manager.IsServer) { Debug.LogError("Clients cannot send named messages to all; send to the server."); return; }
            SendNamedMessage(messageName, new List<ulong>(manager.ConnectedClientsIds), messageStream, networkDelivery);
        }

        void Send(string name, ulong to, byte[] data)
        {
            if (!manager.IsListening) return;
            if (!manager.IsServer && to != NetworkManager.ServerClientId) { Debug.LogError("Clients may only send named messages to the server."); return; }
            var target = manager.ReceiverOf(to, out var test);
            if (target != null) StandIn.Net.mail.Add((target, name, manager.LocalClientId, data));
            else if (test != null) StandIn.Net.Sent.Add(new StandIn.Net.Message { Name = name, From = manager.LocalClientId, To = to, Data = (byte[])data.Clone() });
        }

        internal void Receive(string name, ulong from, byte[] data)
        {
            if (!named.TryGetValue(name, out var handler)) return;
            var reader = new FastBufferReader(data, Allocator.Temp);
            try { handler(from, reader); }
            catch (Exception e) { Debug.LogException(e); }
            finally { reader.Dispose(); }
        }
    }
}
