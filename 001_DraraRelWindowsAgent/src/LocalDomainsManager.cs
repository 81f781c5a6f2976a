/*
 * Holds each adapter's DNS settings, saves and restores them as semicolon-separated text, and
 * picks which DNS client should answer a query for a local domain suffix.
 * DefaultRouteInterfaceInfo records are passed one at a time to LocalDomainsManager.AddInterface.
 * It keeps only adapters of its own protocol and turns each adapter's unique suffixes into a
 * dedicated client. Its general suffixes join a shared server pool. IsLocalDomain then tries the
 * per-adapter entries in the order they were added before falling back to the shared pool.
 * DefaultRoutesWorkingData carries one manager, client and server text per protocol, and the small
 * extension classes map enums to fixed name strings.
 */
using ARSoft.Tools.Net.Dns;
using DraraRel.WindowsAgent.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;

namespace DraraRel.WindowsAgent
{
    /// <summary>
    /// Pairs the IPv4 and IPv6 versions of the same data: server text, client, domain text and
    /// manager, plus an overall Success flag.
    /// </summary>
    internal class DefaultRoutesWorkingData
    {
        public bool Success { get; set; }
        public string Ipv4LocalServers { get; set; }
        public DnsClientBase Ipv4LocalClient { get; set; }
        public string Ipv4LocalDomains { get; set; }
        public LocalDomainsManager Ipv4LocalDomainsManager { get; set; }
        public string Ipv6LocalServers { get; set; }
        public DnsClientBase Ipv6LocalClient { get; set; }
        public string Ipv6LocalDomains { get; set; }
        public LocalDomainsManager Ipv6LocalDomainsManager { get; set; }
    }

    internal class DefaultRouteInterfaceInfo
    {
        /// <summary>
        /// Strings start empty and arrays null, so callers must null-check DnsServers and the
        /// suffix arrays; Index, InterfaceProtocol, Dhcp and Fake keep their type defaults.
        /// </summary>
        public DefaultRouteInterfaceInfo()
        {
            Interface = null;
            Guid = String.Empty;
            Name = String.Empty;
            Description = String.Empty;
            IpV4Address = String.Empty;
            IpV6Address = String.Empty;
            MacAddress = String.Empty;
            NameServer = null;
            DnsServers = null;
            InterfaceDnsSuffixes = null;
            DnsSuffixes = null;
            DhcpNetworkHint = String.Empty;
            DhcpInterfaceOptions = null;
        }

