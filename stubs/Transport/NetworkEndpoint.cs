// Stand-in for Unity.Networking.Transport.NetworkEndpoint: an IPv4/IPv6 address and port.
using System;
using System.Net;
using System.Net.Sockets;

namespace Unity.Networking.Transport
{
    public enum NetworkFamily { Invalid = 0, Ipv4 = 2, Ipv6 = 23 }

    public struct NetworkEndpoint : IEquatable<NetworkEndpoint>
    {
        IPAddress ip;
        ushort port;

        public static NetworkEndpoint AnyIpv4 => new NetworkEndpoint { ip = IPAddress.Any };
        public static NetworkEndpoint LoopbackIpv4 => new NetworkEndpoint { ip = IPAddress.Loopback };

        public static bool TryParse(string address, ushort port, out NetworkEndpoint endpoint, NetworkFamily family = NetworkFamily.Ipv4)
        {
            endpoint = default;
            if (string.IsNullOrEmpty(address) || !IPAddress.TryParse(address.Trim(), out var a)) return false;
            if ((family == NetworkFamily.Ipv4) != (a.AddressFamily == AddressFamily.InterNetwork)) return false;
            endpoint = new NetworkEndpoint { ip = a, port = port };
            return true;
        }

        public static NetworkEndpoint Parse(string address, ushort port, NetworkFamily family = NetworkFamily.Ipv4)
            => TryParse(address, port, out var e, family) ? e : default;

        public bool IsValid => ip != null;
        public NetworkFamily Family => ip == null ? NetworkFamily.Invalid : ip.AddressFamily == AddressFamily.InterNetwork ? NetworkFamily.Ipv4 : NetworkFamily.Ipv6;
        public ushort Port { get => port; set => port = value; }
        public bool IsAny => ip != null && (ip.Equals(IPAddress.Any) || ip.Equals(IPAddress.IPv6Any));
        public bool IsLoopback => ip != null && IPAddress.IsLoopback(ip);
        public NetworkEndpoint WithPort(ushort p) { var e = this; e.port = p; return e; }

        /// <summary>The address with its port, as "1.2.3.4:7777" (IPv6 as "[::1]:7777").</summary>
        public string Address => ip == null ? "invalid" : (Family == NetworkFamily.Ipv6 ? "[" + ip + "]" : ip.ToString()) + ":" + port;

        internal IPAddress IP => ip;

        public override string ToString() => Address;
        public bool Equals(NetworkEndpoint o) => port == o.port && Equals(ip, o.ip);
        public override bool Equals(object o) => o is NetworkEndpoint e && Equals(e);
        public override int GetHashCode() => (ip?.GetHashCode() ?? 0) * 31 + port;
        public static bool operator ==(NetworkEndpoint a, NetworkEndpoint b) => a.Equals(b);
        public static bool operator !=(NetworkEndpoint a, NetworkEndpoint b) => !a.Equals(b);
    }
}
