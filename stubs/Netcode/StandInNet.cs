// The stand-in's own hooks for the network (namespace StandIn): stepping the managers before each frame,
// the engine reset, and test clients of the running server.
using System;
using System.Collections.Generic;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;

namespace StandIn
{
    public static class Net
    {
        /// <summary>A test client of the running server: no process of its own, it has every scene as soon as the server does.</summary>
        public sealed class Client
        {
            public ulong Id;
            public bool Pending = true;
            public bool Connected;
            /// <summary>Why the server turned it away or sent it away ("" while connected).</summary>
            public string Reason = "";
            public string Address = "127.0.0.1";
        }

        /// <summary>A named message sent to a test client.</summary>
        public struct Message { public string Name; public ulong From, To; public byte[] Data; }

        public static readonly List<Message> Sent = new List<Message>();

        internal static readonly List<NetworkManager> live = new List<NetworkManager>();
        internal static readonly List<Action> later = new List<Action>();
        internal static readonly List<(NetworkManager to, string name, ulong from, byte[] data)> mail = new List<(NetworkManager, string, ulong, byte[])>();
        static bool hooked;

        static NetworkManager Server()
        {
            var s = NetworkManager.Singleton;
            if (s != null && s.IsServer && s.IsListening && !s.ShutdownInProgress) return s;
            foreach (var m in live) if (m.IsServer && !m.ShutdownInProgress) return m;
            return null;
        }

        /// <summary>Connects a test client to the running server: the payload goes through the game's approval.
        /// Look at Connected / Reason (Pending while an approval waits).</summary>
        public static Client ConnectClient(byte[] payload, string address = "127.0.0.1")
        {
            var c = new Client { Address = address };
            var s = Server();
            if (s == null) { c.Pending = false; c.Reason = "No server is running in this process."; return c; }
            s.Request(payload, new NetworkManager.Remote { Test = c, Address = address });
            return c;
        }

        /// <summary>The client with this id drops its connection, as if its game went away.</summary>
        public static bool Disconnect(ulong id)
        {
            var s = Server();
            if (s == null || !s.remotes.TryGetValue(id, out var r)) return false;
            s.Drop(id, "[Disconnect Event][Client-" + id + "] The connection was lost.", true);
            return true;
        }

        /// <summary>A test client sends a named message to the server (delivered on the next step).</summary>
        public static void Send(ulong from, string name, byte[] data)
        {
            var s = Server();
            if (s != null && s.remotes.ContainsKey(from)) mail.Add((s, name, from, (byte[])data.Clone()));
        }

        internal static void Hook()
        {
            if (hooked) return;
            hooked = true;
            Loop.BeforeFrame += Step;
            Engine.OnReset += Reset;
        }

        /// <summary>Before each frame: queued client-side news, each manager's pending work, then the mail.</summary>
        static void Step()
        {
            var acts = later.ToArray(); later.Clear();
            foreach (var a in acts) { try { a(); } catch (Exception e) { Debug.LogException(e); } }
            foreach (var m in live.ToArray()) { try { m.Tick(); } catch (Exception e) { Debug.LogException(e); } }
            var letters = mail.ToArray(); mail.Clear();
            foreach (var (to, name, from, data) in letters)
                if (to != null && to.IsListening && to.CustomMessagingManager != null) to.CustomMessagingManager.Receive(name, from, data);
        }

        /// <summary>The engine's reset: every manager stops without callbacks and every socket closes.</summary>
        static void Reset()
        {
            foreach (var m in live.ToArray()) m.Wipe();
            live.Clear(); later.Clear(); mail.Clear(); Sent.Clear();
            UnityTransport.CloseAll();
            NetworkManager.ClearSingleton();
            Loop.BeforeFrame -= Step;
            Engine.OnReset -= Reset;
            hooked = false;
        }
    }
}