        public NetworkInterface Interface { get; set; }
        public InterfaceProtocol InterfaceProtocol { get; set; }
        public int Index { get; set; }
        public string Guid { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string IpV4Address { get; set; }
        public byte[] IpV4AddressBytes { get; set; }
        public string IpV6Address { get; set; }
        public byte[] IpV6AddressBytes { get; set; }
        public string MacAddress { get; set; }
        public byte[] MacAddressBytes { get; set; }
        public string NameServer { get; set; }
        public string[] DnsServers { get; set; }
        public bool Dhcp { get; set; }
        public string[] InterfaceDnsSuffixes { get; set; }
        public string[] DnsSuffixSearchOrder { get; set; }
        public string[] GpoDnsSuffix { get; set; }
        public string[] DnsSuffixes { get; set; }
        public string[] UniqueDnsSuffixes { get; set; }
        public string DhcpNetworkHint { get; set; }
        public string[] DhcpNetworkHintList { get; set; }
        public byte[] DhcpInterfaceOptions { get; set; }
        public bool Fake { get; set; }

        /// <summary>
        /// Marked obsolete with error set to true, so any call fails to compile. It wrote
        /// index;IPv4 servers;IPv6 servers;hint, placing the servers by protocol and blanking them
        /// when Dhcp is set.
        /// </summary>
        [Obsolete("Use SerializeV2 instead", true)]
        public string SerializeV1()
        {
            var dns = new List<string>(DnsServers?.Length ?? 0);
            var dns6 = new List<string>(DnsServers?.Length ?? 0);
            if (DnsServers?.Length > 0)
            {
                switch (InterfaceProtocol)
                {
                    case InterfaceProtocol.Ipv4:
                        dns.AddRange(DnsServers);
                        break;
                    case InterfaceProtocol.Ipv6:
                        dns6.AddRange(DnsServers);
                        break;
                }
            }

            return $"{Index};{(Dhcp ? string.Empty : string.Join(",", dns))};{(Dhcp ? string.Empty : string.Join(",", dns6))};{DhcpNetworkHint}";
        }

        public string SerializeV2() => $"{Index};{(int)InterfaceProtocol};{Dhcp};{(DnsServers != null ? string.Join(",", DnsServers) : string.Empty)};{DhcpNetworkHint ?? string.Empty};{(Name ?? string.Empty).Replace(';', ',')}";

        /// <summary>
        /// Returns null for DHCP adapters, for adapters with no servers, and when the first server
        /// is one of this protocol's listening addresses. Only the first entry is compared against
        /// that list. Otherwise it returns the stored array itself.
        /// </summary>
        public string[] OriginalDnsServers()
        {
            if (Dhcp || DnsServers == null || DnsServers.Length == 0 || InterfaceProtocol.ListeningAddresses().Any(s => s == DnsServers[0]))
                return null;
            return DnsServers;
        }

        /// <summary>
        /// Reverses SerializeV2 and returns null on any malformed field. Fields past the sixth are
        /// ignored. The name keeps the commas that replaced its semicolons.
        /// </summary>
        public static DefaultRouteInterfaceInfo FromV2Serialization(string serial)
        {
            if (String.IsNullOrWhiteSpace(serial))
                return null;
            string[] serialParts = serial.Split(new[] { ';' });
            if (serialParts.Length < 6)
                return null;
            int index;
            if (!Int32.TryParse(serialParts[0], out index))
                return null;
            int protocolInt;
            if (!Int32.TryParse(serialParts[1], out protocolInt))
                return null;
            // Rejects protocol numbers outside the enum, so a later cast cannot produce an unnamed
            // value.
            if (!Enum.IsDefined(typeof(InterfaceProtocol), protocolInt))
                return null;
            bool dhcp;
            if (!Boolean.TryParse(serialParts[2], out dhcp))
                return null;
            // An empty server field splits into a single empty token, which fails
            // IPAddress.TryParse, so the result is an empty array rather than null. Any other
            // non-address tokens are dropped the same way.
            string[] dnsServers = serialParts[3].Split(new[] { ',' }).Where(ip => IPAddress.TryParse(ip, out _)).ToArray();
            return new DefaultRouteInterfaceInfo
            {
                Index = index,
                InterfaceProtocol = (InterfaceProtocol)protocolInt,
                Dhcp = dhcp,
                DnsServers = dnsServers,
                DhcpNetworkHint = String.IsNullOrWhiteSpace(serialParts[4]) ? null : serialParts[4],
                Name = serialParts[5],
            };
        }
    }

    /// <summary>
    /// One DnsClient over several servers plus a display string. The parameterless constructor
    /// leaves Client and Servers null.
    /// </summary>
    internal class LocalDomainsDnsClientWrapper
    {
        public DnsClientBase Client { get; }
        public string Servers { get; }
        public bool Fake { get; }

        public LocalDomainsDnsClientWrapper()
        { }

        public LocalDomainsDnsClientWrapper(List<IPAddress> servers, int timeout, bool fake = false) : this()
        {
            Client = new DnsClient(servers, timeout);
            Servers = String.Join(", ", servers.Select(s => s.ToString()).ToList());
            Fake = fake;
        }
    }

    /// <summary>
    /// Wraps a single-server client with a reachability flag. The constructors shown never set
    /// Server.
    /// </summary>
    internal class DnsClientWrapper
    {
        /// <summary>
        /// Volatile so that a Reachable value written on one thread is seen by readers on other
        /// threads without locking.
        /// </summary>
        private volatile bool isReachable;

        public DnsClientBase Client { get; set; }
        public string Server { get; set; }

        public bool Reachable
        {
            get { return isReachable; }
            set { isReachable = value; }
        }

        public DnsClientWrapper()
        { }

        public DnsClientWrapper(IPAddress server, int timeout) : this()
        {
            Client = new DnsClient(server, timeout);
        }

        public DnsClientWrapper(DnsClientBase client) : this()
        {
            Client = client;
        }
    }

