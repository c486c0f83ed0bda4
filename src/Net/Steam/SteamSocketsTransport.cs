using System;
using Unity.Netcode;
using UnityEngine;

namespace Husk.Net.Steam
{
    /// <summary>
    /// The Netcode layer over Steam sockets: a Unity NetworkTransport
    /// on top of SteamTransportCore.
    ///
    /// Client ids are synthetic: the server is id 0, every remote
    /// connection gets the next id from the core, and the SteamID64
    /// each id belongs to is read back through the core's SteamIdOf.
    /// </summary>
    public class SteamSocketsTransport : NetworkTransport
    {
        /// <summary>
        /// Builds the sockets seam for this transport instance; left
        /// unset, the plain SteamSockets is used. Reset on subsystem
        /// registration.
        /// </summary>
        public static Func<ISteamSockets> MakeSockets;

        /// <summary>
        /// The host's SteamID64, read when the client starts, so it is
        /// set before StartClient.
        /// </summary>
        public ulong HostSteamId;

        private SteamTransportCore core;

        /// <summary>
        /// Static fields can survive between play sessions when domain reload is off. Clearing the
        /// factory here stops an earlier session's factory from being used.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            MakeSockets = null;
        }

        public SteamTransportCore Core => core;

        public override ulong ServerClientId => SteamTransportCore.ServerId;

        public override void Initialize(NetworkManager networkManager = null)
        {
            // Initialize can run more than once. The old core is shut down first so its sockets
            // and callback are released.
            if (core != null) core.Shutdown();
            // Each Initialize gets a fresh sockets object from the factory, falling back to the
            // real Steam sockets.
            core = new SteamTransportCore(MakeSockets != null ? MakeSockets() : new SteamSockets());
        }

        public override bool StartServer()
        {
            bool ok = core != null && core.StartServer();
            if (!ok)
            {
                Debug.LogError("[HUSK Steam] Could not start listening through Steam.");
            }

            return ok;
        }

        public override bool StartClient()
        {
            bool ok = core != null && core.StartClient(HostSteamId);
            if (!ok)
            {
                Debug.LogError("[HUSK Steam] Could not start connecting through Steam.");
            }

            return ok;
        }

        public override void Send(ulong clientId, ArraySegment<byte> payload, NetworkDelivery networkDelivery)
        {
            if (core != null) core.Send(clientId, payload, networkDelivery);
        }

        public override NetworkEvent PollEvent(out ulong clientId, out ArraySegment<byte> payload, out float receiveTime)
        {
            // This is the time of the poll, not when the bytes arrived.
            receiveTime = Time.realtimeSinceStartup;
            if (core == null)
            {
                // With no core there is never anything to report.
                clientId = 0;
                payload = default;
                return NetworkEvent.Nothing;
            }

            return core.Poll(out clientId, out payload);
        }

        public override void DisconnectRemoteClient(ulong clientId)
        {
            if (core != null) core.DisconnectRemote(clientId);
        }

        public override void DisconnectLocalClient()
        {
            if (core != null) core.DisconnectLocal();
        }

        public override ulong GetCurrentRtt(ulong clientId)
        {
            // No core reads the same as an unknown ping.
            return core != null ? core.Rtt(clientId) : 0UL;
        }

        public override void Shutdown()
        {
            if (core != null) core.Shutdown();
        }
    }
}
