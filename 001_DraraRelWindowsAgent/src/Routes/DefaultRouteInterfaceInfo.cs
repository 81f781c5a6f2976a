/*
 * Models what the agent keeps about network interfaces that carry a default route.
 * DefaultRoutesWorkingData groups a success flag with the local DNS server strings, DNS client,
 * local domains and local domains manager, kept separately for IPv4 and IPv6.
 * DefaultRouteInterfaceInfo records one interface's identity, addresses, DNS servers and DNS
 * suffix data. It decides which configured servers count as the interface's own, and it orders
 * itself by interface index.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using DraraRel.WindowsAgent.Common.Dns;
using DraraRel.WindowsAgent.Common.Extensions;
using DraraRel.WindowsAgent.Networks.Interfaces;

namespace DraraRel.WindowsAgent.Routes
{
  public class DefaultRoutesWorkingData
  {
    public bool Success { get; set; }

    public string Ipv4LocalServers { get; set; }

    public ARSoft.Tools.Net.Dns.IDnsClientBase Ipv4LocalClient { get; set; }

    public string Ipv4LocalDomains { get; set; }

    public DraraRel.WindowsAgent.LocalDomains.ILocalDomainsManager Ipv4LocalDomainsManager { get; set; }

    public string Ipv6LocalServers { get; set; }

    public ARSoft.Tools.Net.Dns.IDnsClientBase Ipv6LocalClient { get; set; }

    public string Ipv6LocalDomains { get; set; }

    public DraraRel.WindowsAgent.LocalDomains.ILocalDomainsManager Ipv6LocalDomainsManager { get; set; }
  }

  public class DefaultRouteInterfaceInfo : System.IComparable<DefaultRouteInterfaceInfo>
  {
    public NetworkInterface Interface { get; set; }
    public InterfaceProtocolType InterfaceProtocol { get; set; }
    public int Index { get; set; }
    public string Guid { get; set; }
    public string Name { get; set; }
    public string Description { get; set; }

    public string IpV4Address { get; set; }
    public IEnumerable<byte> IpV4AddressBytes { get; set; }

    public string IpV6Address { get; set; }
    public IEnumerable<byte> IpV6AddressBytes { get; set; }

    public string MacAddress { get; set; }
    public IEnumerable<byte> MacAddressBytes { get; set; }

    public string NameServer { get; set; }
    public IEnumerable<string> DnsServers { get; set; }

    public bool Dhcp { get; set; }
    public IEnumerable<string> InterfaceDnsSuffixes { get; set; }
    public IEnumerable<string> DnsSuffixSearchOrder { get; set; }
    public IEnumerable<string> GpoDnsSuffix { get; set; }
    public IEnumerable<string> DnsSuffixes { get; set; }
    public IEnumerable<string> UniqueDnsSuffixes { get; set; }
    public string DhcpNetworkHint { get; set; }
    public IEnumerable<string> DhcpNetworkHintList { get; set; }
    public IEnumerable<byte> DhcpInterfaceOptions { get; set; }

    public bool Fake { get; set; }
    public IEnumerable<string> OriginalDnsServers(IEnumerable<string> listeningAddresses)
    {
      return (!Dhcp && DnsServers.IsNotEmpty()
          && !listeningAddresses.Contains(DnsServers.First())
          && DnsServers.First() != LoopbackIp.Ipv4
          && DnsServers.First() != LoopbackIp.Ipv6Short
          && DnsServers.First() != LoopbackIp.Ipv6Long)
          ? DnsServers
          : null;
    }

    /// <summary>
    /// Orders by Index alone and reports equality only when Index and InterfaceProtocol both match:
    /// Index 3 against 5 gives -1, 5 against 3 gives 1, and the same Index with different protocols
    /// gives 1.
    /// </summary>
    public int CompareTo(DefaultRouteInterfaceInfo other)
    {
      if (Index == other.Index && InterfaceProtocol == other.InterfaceProtocol) return 0;
      if (Index >= other.Index) return 1;
      return -1;
    }
  }
}