    /// <summary>
    /// Each mapping falls back to the enum's own name for values other than Ipv4 and Ipv6.
    /// </summary>
    internal static class InterfaceProtocolExtensions
    {
        public static string ToIpFriendlyString(this InterfaceProtocol ip)
        {
            switch (ip)
            {
                case InterfaceProtocol.Ipv4:
                    return "IPv4";
                case InterfaceProtocol.Ipv6:
                    return "IPv6";
            }

            return ip.ToString();
        }

        public static string ToTcpFriendlyString(this InterfaceProtocol ip)
        {
            switch (ip)
            {
                case InterfaceProtocol.Ipv4:
                    return "Tcpip";
                case InterfaceProtocol.Ipv6:
                    return "Tcpip6";
            }

            return ip.ToString();
        }

        public static string ToDhcpHintFriendlyString(this InterfaceProtocol ip)
        {
            switch (ip)
            {
                case InterfaceProtocol.Ipv4:
                    return "DhcpNetworkHint";
                case InterfaceProtocol.Ipv6:
                    return "DhcpV6NetworkHint";
            }

            return ip.ToString();
        }

        public static string ToDhcpInterfaceOptionsFriendlyString(this InterfaceProtocol ip)
        {
            switch (ip)
            {
                case InterfaceProtocol.Ipv4:
                    return "DhcpInterfaceOptions";
                case InterfaceProtocol.Ipv6:
                    return "Dhcpv6InterfaceOptions";
            }

            return ip.ToString();
        }

        /// <summary>
        /// Returns the configured listening address list for the protocol, or null for any other
        /// value.
        /// </summary>
        public static List<string> ListeningAddresses(this InterfaceProtocol ip)
        {
            switch (ip)
            {
                case InterfaceProtocol.Ipv4:
                    return Config.ListeningAddresses;
                case InterfaceProtocol.Ipv6:
                    return Config.ListeningAddressesIpv6;
            }
            return null;
        }
    }

    /// <summary>
    /// Gives a display name for each client type, falling back to the enum name.
    /// </summary>
    internal static class DnsClientTypeExtensions
    {
        public static string ToFriendlyString(this DnsClientType ct)
        {
            switch (ct)
            {
                case DnsClientType.DnsOverTls:
                    return "DNS over TLS";
                case DnsClientType.Udp:
                    return "UDP";
                case DnsClientType.Tcp:
                    return "TCP";
                case DnsClientType.Local:
                    return "Local";
            }

            return ct.ToString();
        }
    }

    /// <summary>
    /// Handles one protocol. Its state only grows: AddInterface adds domains and clients, and
    /// nothing here removes them.
    /// </summary>
    internal class LocalDomainsManager
    {
        private InterfaceProtocol protocol;
        private LocalDomain globalList;
        private Dictionary<string, LocalDomain> otherDomainsList;
        private LocalDomainsDnsClientWrapper globalClients;
        private List<IPAddress> globalClientsIpAddresses;
        /// <summary>
        /// Accumulates server strings across every AddInterface call, so the shared client covers
        /// the servers of all adapters that had general suffixes.
        /// </summary>
        private List<string> globalClientsIpAddressesStr;
        /// <summary>
        /// A list rather than a dictionary: the order of insertion is the order IsLocalDomain
        /// checks in, and the first match wins.
        /// </summary>
        private List<KeyValuePair<LocalDomain, LocalDomainsDnsClientWrapper>> perInterface;

        public LocalDomainsManager() : this(InterfaceProtocol.Ipv4)
        { }

        public LocalDomainsManager(InterfaceProtocol protocol)
        {
            this.protocol = protocol;
            this.globalList = new LocalDomain(protocol);
            this.otherDomainsList = new Dictionary<string, LocalDomain>();
            this.globalClientsIpAddresses = new List<IPAddress>();
            this.globalClientsIpAddressesStr = new List<string>();
            this.perInterface = new List<KeyValuePair<LocalDomain, LocalDomainsDnsClientWrapper>>();
        }

        public LocalDomain GlobalDomains => globalList;

        public Dictionary<string, LocalDomain> OtherDomains => otherDomainsList;

