/*
 * Finds network interfaces by their per-protocol index and gathers route interface details for
 * every adapter. Both public methods walk NetworkInterface.GetAllNetworkInterfaces and read IPv4
 * or IPv6 properties for each adapter. When one adapter fails, the failure is recorded against the
 * adapter's name and the scan goes on. These recorded errors are logged through
 * LogGetIpPropertiesErrors only when the scan ends with no result. GetAllInterfacesInfo hands the
 * building of each entry to the route interface info builder and keeps the non-null results.
 */
using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using DraraRel.WindowsAgent.Common.Extensions;
using DraraRel.WindowsAgent.Dns;
using DraraRel.WindowsAgent.Routes;
using log4net;
using DraraRel.WindowsAgent.Networks.Routes;

namespace DraraRel.WindowsAgent.Networks.Interfaces
{
    public class NetworkInterfaceProvider : INetworkInterfaceProvider
    {
        private readonly ILog _logger;
        private readonly IRouteInterfaceInfoBuilder _routeInterfaceInfoBuilder;

        public NetworkInterfaceProvider(ILog logger, IRouteInterfaceInfoBuilder routeInterfaceInfoBuilder)
        {
            _logger = logger;
            _routeInterfaceInfoBuilder = routeInterfaceInfoBuilder;
        }

