/*
 * Builds a DefaultRouteInterfaceInfo for one adapter and protocol from several sources. These are
 * the adapter object, its unicast addresses, per-interface values in the TCP/IP registry key, DNS
 * servers from the supplied manager, and DNS suffixes. The suffixes come from the adapter, its WMI
 * adapter configuration and the registry search lists. BuildDefaultRouteInterfaceInfo runs the
 * populate steps in a fixed order on one shared object. Most registry and WMI reads are wrapped so
 * that a failure is logged at debug level and leaves that field at its default instead of stopping
 * the build.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using DraraRel.WindowsAgent.Common.Extensions;
using DraraRel.WindowsAgent.Common.WindowsRegistries;
using DraraRel.WindowsAgent.Dns;
using DraraRel.WindowsAgent.Extensions;
using DraraRel.WindowsAgent.Networks.Adapters;
using DraraRel.WindowsAgent.Networks.Interfaces;
using log4net;
using DraraRel.WindowsAgent.Routes;

namespace DraraRel.WindowsAgent.Networks.Routes
{
    public class RouteInterfaceInfoBuilder : IRouteInterfaceInfoBuilder
    {
        private readonly ILog _logger;
        private readonly IWindowsRegistry _windowsRegistry;
        private readonly INetworkAdapterProvider _networkAdapterProvider;

        public RouteInterfaceInfoBuilder(ILog logger, IWindowsRegistry windowsRegistry, INetworkAdapterProvider networkAdapterProvider)
        {
            _logger = logger;
            _windowsRegistry = windowsRegistry;
            _networkAdapterProvider = networkAdapterProvider;
        }

        public DefaultRouteInterfaceInfo BuildDefaultRouteInterfaceInfo(System.Net.NetworkInformation.NetworkInterface networkInterface, int index, InterfaceProtocolType protocol, IDnsServersManager dnsServersManager)
        {
            // A null networkInterface, or null IP properties, makes the method return null.
            var ipProperties = networkInterface?.GetIPProperties();
            if (ipProperties != null)
            {
                var routeInterface = CreateDefaultRouteInterfaceInfo(networkInterface, index, protocol);
                PopulateIpAddresses(routeInterface, ipProperties);
                // This step must run before PopulateDnsServers, which sets the Dhcp flag from the
                // NameServer value read here.
                PopulateInterfaceDataFromRegistry(routeInterface);
                PopulateDnsServers(routeInterface, dnsServersManager);
                PopulateDnsSuffixes(routeInterface, ipProperties);
                return routeInterface;
            }

            return null;
        }

        private DefaultRouteInterfaceInfo CreateDefaultRouteInterfaceInfo(System.Net.NetworkInformation.NetworkInterface networkInterface, int index, InterfaceProtocolType protocol)
        {
            var macAddress = networkInterface.GetPhysicalAddress();
            return new DefaultRouteInterfaceInfo
            {
                Interface = networkInterface,
                InterfaceProtocol = protocol,
                Index = index,
                Name = networkInterface.Name,
                Description = networkInterface.Description,
                Guid = networkInterface.Id,
                MacAddress = IsValidMacAddress(macAddress) ? macAddress.ToString() : string.Empty,
                MacAddressBytes = IsValidMacAddress(macAddress) ? macAddress.GetAddressBytes() : null
            };
        }

        /// <summary>
        /// PhysicalAddress.ToString writes two hex digits per byte with no separators, so a
        /// six-byte MAC gives 12 characters. A four-byte address gives 8 characters and is
        /// rejected, leaving an empty string and null bytes.
        /// </summary>
        private bool IsValidMacAddress(System.Net.NetworkInformation.PhysicalAddress macAddress)
        {
            return macAddress != null && !(macAddress.ToString().Length < 12);
        }

        private void PopulateIpAddresses(DefaultRouteInterfaceInfo routeInterface, System.Net.NetworkInformation.IPInterfaceProperties ipProperties)
        {
            // When an adapter has several addresses of one family, the last one enumerated is kept
            // because each match overwrites the previous value.
            var addresses = ipProperties.UnicastAddresses.Select(o => o.Address);
            foreach (var address in addresses)
            {
                try
                {
                    switch (address.AddressFamily)
                    {
                        case System.Net.Sockets.AddressFamily.InterNetwork:
                            routeInterface.IpV4Address = address.ToString();
                            routeInterface.IpV4AddressBytes = address.GetAddressBytes();
                            break;
                        case System.Net.Sockets.AddressFamily.InterNetworkV6:
                            // Link-local IPv6 addresses are skipped, so an adapter with only a
                            // link-local address keeps IpV6Address unset. IPv4 addresses are taken
                            // without filtering.
                            if (!address.IsIPv6LinkLocal)
                            {
                                routeInterface.IpV6Address = address.ToString();
                                routeInterface.IpV6AddressBytes = address.GetAddressBytes();
                            }
                            break;
                    }
                }
                catch (Exception ex)
                {
                    _logger.Debug("Populate IP addresses", ex);
                }
            }
        }

        private void PopulateInterfaceDataFromRegistry(DefaultRouteInterfaceInfo routeInterface)
        {
            // The path combines the registry service path, the protocol's TCP key name and the
            // adapter Guid, so IPv4 and IPv6 entries read separate keys.
            var interfacePath = $@"{_windowsRegistry.RegistryServicePath}\{routeInterface.InterfaceProtocol.ToTcpString()}\Parameters\Interfaces\{routeInterface.Guid}";

            // Each read has its own try block, so an unreadable value leaves only that field unset
            // and the later reads still run.
            try
            {
                // A null result from GetString passes through ?.Trim() as null instead of
                // throwing.
                routeInterface.NameServer = _windowsRegistry.GetString(interfacePath, "NameServer", null, true)?.Trim();
            }
            catch (Exception ex)
            {
                _logger.Debug("Failed to read interface name server registry value", ex);
            }

            try
            {
                routeInterface.DhcpNetworkHint = _windowsRegistry.GetString(interfacePath, routeInterface.InterfaceProtocol.ToDhcpHintString(), null, true);
            }
            catch (Exception ex)
            {
                _logger.Debug("Failed to read interface network hint registry value", ex);
            }

            //DHCP Interface Options
            try
            {
                routeInterface.DhcpInterfaceOptions = _windowsRegistry.GetKeyValue<byte[]>(interfacePath, routeInterface.InterfaceProtocol.ToDhcpInterfaceOptionsString(), true);
            }
            catch (Exception ex)
            {
                _logger.Debug("Failed to read DHCP interface options registry value", ex);
            }

            try
            {
                // The names of the subkeys under the interface key are stored as the hint list.
                routeInterface.DhcpNetworkHintList = _windowsRegistry.GetSubKeyNames(interfacePath);
            }
            catch (Exception ex)
            {
                _logger.Debug("Failed to read interface network hint list registry values", ex);
            }
        }

        private void PopulateDnsServers(DefaultRouteInterfaceInfo routeInterface, IDnsServersManager dnsServersManager)
        {
            // A null server list from the manager is replaced with an empty sequence, so the
            // filter below never sees null.
            routeInterface.DnsServers = dnsServersManager.GetDnsServers(routeInterface.Index, routeInterface.InterfaceProtocol) ?? Enumerable.Empty<string>();
            routeInterface.DnsServers = routeInterface.DnsServers.Where(o => o != NetworkAddress.EmptyIpv4);
            // Dhcp is true when the NameServer value read from the registry is empty, so this
            // relies on PopulateInterfaceDataFromRegistry having run first.
            routeInterface.Dhcp = routeInterface.NameServer.IsEmpty(); 
        }

        private void PopulateDnsSuffixes(DefaultRouteInterfaceInfo routeInterface, System.Net.NetworkInformation.IPInterfaceProperties ipProperties)
        {
            // The adapter's own suffix string is broken into parts with ToList(','). Each part is
            // cleaned with CleanDomain and duplicates are removed.
            routeInterface.InterfaceDnsSuffixes = ipProperties.DnsSuffix.ToList(',').Select(o => o.CleanDomain()).Distinct();
            routeInterface.DnsSuffixSearchOrder = GetDnsDomainSuffixSearchOrder(routeInterface.Index);
            routeInterface.GpoDnsSuffix = GetDnsDomainSuffixes(routeInterface.InterfaceProtocol);

            // Union keeps first-seen order and drops duplicates. A suffix found in both the
            // adapter list and a search list therefore appears once, at its adapter-list position.
            // The result stays lazy over the three source sequences.
            routeInterface.DnsSuffixes = routeInterface.InterfaceDnsSuffixes.Union(routeInterface.DnsSuffixSearchOrder).Union(routeInterface.GpoDnsSuffix);
        }

        /// <summary>
        /// Reads DNSDomainSuffixSearchOrder from the adapter's WMI configuration for this index.
        /// Each entry may itself hold comma-separated suffixes, which are flattened and stripped of
        /// empty parts. Any failure is logged, and an empty sequence is returned.
        /// </summary>
        private IEnumerable<string> GetDnsDomainSuffixSearchOrder(int index)
        {
            var suffixSearchOrder = new List<string>();

            try
            {
                // AddRange enumerates the lazy query inside the using block, before the
                // configuration object is disposed.
                using (var config = _networkAdapterProvider.GetNetworkAdapterConfiguration(index))
                {
                    var dnsDomainSuffixes = config?["DNSDomainSuffixSearchOrder"] as IEnumerable<string>;
                    var rawSuffixList = dnsDomainSuffixes.IsNotEmpty()
                        ? dnsDomainSuffixes.SelectMany(o => o.ToList(',')).Where(o => o.IsNotEmpty())
                        : null;
                    if (rawSuffixList.IsNotEmpty())
                    {
                        suffixSearchOrder.AddRange(rawSuffixList);
                    }
                }

            }
            catch (Exception ex)
            {
                _logger.Debug($"Failed to get DNS suffix search order for interface by index {index}", ex);
            }

            return suffixSearchOrder.Select(o => o.CleanDomain()).Distinct();
        }

        /// <summary>
        /// Collects SearchList values from the protocol's TCP Parameters key and then from the DNS
        /// client path. The list is filled one location at a time, so an exception at the second
        /// location keeps the suffixes already read from the first.
        /// </summary>
        private IEnumerable<string> GetDnsDomainSuffixes(InterfaceProtocolType protocol = InterfaceProtocolType.Ipv4)
        {
            var suffixes = new List<string>();
            try
            {
                var locations = new[]
                {
                    _windowsRegistry.RegistryServicePath + @"\" + protocol.ToTcpString() + @"\Parameters",
                    _windowsRegistry.RegistryDnsClientPath
                };
                foreach (var location in locations)
                {
                    // A missing value yields the empty default, which adds nothing once the
                    // empty-part filter is applied.
                    var segments = _windowsRegistry.GetString(location, "SearchList", string.Empty, false).ToList(',');
                    suffixes.AddRange(segments.Where(o => o.IsNotEmpty()));
                }
            }
            catch (Exception ex)
            {
                _logger.Debug("Failed to get DNS domains suffixes for interface", ex);
            }

            // Suffixes from both locations are cleaned and merged, and one that appears in both is
            // kept once.
            return suffixes.Select(o => o.CleanDomain()).Distinct();
        }
    }
}
