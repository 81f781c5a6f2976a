/*
 * Selects the IPv4 or IPv6 variant of configuration settings: listening addresses, local domains,
 * plain DNS servers and TLS upstream servers. Two methods key on the InterfaceProtocolType enum
 * and two on the lowercase strings "ipv4" and "ipv6". Any other value yields null rather than an
 * exception, so callers must check the result before enumerating it.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using ARSoft.Tools.Net.Dns;
using DraraRel.WindowsAgent.Configurations;
using DraraRel.WindowsAgent.Networks.Interfaces;

namespace DraraRel.WindowsAgent.Extensions
{
    public static class ConfigurationExtension
    {
        public static IEnumerable<string> ListeningAddresses(this IConfiguration @this, InterfaceProtocolType ip)
        {
            // Enum values other than Ipv4 and Ipv6 return null instead of throwing.
            switch (ip)
            {
                case InterfaceProtocolType.Ipv4:
                    return @this.ListeningAddresses;
                case InterfaceProtocolType.Ipv6:
                    return @this.ListeningAddressesIpv6;
                default:
                    return null;
            }
        }

        public static IEnumerable<string> LocalDomains(this IConfiguration @this, InterfaceProtocolType ip)
        {
            switch (ip)
            {
                case InterfaceProtocolType.Ipv4:
                    return @this.LocalDomains;
                case InterfaceProtocolType.Ipv6:
                    return @this.LocalDomainsIpv6;
                default:
                    return null;
            }
        }

        public static IEnumerable<IPAddress> NormalDnsServers(this IConfiguration @this, string ipVersion)
        {
            // The match is exact and case-sensitive, so "IPv4", or "ipv6-ipv4" (which
            // IsValidIpVersion accepts), returns null here.
            switch (ipVersion)
            {
                case "ipv6":
                    return @this.NormalDnsServersIpv6;
                case "ipv4":
                    return @this.NormalDnsServers;
                default:
                    return null;
            }
        }

        public static IEnumerable<TlsUpstreamServer> TlsDnsServers(this IConfiguration @this, string ipVersion)
        {
            // TLS servers are kept in one list and split by address family rather than by separate
            // settings. The filter is lazy, so it runs each time the result is enumerated.
            switch (ipVersion)
            {
                case "ipv6":
                    return @this.TlsDnsServers.Where(o => o.IPAddress.AddressFamily == AddressFamily.InterNetworkV6);
                case "ipv4":
                    return @this.TlsDnsServers.Where(o => o.IPAddress.AddressFamily == AddressFamily.InterNetwork);
                default:
                    return null;
            }
        }
    }
}