        /// <summary>
        /// Returns the first adapter whose IPv4 or IPv6 index, chosen by protocol, equals index.
        /// Returns null when no adapter matches or when listing the adapters fails.
        /// </summary>
        public System.Net.NetworkInformation.NetworkInterface GetNetworkInterface(int index, InterfaceProtocolType protocol)
        {
            // Both keys are created up front so LogGetIpPropertiesErrors can index either list
            // without a missing-key error.
            var exceptions = new Dictionary<InterfaceProtocolType, List<KeyValuePair<string, Exception>>>
            {
                {InterfaceProtocolType.Ipv4, new List<KeyValuePair<string, Exception>>()},
                {InterfaceProtocolType.Ipv6, new List<KeyValuePair<string, Exception>>()},
            };
            try
            {
                var networkInterfaces = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces();

                foreach (var networkInterface in networkInterfaces)
                {
                    var ipProperties = networkInterface.GetIPProperties();
                    if (ipProperties != null)
                    {
                        switch (protocol)
                        {
                            case InterfaceProtocolType.Ipv4:
                                IPv4InterfaceProperties ipv4Properties = null;
                                // GetIPv4Properties can throw for an adapter. Catching the
                                // exception here records that adapter and lets the loop move on to
                                // the next one.
                                try
                                {
                                    ipv4Properties = ipProperties.GetIPv4Properties();
                                }
                                catch (Exception ex)
                                {
                                    exceptions[InterfaceProtocolType.Ipv4].Add(new KeyValuePair<string, Exception>(networkInterface.Name, ex));
                                }

                                // With index 7, only an adapter whose IPv4 index is 7 matches. The
                                // same adapter's IPv6 index is not consulted in this branch.
                                if (ipv4Properties != null && ipv4Properties.Index == index)
                                {
                                    _logger.Debug("Obtained IPv4 Properties");
                                    _logger.Debug($@"=> Interface: {networkInterface.Name} (#{ipv4Properties.Index})");
                                    return networkInterface;
                                }
                                break;
                            case InterfaceProtocolType.Ipv6:
                                IPv6InterfaceProperties ipv6Properties = null;
                                try
                                {
                                    ipv6Properties = ipProperties.GetIPv6Properties();
                                }
                                catch (Exception ex)
                                {
                                    exceptions[InterfaceProtocolType.Ipv6].Add(new KeyValuePair<string, Exception>(networkInterface.Name, ex));
                                }

                                if (ipv6Properties != null && ipv6Properties.Index == index)
                                {
                                    _logger.Debug("Obtained IPv6 Properties");
                                    _logger.Debug($@"=> Interface: {networkInterface.Name} (#{ipv6Properties.Index})");
                                    return networkInterface;
                                }
                                break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure outside the per-adapter catches, such as in listing adapters or in
                // GetIPProperties, ends the whole search and leads to the null return.
                _logger.Debug($"Failed to get network interface", ex);
            }

            // This is reached only when no adapter matched, so the collected errors help explain
            // the null result.
            LogGetIpPropertiesErrors(exceptions);
            return null;
        }

        /// <summary>
        /// Builds one entry per protocol for each adapter. An adapter with both an IPv4 and an IPv6
        /// index yields two entries, one tagged Ipv4 and one tagged Ipv6.
        /// </summary>
        public IEnumerable<DefaultRouteInterfaceInfo> GetAllInterfacesInfo(IDnsServersManager dnsServersManager)
        {
            var routeInterfaces = new List<DefaultRouteInterfaceInfo>();
            var exceptions = new Dictionary<InterfaceProtocolType, List<KeyValuePair<string, Exception>>>
            {
                { InterfaceProtocolType.Ipv4, new List<KeyValuePair<string, Exception>>() },
                { InterfaceProtocolType.Ipv6, new List<KeyValuePair<string, Exception>>() },
            };

            try
            {
                foreach (var networkInterface in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
                {
                    var ipProperties = networkInterface.GetIPProperties();
                    IPv4InterfaceProperties ipv4Properties = null;
                    try
                    {
                        // The null-conditional leaves both property objects null when
                        // GetIPProperties returns null, so such an adapter adds nothing.
                        ipv4Properties = ipProperties?.GetIPv4Properties();
                    }
                    catch (Exception ex)
                    {
                        exceptions[InterfaceProtocolType.Ipv4].Add(
                            new KeyValuePair<string, Exception>(networkInterface.Name, ex));
                    }

                    IPv6InterfaceProperties ipv6Properties = null;
                    try
                    {
                        ipv6Properties = ipProperties?.GetIPv6Properties();
                    }
                    catch (Exception ex)
                    {
                        exceptions[InterfaceProtocolType.Ipv6].Add(
                            new KeyValuePair<string, Exception>(networkInterface.Name, ex));
                    }

                    if (ipv4Properties != null)
                    {
                        _logger.Debug("Obtained IPv4 Properties");
                        _logger.Debug($@"=> Interface: {networkInterface.Name} (#{ipv4Properties.Index})");
                        AddDefaultRouteInterfaceInfo(routeInterfaces, networkInterface, ipv4Properties.Index, InterfaceProtocolType.Ipv4, dnsServersManager);
                    }

                    if (ipv6Properties != null)
                    {
                        _logger.Debug("Obtained IPv6 Properties");
                        _logger.Debug($@"=> Interface: {networkInterface.Name} (#{ipv6Properties.Index})");
                        AddDefaultRouteInterfaceInfo(routeInterfaces, networkInterface, ipv6Properties.Index, InterfaceProtocolType.Ipv6, dnsServersManager);
                    }
                }
            }
            catch (Exception ex)
            {
                // If enumeration fails partway, the entries built so far are still returned.
                _logger.Debug($"Failed to get all interfaces info", ex);
            }

            // Property errors are logged only when nothing was collected. When at least one entry
            // was built, the errors are dropped without logging.
            if (routeInterfaces.IsEmpty())
            {
                LogGetIpPropertiesErrors(exceptions);
            }
            return routeInterfaces;
        }

        private void AddDefaultRouteInterfaceInfo(List<DefaultRouteInterfaceInfo> routeInterfaces, System.Net.NetworkInformation.NetworkInterface networkInterface,
            int index, InterfaceProtocolType protocol, IDnsServersManager dnsServersManager)
        {
            // The builder can return null, for example when it cannot read IP properties, and such
            // adapters are left out of the list.
            DefaultRouteInterfaceInfo routeInterface = _routeInterfaceInfoBuilder.BuildDefaultRouteInterfaceInfo(networkInterface, index, protocol, dnsServersManager);

            if (routeInterface != null)
            {
                routeInterfaces.Add(routeInterface);
            }
        }

        /// <summary>
        /// Logs each recorded failure with its adapter name, IPv4 errors first and then IPv6
        /// errors. A protocol whose list is empty is skipped.
        /// </summary>
        private void LogGetIpPropertiesErrors(Dictionary<InterfaceProtocolType, List<KeyValuePair<string, Exception>>> exceptions)
        {
            if (exceptions[InterfaceProtocolType.Ipv4].IsNotEmpty())
            {
                _logger.Debug("Get IPv4 Properties Errors");
                foreach (var exception in exceptions[InterfaceProtocolType.Ipv4])
                {
                    _logger.Debug($"=> Interface: {exception.Key}", exception.Value);
                }
            }

            if (exceptions[InterfaceProtocolType.Ipv6].IsNotEmpty())
            {
                _logger.Debug("Get IPv6 Properties Errors");
                foreach (var exception in exceptions[InterfaceProtocolType.Ipv6])
                {
                    _logger.Debug($"=> Interface: {exception.Key}", exception.Value);
                }
            }
        }
    }
}
