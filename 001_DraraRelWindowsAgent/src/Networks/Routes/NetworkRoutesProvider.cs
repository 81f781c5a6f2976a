/*
 * Finds the machine's default routes through WMI, turns each route's interface index and protocol
 * into interface info, and keeps only usable interfaces before DNS settings are merged into them.
 * A second path compares a new list of default-route interfaces with a previous one to decide
 * whether an update is needed and whether an IPv4 or IPv6 restore must be forced. The class also
 * logs route changes, hands static single-DNS-server interfaces to the DNS servers manager, and
 * renews DNS on stored DHCP interfaces. It holds no mutable state of its own, only the injected
 * collaborators, so its methods can be called in any order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using DraraRel.WindowsAgent.Common.Extensions;
using DraraRel.WindowsAgent.Common.Utils;
using DraraRel.WindowsAgent.Configurations;
using DraraRel.WindowsAgent.Dns;
using DraraRel.WindowsAgent.Extensions;
using DraraRel.WindowsAgent.Networks.Interfaces;
using DraraRel.WindowsAgent.Networks.IpVersions;
using DraraRel.WindowsAgent.Routes;
using DraraRel.WindowsAgent.Windows;

namespace DraraRel.WindowsAgent.Networks.Routes
{
    public class NetworkRoutesProvider : INetworkRoutesProvider
    {
        private readonly log4net.ILog _logger;
        private readonly IConfiguration _configuration;
        /// <summary>
        /// Source of the WMI objects for both route queries; which query is used depends on IPv6
        /// support.
        /// </summary>
        private readonly IManagementObjectProvider _managementObjectProvider;
        private readonly IDnsSettingsManager _dnsSettingsManager;
        private readonly IDnsServersManager _dnsServersManager;
        private readonly INetworkInterfaceProvider _networkInterfaceProvider;
        private readonly IRouteInterfaceInfoBuilder _routeInterfaceInfoBuilder;
        /// <summary>
        /// Stored interface infos, used to pick which DHCP interfaces are renewed and passed to
        /// SetDnsServers when cleaning.
        /// </summary>
        private readonly IRouteInterfaceInfoStorage _routeInterfaceInfoStorage;
        private readonly IIpVersionDetector _ipVersionDetector;

        public NetworkRoutesProvider(log4net.ILog logger, IConfiguration configuration, IManagementObjectProvider managementObjectProvider, IDnsSettingsManager dnsSettingsManager, IDnsServersManager dnsServersManager, INetworkInterfaceProvider networkInterfaceProvider, IRouteInterfaceInfoBuilder routeInterfaceInfoBuilder, IRouteInterfaceInfoStorage routeInterfaceInfoStorage, IIpVersionDetector ipVersionDetector)
        {
            _logger = logger;
            _configuration = configuration;
            _managementObjectProvider = managementObjectProvider;
            _dnsSettingsManager = dnsSettingsManager;
            _dnsServersManager = dnsServersManager;
            _networkInterfaceProvider = networkInterfaceProvider;
            _routeInterfaceInfoBuilder = routeInterfaceInfoBuilder;
            _routeInterfaceInfoStorage = routeInterfaceInfoStorage;
            _ipVersionDetector = ipVersionDetector;
        }

        /// <summary>
        /// Route indexes are read first, then turned into filtered interface infos, and only then
        /// is the DNS merge applied to that filtered list. If the WMI query fails, the result is an
        /// empty list rather than null.
        /// </summary>
        public IEnumerable<DefaultRouteInterfaceInfo> GetNetDefaultRoutes()
        {
            var routeIndexes = GetNetworkRouteIndexes();
            var interfaceInfos = GetRouteInterfaceInfos(routeIndexes);
            _dnsSettingsManager.UnionDnsSettings(interfaceInfos);
            return interfaceInfos;
        }

        public void CleanInterfacesDnsProxyAddress(bool retryInBackground)
        {
            var interfaceInfos = _networkInterfaceProvider.GetAllInterfacesInfo(_dnsServersManager);
            var storedInterfaces = _routeInterfaceInfoStorage.GetStoredInterfaceInfos();
            foreach (var interfaceInfo in interfaceInfos)
            {
                if (interfaceInfo == null || interfaceInfo.Dhcp || !interfaceInfo.DnsServers.IsNotEmpty() || interfaceInfo.DnsServers.Count() != 1) continue;

                // Each interface has its own try so one failure, logged only at Debug, does not
                // stop the rest of the loop.
                try
                {
                    _dnsServersManager.SetDnsServers(interfaceInfo, storedInterfaces, retryInBackground);
                }
                catch (Exception ex)
                {
                    _logger.Debug("Failed on cleaning interfaces DNS proxy address", ex);
                }
            }
        }

        public NetworkUpdateInfo IsNetworkUpdateRequire(IEnumerable<DefaultRouteInterfaceInfo> routeInterfaces, IEnumerable<DefaultRouteInterfaceInfo> originalRouteInterfaces)
        {
            // An update is required when there is no previous list or the counts differ; for
            // example, 1 previous entry and 2 current ones gives true without comparing addresses.
            var info = new NetworkUpdateInfo { IsUpdateRequired = originalRouteInterfaces.IsEmpty() || originalRouteInterfaces.Count() != routeInterfaces.Count() };
            if (!info.IsUpdateRequired)
            {
                // Reached only when the previous list is non-empty and the counts match, so
                // First() cannot throw here; only the first entries' IPv4 and IPv6 addresses are
                // compared.
                info.IsUpdateRequired = originalRouteInterfaces.First().IpV4Address != routeInterfaces.First().IpV4Address || originalRouteInterfaces.First().IpV6Address != routeInterfaces.First().IpV6Address;
            }

            if (info.IsUpdateRequired)
            {
                // Restore flags are computed only when an update is required, and they accumulate
                // with OR across interfaces, so one match sets its protocol's flag for good.
                foreach (var interfaceInfo in routeInterfaces)
                {
                    var listeningAddress = _configuration.ListeningAddresses(interfaceInfo.InterfaceProtocol);
                    // A match means the interface's first DNS server is one of the configured
                    // listening addresses for that protocol.
                    if (interfaceInfo.DnsServers.IsNotEmpty() && listeningAddress.Contains(interfaceInfo.DnsServers.First()))
                    {
                        info.ForceIpv4Restore |= interfaceInfo.InterfaceProtocol == InterfaceProtocolType.Ipv4;
                        info.ForceIpv6Restore |= interfaceInfo.InterfaceProtocol == InterfaceProtocolType.Ipv6;
                    }
                }
            }

            return info;
        }

        /// <summary>
        /// interfaceInfos must be non-empty, because First() is called on it unconditionally and
        /// throws on an empty sequence; the previous list may be empty.
        /// </summary>
        public void PrintNetworkChanges(IEnumerable<DefaultRouteInterfaceInfo> interfaceInfos, IEnumerable<DefaultRouteInterfaceInfo> originalInterfaceInfos)
        {
            _logger.Info("Default route interface changed!");
            if (originalInterfaceInfos.IsEmpty())
            {
                _logger.Info($"=> Current interface: {interfaceInfos.First().Name} (#{interfaceInfos.First().Index})");
                _logger.Info("=> IPv4: " + interfaceInfos.First().IpV4Address + ", IPv6: " + interfaceInfos.First().IpV6Address);
            }
            else
            {
                _logger.Info($"=> Previous interface: {originalInterfaceInfos.First().Name} (#{originalInterfaceInfos.First().Index})");
                _logger.Info($"=> Current interface: {interfaceInfos.First().Name} (#{interfaceInfos.First().Index})");
                _logger.Info("=> Previous IPv4: " + originalInterfaceInfos.First().IpV4Address + ", Previous IPv6: " + originalInterfaceInfos.First().IpV6Address); 
                _logger.Info("=> Current IPv4: " + interfaceInfos.First().IpV4Address + ", Current IPv6: " + interfaceInfos.First().IpV6Address);
            }

            PrintInterfaceInfos(interfaceInfos);
        }

        /// <summary>
        /// Print interface information for debug
        /// </summary>
        /// <param name="interfaceInfos"></param>
        private void PrintInterfaceInfos(IEnumerable<DefaultRouteInterfaceInfo> interfaceInfos)
        {
            // Each entry logs its DNS servers with a DHCP or Static label, or "None!!!" when it
            // has none, followed by any suffix lists.
            foreach (var interfaceInfo in interfaceInfos)
            {
                var ipName = interfaceInfo.InterfaceProtocol.ToIpString();
                _logger.Info(interfaceInfo.DnsServers.IsNotEmpty()
                    ? "=> " + ipName + " DNS servers: [" + (interfaceInfo.Dhcp ? "DHCP" : "Static") + "] " + string.Join(" - ", interfaceInfo.DnsServers)
                    : "=> " + ipName + " DNS servers: None!!!");
                if (interfaceInfo.DnsSuffixes.IsNotEmpty())
                {
                    _logger.Info($"=> {ipName} DNS Suffixes: {string.Join(", ", interfaceInfo.DnsSuffixes)}");
                }
                if (interfaceInfo.UniqueDnsSuffixes.IsNotEmpty())
                {
                    _logger.Info($"=> {ipName} DNS Suffixes (unique for interface): {string.Join(", ", interfaceInfo.UniqueDnsSuffixes)}");
                }
            }
        }

        private IEnumerable<KeyValuePair<int, InterfaceProtocolType>> GetNetworkRouteIndexes()
        {
            // On IPv6-capable systems MSFT_NetRoute covers both families, and each route's address
            // family value is cast numerically to the protocol enum. Otherwise Win32_IP4RouteTable
            // is used and every route is tagged IPv4. A null result from a failed query becomes an
            // empty sequence, and the Select is lazy, so it runs when GetRouteInterfaceInfos
            // enumerates it.
            if (_ipVersionDetector.IsSupportIpv6())
            {
                return (GetNetDefaultRoutesMsftNetRoute() ?? new MSFTNetRoute[] { }).Select(o => new KeyValuePair<int, InterfaceProtocolType>((int)o.InterfaceIndex, (InterfaceProtocolType)(int)o.AddressFamily));
            }

            return (GetNetDefaultRoutesWin32Ip4RouteTable() ?? new Win32IP4RouteTable[] { }).Select(o => new KeyValuePair<int, InterfaceProtocolType>(o.InterfaceIndex, InterfaceProtocolType.Ipv4));
        }

        private IEnumerable<DefaultRouteInterfaceInfo> GetRouteInterfaceInfos(IEnumerable<KeyValuePair<int, InterfaceProtocolType>> routeIndexes)
        {
            var originalInterfaceInfos = new List<DefaultRouteInterfaceInfo>();
            foreach (var routeIndex in routeIndexes)
            {
                var networkInterface = _networkInterfaceProvider.GetNetworkInterface(routeIndex.Key, routeIndex.Value);

                // The builder may return null, and such routes are dropped without any log.
                var interfaceInfo = _routeInterfaceInfoBuilder.BuildDefaultRouteInterfaceInfo(networkInterface, routeIndex.Key, routeIndex.Value, _dnsServersManager);
                if (interfaceInfo != null)
                {
                    var isNetworkInterfaceStatusUp = interfaceInfo.Interface.OperationalStatus == OperationalStatus.Up;
                    var isNetworkInterfaceTypeLoopback = interfaceInfo.Interface.NetworkInterfaceType == NetworkInterfaceType.Loopback;
                    // The missing-DNS rule applies only to IPv4, so an IPv6 interface with no DNS
                    // servers can still be kept.
                    var isDnsAddressEmpty = interfaceInfo.DnsServers.IsEmpty() && interfaceInfo.InterfaceProtocol == InterfaceProtocolType.Ipv4;
                    // && binds tighter than ||, so the address checked is the one matching the
                    // route's own protocol.
                    var isIpAddressValid = interfaceInfo.InterfaceProtocol == InterfaceProtocolType.Ipv6 && interfaceInfo.IpV6Address.IsNotEmpty() || interfaceInfo.InterfaceProtocol == InterfaceProtocolType.Ipv4 && interfaceInfo.IpV4Address.IsNotEmpty();

                    // Each failed check logs separately, so one interface can produce several
                    // messages; the empty-address message is Debug, the others are Info.
                    if (!isIpAddressValid)
                    {
                        _logger.Debug(
                            $"=> Ignoring {interfaceInfo.Name} (#{interfaceInfo.Index}) because {interfaceInfo.InterfaceProtocol.ToIpString()} address is empty");
                    }
                    if (isDnsAddressEmpty)
                    {
                        _logger.Info(
                            $"=> Ignoring {interfaceInfo.Name} (#{interfaceInfo.Index} - {interfaceInfo.InterfaceProtocol.ToIpString()}) because it does not have any DNS address");
                    }
                    if (!isNetworkInterfaceStatusUp)
                    {
                        _logger.Info(
                            $"=> Ignoring {interfaceInfo.Name} (#{interfaceInfo.Index} - {interfaceInfo.InterfaceProtocol.ToIpString()}) because operational status is {interfaceInfo.Interface.OperationalStatus}");
                    }
                    if (isNetworkInterfaceTypeLoopback)
                    {
                        _logger.Info(
                            $"=> Ignoring {interfaceInfo.Name} (#{interfaceInfo.Index} - {interfaceInfo.InterfaceProtocol.ToIpString()}) because network interface type is {NetworkInterfaceType.Loopback}");
                    }

                    // Kept only when all four checks pass. Each route yields its own entry, so the
                    // same interface can appear more than once, for example once for IPv4 and once
                    // for IPv6.
                    if (isNetworkInterfaceStatusUp && !isNetworkInterfaceTypeLoopback && isIpAddressValid &&
                        !isDnsAddressEmpty)
                    {
                        originalInterfaceInfos.Add(interfaceInfo);
                    }
                }
            }

            return originalInterfaceInfos;
        }

        private IEnumerable<MSFTNetRoute> GetNetDefaultRoutesMsftNetRoute()
        {
            try
            {
                // Default routes are matched by prefix with StartsWith against the IPv4 and IPv6
                // catch-all destinations.
                const string ipv4 = "0.0.0.0/0";
                const string ipv6 = "::/0";
                var netRouteManagementObjects = _managementObjectProvider.GetManagementObjects("\\\\.\\ROOT\\StandardCimv2:MSFT_NetRoute");
                // ToList forces the WMI enumeration inside the try, so query errors are caught
                // here instead of escaping later through deferred execution.
                return netRouteManagementObjects.OfType<ManagementObject>().Select(o => new MSFTNetRoute(o)).Where(o => o.DestinationPrefix.IsNotEmpty() && (o.DestinationPrefix.StartsWith(ipv4) || o.DestinationPrefix.StartsWith(ipv6))).ToList();
            }
            catch (Exception ex)
            {
                _logger.Debug("Failed to get network default routes", ex);
            }

            // Null signals a failed query; GetNetworkRouteIndexes replaces it with an empty
            // sequence.
            return null;
        }

        private IEnumerable<Win32IP4RouteTable> GetNetDefaultRoutesWin32Ip4RouteTable()
        {
            try
            {
                var managementObjects = _managementObjectProvider.FindManagementObjects("root\\CIMV2", "SELECT * FROM Win32_IP4RouteTable");
                return managementObjects.OfType<ManagementObject>().Select(o => new Win32IP4RouteTable(o)).Where(o => o.Destination == "0.0.0.0").ToList();
            }
            catch (Exception ex)
            {
                _logger.Debug("Failed to get network default routes", ex);
            }

            return null;
        }

        public void RenewInterfacesDns()
        {
            try
            {
                _logger.Info("Renewing network interfaces DNS servers ...");
                var interfaceInfos = _networkInterfaceProvider.GetAllInterfacesInfo(_dnsServersManager);
                var storedInterfaces = _routeInterfaceInfoStorage.GetStoredInterfaceInfos();
                // Only DHCP interfaces that also appear in storage with the same index and
                // protocol are renewed.
                var dhcpEnabledInterfaces = interfaceInfos.Where(o => o.Dhcp && storedInterfaces.Any(x => x.Index == o.Index && x.InterfaceProtocol == o.InterfaceProtocol)).ToArray();
                // With nothing to renew, isRenewed starts true and "Renewed" is logged. With
                // candidates, it becomes true once any single interface succeeds, so "Failed"
                // means every attempt threw.
                var isRenewed = dhcpEnabledInterfaces.IsEmpty();
                foreach (var interfaceInfo in dhcpEnabledInterfaces)
                {
                    try
                    {
                        _logger.Debug($"Renewing network interface DNS server for {interfaceInfo.InterfaceProtocol} {interfaceInfo.Name} (#{interfaceInfo.Index})");
                        // The call passes the interface's protocol and Guid plus two null values.
                        // Any exception from it is caught per interface, so one failure does not
                        // stop the rest of the loop.
                        _dnsServersManager.SetDnsServersOnProblematicInterface(interfaceInfo.InterfaceProtocol, interfaceInfo.Guid, null, null);
                        _logger.Debug($"Renewed network interface DNS server for {interfaceInfo.InterfaceProtocol} {interfaceInfo.Name} (#{interfaceInfo.Index})");
                        isRenewed = true;
                    }
                    catch (Exception ex)
                    {
                        _logger.Debug($"Failed on renewing network interfaces DNS servers for {interfaceInfo.InterfaceProtocol} {interfaceInfo.Name} (#{interfaceInfo.Index})", ex);
                    }
                }
                var logMessage = isRenewed ? "Renewed network interfaces DNS servers ..." : "Failed to renew network interfaces DNS servers ...";
                _logger.Info(logMessage);
            }
            catch (Exception ex)
            {
                // The outer catch covers failures while gathering interface infos or stored
                // interfaces, and these are logged at Warn rather than Debug.
                _logger.Warn("Failed to renew network interfaces DNS servers", ex);
            }
        }
    }
}
