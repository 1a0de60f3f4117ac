using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;

namespace TankTyrant.Meta
{
    /// <summary>Which peers' X-Forwarded-For the shard believes: only those whose
    /// socket address falls in one of the configured ranges. Any other peer keeps
    /// its socket's own address.</summary>
    public sealed class ProxyTrust
    {
        /// <summary>IPv4 and IPv6 loopback and the 172.16.0.0/12 private range.</summary>
        public const string Default = "127.0.0.0/8,::1/128,172.16.0.0/12";

        /// <summary>
        /// Each range is a network address in bytes plus its prefix length in bits.
        /// </summary>
        private readonly List<(byte[] Net, int Bits)> _ranges = new List<(byte[] Net, int Bits)>();

        public ProxyTrust(string list)
        {
            // An empty or blank setting falls back to the default list; "none" leaves no range, so
            // no peer is trusted.
            list = string.IsNullOrWhiteSpace(list) ? Default : list.Trim();
            if (list.Equals("none", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            foreach (string part in list.Split(','))
            {
                string entry = part.Trim();
                if (entry.Length == 0)
                {
                    continue;
                }
                int slash = entry.IndexOf('/');
                // An entry that does not parse is skipped quietly, and the remaining entries still
                // apply.
                if (!IPAddress.TryParse(slash < 0 ? entry : entry.Substring(0, slash),
                        out IPAddress? address))
                {
                    continue;
                }
                byte[] network = Plain(address).GetAddressBytes();
                // With no slash the whole address is the prefix: 32 bits for IPv4, 128 for IPv6.
                int bits = network.Length * 8;
                if (slash < 0
                    || (int.TryParse(entry.Substring(slash + 1), out bits)
                        && bits >= 0 && bits <= network.Length * 8))
                {
                    _ranges.Add((network, bits));
                }
            }
        }

        public int Count => _ranges.Count;

        public bool Trusts(IPAddress? remote)
        {
            if (remote == null)
            {
                return false;
            }
            byte[] bytes = Plain(remote).GetAddressBytes();
            foreach ((byte[] network, int bits) in _ranges)
            {
                // An IPv4 peer never matches an IPv6 range, and the other way round.
                if (network.Length == bytes.Length && Matches(network, bytes, bits))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>The client's address: the forwarded one when the peer is trusted
        /// and sent a valid one, the socket's otherwise, and "unknown" when there is
        /// none at all.</summary>
        public string Address(IPAddress? remote, string? forwarded)
        {
            // A forwarded value that is not an address falls back to the socket's own address
            // rather than being passed on.
            if (Trusts(remote)
                && !string.IsNullOrWhiteSpace(forwarded)
                && IPAddress.TryParse(forwarded.Trim(), out IPAddress? claimed))
            {
                return Plain(claimed).ToString();
            }
            return remote == null ? "unknown" : Plain(remote).ToString();
        }

        /// <summary>The forwarded country header, only while the peer is trusted;
        /// null otherwise.</summary>
        public string? Country(IPAddress? remote, string? forwarded)
            => Trusts(remote) ? forwarded : null;

        /// <summary>
        /// Applied on both sides of every comparison, so socket addresses and configured ranges
        /// read the same way.
        /// </summary>
        private static IPAddress Plain(IPAddress ip) =>
            ip.AddressFamily == AddressFamily.InterNetworkV6 && ip.IsIPv4MappedToIPv6
                ? ip.MapToIPv4()
                : ip;

        private static bool Matches(byte[] net, byte[] ip, int bits)
        {
            // For a /12, the first whole byte must be equal and then the top 4 bits of the second.
            int whole = bits / 8;
            for (int i = 0; i < whole; i++)
            {
                if (net[i] != ip[i])
                {
                    return false;
                }
            }
            int rest = bits % 8;
            if (rest == 0)
            {
                return true;
            }
            // Here rest is 1..7; for rest 4 the mask is 0xF0.
            byte mask = (byte)(0xFF << (8 - rest));
            return (net[whole] & mask) == (ip[whole] & mask);
        }
    }
}
