using System.Collections.Generic;
using Husk.Core;
using UnityEngine;

namespace Husk.Net.Steam
{
    /// <summary>
    /// A Steam stand-in: hands out fake socket endpoints, one per Steam id, that share
    /// this object's listeners and connection handles.
    /// </summary>
    public sealed class FakeSteamNet
    {
        /// <summary>
        /// Listeners keyed by Steam id, shared by every endpoint this object makes.
        /// </summary>
        internal readonly Dictionary<ulong, FakeSteamSockets> listening = new Dictionary<ulong, FakeSteamSockets>();
        internal uint nextHandle = 1000;

        public FakeSteamSockets Make(ulong steamId)
        {
            return new FakeSteamSockets(this, steamId);
        }

        /// <summary>
        /// One instance for the whole process.
        /// </summary>
        public static FakeSteamNet Shared = new FakeSteamNet();
    }
}
