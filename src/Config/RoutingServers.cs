/*
 * Builds the fixed list of routing servers once, when the type initializes. Each entry's stored
 * number is XORed with a keystream that depends on its index, and the result is formatted as a
 * dotted IPv4 host.
 */
using System.Collections.Generic;
using System.Linq;
using DreamLauncher.Models;

namespace DreamLauncher.Config
{
    public static class RoutingServers
    {
        public const int ProbePort = 52001;

        private const uint RouteKey = 2742819301u;

        private static uint Keystream(int index) => RouteKey ^ ((uint)index * 2654435769u);

        private static string DecodeHost(uint encoded, int index)
        {
            uint addr = encoded ^ Keystream(index);
            // Byte 0 becomes the first octet, so 0x0100007F formats as 127.0.0.1.
            return $"{addr & 0xFF}.{(addr >> 8) & 0xFF}.{(addr >> 16) & 0xFF}.{(addr >> 24) & 0xFF}";
        }

        private static readonly (int Index, string Name, uint Encoded, int Latency)[] _definitions =
        {
            (0, "Canada",    3277633750u,  0),
            (1, "SE Asia",     34603991u,  235),
            (2, "US West",   1642238292u,   70),
            (3, "US East",   2842839174u,   13),
            (4, "EU West",    165847180u,   97),
            (5, "Israel",     864442145u,  144),
            (6, "Brazil",    1672740603u,  134),
            (7, "Hong Kong", 3137369229u,  213),
            (8, "Australia",  859761994u,  202),
        };

        /// <summary>
        /// Each tuple's Index feeds both the RoutingServer and the keystream, so changing an Index
        /// changes the decoded host.
        /// </summary>
        public static readonly IReadOnlyList<RoutingServer> All =
            _definitions.Select(d => new RoutingServer(d.Index, d.Name, DecodeHost(d.Encoded, d.Index), d.Latency)).ToArray();
    }
}