        public void AddInterface(DefaultRouteInterfaceInfo i)
        {
            // Any exception is swallowed. Work already done stays in place, for example a
            // per-interface entry added before a later step throws.
            try
            {
                if (i.InterfaceProtocol != protocol)
                    return;
                if (i.DnsServers == null || i.DnsServers.Length == 0)
                    return;
                List<IPAddress> dnsServers = new List<IPAddress>(i.DnsServers.Length);
                foreach (string ip in i.DnsServers.Where(s => !String.IsNullOrEmpty(s)).Distinct().ToList())
                {
                    IPAddress address;
                    // Compares the address family to the protocol as integers, so a server is kept
                    // only when the two numeric values match; otherwise the adapter is skipped at
                    // the next check.
                    if (IPAddress.TryParse(ip, out address) && (int)address.AddressFamily == (int)protocol)
                        dnsServers.Add(address);
                }
                if (dnsServers.Count == 0)
                    return;

                if (i.UniqueDnsSuffixes != null && i.UniqueDnsSuffixes.Length > 0)
                {
                    LocalDomain domains = new LocalDomain(protocol, true);
                    domains.AddDomains(i.UniqueDnsSuffixes);

                    // The 1800 budget is split evenly by integer division, so three servers get
                    // 600 each. The count is known to be above zero here.
                    LocalDomainsDnsClientWrapper clients = new LocalDomainsDnsClientWrapper(dnsServers, 1800 / dnsServers.Count, i.Fake);

                    this.perInterface.Add(new KeyValuePair<LocalDomain, LocalDomainsDnsClientWrapper>(domains, clients));

                    // Fake adapters also record their suffixes in OtherDomains under the adapter
                    // name. Adapters sharing a name merge into one entry.
                    if (i.Fake)
                    {
                        if (!otherDomainsList.ContainsKey(i.Name))
                            otherDomainsList.Add(i.Name, new LocalDomain(protocol, true));
                        otherDomainsList[i.Name].AddDomains(i.UniqueDnsSuffixes);
                    }
                }

                // Adapters with no general suffixes return here and leave the shared pool
                // untouched.
                List<string> domainsList = i.DnsSuffixes?.Where(s => !String.IsNullOrEmpty(s)).Distinct().ToList() ?? new List<string>();
                if (domainsList.Count == 0)
                    return;

                // Takes the raw DnsServers strings, not the family-filtered list above, so the
                // pool keeps any address that parses.
                globalClientsIpAddressesStr.AddRange(i.DnsServers.Where(s => !String.IsNullOrEmpty(s)).ToList());
                globalClientsIpAddressesStr = globalClientsIpAddressesStr.Distinct().ToList();
                List<IPAddress> globalClientsList = new List<IPAddress>(globalClientsIpAddressesStr.Count);
                foreach (string gIp in globalClientsIpAddressesStr)
                {
                    IPAddress ipGlobalClient;
                    if (IPAddress.TryParse(gIp, out ipGlobalClient))
                        globalClientsList.Add(ipGlobalClient);
                }
                // Moves internal addresses ahead of the rest; OrderBy is stable, so each group
                // keeps its arrival order.
                this.globalClientsIpAddresses = globalClientsList.OrderBy(ip => Utils.Net.IpAddressIsInternal(ip) ? 0 : 1).ToList();
                // The shared client is rebuilt on every call with the same timeout split; two
                // servers get 900 each.
                this.globalClients = new LocalDomainsDnsClientWrapper(globalClientsIpAddresses, 1800 / globalClientsIpAddresses.Count);

                this.globalList.AddDomains(domainsList);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Returns false with clients set to null for a null or empty name, or when nothing
        /// matches. A per-adapter match always takes priority over the shared list.
        /// </summary>
        public bool IsLocalDomain(string domain, out LocalDomainsDnsClientWrapper clients)
        {
            clients = null;
            if (String.IsNullOrEmpty(domain))
                return false;

            foreach (KeyValuePair<LocalDomain, LocalDomainsDnsClientWrapper> perI in this.perInterface)
            {
                if (perI.Key.IsLocalDomain(domain))
                {
                    clients = perI.Value;
                    return true;
                }
            }

            if (this.globalList.IsLocalDomain(domain))
            {
                clients = this.globalClients;
                return true;
            }

            return false;
        }
    }
}
