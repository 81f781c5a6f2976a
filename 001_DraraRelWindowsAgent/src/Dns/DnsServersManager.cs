/*
 * Reads and changes the DNS server list of a Windows network interface, and keeps the registry
 * NameServer values for the interface's DHCP network hints in step with it. Reads go through WMI.
 * When IPv6 is supported, it uses MSFT_DNSClientServerAddress; otherwise it uses
 * Win32_NetworkAdapterConfiguration. Writes go through netsh for IPv6 and through the adapter
 * configuration object for IPv4. After a write, hint NameServer values that still point at a
 * configured listening address or a loopback address are rewritten. Some of these registry writes
 * can be queued on the thread pool and retried with a configured pause between tries. Most WMI,
 * netsh and registry failures are caught, logged at debug level and reported as false or null.
 */
using ARSoft.Tools.Net.Dns;
using DraraRel.WindowsAgent.Common.Dns;
using DraraRel.WindowsAgent.Common.Extensions;
using DraraRel.WindowsAgent.Common.Utils;
using DraraRel.WindowsAgent.Common.WindowsRegistries;
using DraraRel.WindowsAgent.Common.Windows;
using DraraRel.WindowsAgent.Configurations;
using DraraRel.WindowsAgent.Extensions;
using DraraRel.WindowsAgent.Networks.Adapters;
using DraraRel.WindowsAgent.Networks.Interfaces;
using DraraRel.WindowsAgent.Networks.IpVersions;
using DraraRel.WindowsAgent.Routes;
using DraraRel.WindowsAgent.Windows;
using log4net;
using Unity;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading;

namespace DraraRel.WindowsAgent.Dns
{
    public class DnsServersManager : IDnsServersManager
    {
        private readonly ILog _logger;
        private readonly IConfiguration _configuration;
        private readonly IWindowsRegistry _windowsRegistry;
        private readonly IProcessExecuter _processExecuter;
        private readonly IManagementObjectProvider _managementObjectProvider;
        private readonly INetworkInterfaceProvider _networkInterfaceProvider;
        private readonly INetworkAdapterProvider _networkAdapterProvider;
        private readonly IEnvironmentProvider _environmentProvider;
        private readonly IIpVersionDetector _ipVersionDetector;

        /// <summary>
        /// Unity's InjectionConstructor attribute makes the container build the manager through
        /// this constructor and supply every dependency.
        /// </summary>
        [InjectionConstructor]
        public DnsServersManager(ILog logger, IConfiguration configuration, IWindowsRegistry windowsRegistry, IProcessExecuter processExecuter,
            IManagementObjectProvider managementObjectProvider, INetworkInterfaceProvider networkInterfaceProvider, INetworkAdapterProvider networkAdapterProvider,
            IEnvironmentProvider environmentProvider, IIpVersionDetector ipVersionDetector)
        {
            _logger = logger;
            _configuration = configuration;
            _windowsRegistry = windowsRegistry;
            _processExecuter = processExecuter;
            _managementObjectProvider = managementObjectProvider;
            _networkInterfaceProvider = networkInterfaceProvider;
            _networkAdapterProvider = networkAdapterProvider;
            _environmentProvider = environmentProvider;
            _ipVersionDetector = ipVersionDetector;
        }

        /// <summary>
        /// The protocol only filters results on the IPv6-capable path. The Win32 fallback returns
        /// the adapter's single search order whatever protocol is asked for.
        /// </summary>
        public IEnumerable<string> GetDnsServers(int index, InterfaceProtocolType protocol)
        {
            if (_ipVersionDetector.IsSupportIpv6())
            {
                return GetDnsServersMsftDnsClientServerAddress(index, protocol);
            }

            return GetDnsServersWin32NetworkAdapterConfiguration(index);
        }

        /// <summary>
        /// Returns the server list of the first WMI instance whose interface index and address
        /// family both match. It returns null when no instance matches or the query throws.
        /// </summary>
        private IEnumerable<string> GetDnsServersMsftDnsClientServerAddress(int index, InterfaceProtocolType protocol)
        {
            try
            {
                var managementObjects = _managementObjectProvider.GetManagementObjects(@"\\.\ROOT\StandardCimv2:MSFT_DNSClientServerAddress");
                foreach (ManagementObject managementObject in managementObjects)
                {
                    var address = new MSFTDNSClientServerAddress(managementObject);
                    // The address family is compared with the enum's numeric value, so the enum
                    // values must line up with the WMI AddressFamily numbers.
                    if (address.InterfaceIndex == index && address.AddressFamily == (int)protocol)
                    {
                        return address.ServerAddresses;
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Debug("Failed to get DNS servers for interface", e);
            }

            return null;
        }

        private IEnumerable<string> GetDnsServersWin32NetworkAdapterConfiguration(int index)
        {
            try
            {
                using (var mo = _networkAdapterProvider.GetNetworkAdapterConfiguration(index))
                {
                    // A missing configuration object, or a DNSServerSearchOrder that is not a
                    // string sequence, yields null rather than an empty list.
                    return mo == null ? null : (mo["DNSServerSearchOrder"] as IEnumerable<string>);
                }
            }
            catch (Exception e)
            {
                _logger.Debug($"Failed to get DNS servers for interface by index {index}", e);
            }

            return null;
        }

        /// <summary>
        /// Restores DNS only when the interface's first DNS server is one of the configured
        /// listening addresses or a loopback address. Any other interface is left untouched.
        /// </summary>
        public void SetDnsServers(DefaultRouteInterfaceInfo routeInterface, IEnumerable<DefaultRouteInterfaceInfo> storedInterfaces, bool retryInBackground)
        {
            var listeningAddresses = _configuration.ListeningAddresses(routeInterface.InterfaceProtocol);
            if (listeningAddresses.Contains(routeInterface.DnsServers.First()) || _networkAdapterProvider.IsLoopbackIp(routeInterface.DnsServers.First()))
            {
                // The stored record is matched through CompareTo, not by reference. Its saved
                // state decides which servers and which hint are written back.
                var storedInterface = storedInterfaces.FirstOrDefault(o => o.CompareTo(routeInterface) == 0);
                if (storedInterface != null)
                {
                    // The stored record works out the server list from the current listening
                    // addresses. That same list goes to the main setter and to every hint in the
                    // route interface's hint list.
                    var servers = storedInterface.OriginalDnsServers(listeningAddresses);
                    SetDnsServers(routeInterface.Index, routeInterface.InterfaceProtocol, servers, storedInterface.DhcpNetworkHint, retryInBackground);
                    SetDnsServersOnDhcpNetworkHintsIfNeeded(routeInterface.Index, routeInterface.InterfaceProtocol, routeInterface.DhcpNetworkHintList, servers);
                }
                else
                {
                    // With no stored record, null is passed as the server list and as the hint,
                    // and the hint list is updated with null as well.
                    SetDnsServers(routeInterface.Index, routeInterface.InterfaceProtocol, null, null, retryInBackground);
                    SetDnsServersOnDhcpNetworkHintsIfNeeded(routeInterface.Index, routeInterface.InterfaceProtocol, routeInterface.DhcpNetworkHintList, null);
                }
            }
        }

        public bool SetDnsServers(int index, InterfaceProtocolType protocol, IEnumerable<string> servers, string dhcpNetworkHint, bool retryInBackground)
        {
            // Runs before the protocol split, so both the netsh path and the WMI path see the
            // loopback substitution.
            servers = ResolveLoopbackAddress(protocol, servers);

            return (protocol == InterfaceProtocolType.Ipv6) ?
                SetDnsServersNetSh(index, protocol, servers, dhcpNetworkHint, retryInBackground) :
                SetDnsServersWin32NetworkAdapterConfiguration(index, protocol, servers, dhcpNetworkHint, retryInBackground);
        }

        /// <summary>
        /// Turns a list holding exactly one empty string into a one-element loopback list for the
        /// protocol. For example, [""] with Ipv6 becomes { LoopbackIp.Ipv6Short }. Any other list,
        /// including an empty one, is returned as given.
        /// </summary>
        private IEnumerable<string> ResolveLoopbackAddress(InterfaceProtocolType protocol, IEnumerable<string> servers)
        {
            if (servers.IsNotEmpty() && servers.Count() == 1 && servers.First().IsEmpty())
            {
                servers = protocol == InterfaceProtocolType.Ipv6 ? new[] { LoopbackIp.Ipv6Short } : new[] { LoopbackIp.Ipv4 };
            }

            return servers;
        }

        /// <summary>
        /// Returns true once netsh has run without throwing. A later failure in the hint restore is
        /// caught here and leaves the result true. An invalid address from RunNetSh is caught too,
        /// so the method returns false.
        /// </summary>
        private bool SetDnsServersNetSh(int index, InterfaceProtocolType protocol, IEnumerable<string> servers, string dhcpNetworkHint, bool retryInBackground)
        {
            var result = false;
            try
            {
                RunNetSh(index, protocol, servers);
                result = true;

                if (dhcpNetworkHint.IsNotEmpty())
                {
                    var listeningAddresses = _configuration.ListeningAddresses(protocol);
                    // The hint is rewritten only when the new list is empty or contains no
                    // listening address, that is, when DNS is moving away from the local
                    // listeners.
                    if (servers.IsEmpty() || servers.IsNotIntersect(listeningAddresses))
                    {
                        // The interface object supplies the Id used as the GUID segment of the
                        // hint registry path. If no interface is found, the hint is skipped.
                        var networkInterface = _networkInterfaceProvider.GetNetworkInterface(index, protocol);
                        if (networkInterface != null)
                        {
                            _logger.Debug("Restore DNS servers on network hint config, so next time it will get it's original values");
                            if (retryInBackground)
                            {
                                // Queued work runs after this method returns, so the caller gets
                                // its result without waiting for the retries and their pauses.
                                ThreadPool.QueueUserWorkItem((o) =>
                                    SetDnsServersOnDhcpNetworkHint(protocol, networkInterface.Id, dhcpNetworkHint, servers, _configuration.SetDnsServersOnDhcpNetworkHintRetries));
                            }
                            else
                            {
                                SetDnsServersOnDhcpNetworkHint(protocol, networkInterface.Id, dhcpNetworkHint, servers, _configuration.SetDnsServersOnDhcpNetworkHintRetries);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Debug("Failed to restore DNS servers on network hint config", e);
            }

            return result;
        }

        /// <summary>
        /// Checks every address before running anything, so a bad entry throws ArgumentException
        /// and no netsh command is run at all.
        /// </summary>
        private void RunNetSh(int index, InterfaceProtocolType protocol, IEnumerable<string> servers)
        {
            if (servers.IsNotEmpty() && servers.Any(server => !IsIpAddress(server)))
            {
                throw new ArgumentException("Invalid DNS server address", nameof(servers));
            }

            var protocolName = protocol.ToIpString().ToLowerInvariant();
            var startInfo = new ProcessStartInfo
            {
                FileName = "netsh.exe",
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                Arguments = $"interface {protocolName} set dns {index}"
            };

            // An empty list switches the interface's DNS to DHCP. One address is set as the only
            // static primary server.
            if (servers.IsEmpty())
            {
                startInfo.Arguments += " dhcp";
                _processExecuter.Execute(startInfo, false);
            }
            else if (servers.Count() == 1)
            {
                startInfo.Arguments += $" static {servers.First()} primary";
                _processExecuter.Execute(startInfo, false);
            }
            else
            {
                // For more than one server, the first netsh call replaces the list and each later
                // call appends. For example, with index 12 and servers A and B, the calls are "set
                // dns 12 static A primary" and then "add dns 12 B index=2".
                var previousArguments = startInfo.Arguments;
                var formatArguments = $"interface {protocolName} add dns {index}";
                for (var i = 0; i < servers.Count(); i++)
                {
                    // The same ProcessStartInfo is reused, so Arguments is overwritten on each
                    // pass rather than extended.
                    startInfo.Arguments = (i == 0) ? previousArguments + $" static {servers.ElementAt(i)} primary" : $"{formatArguments} {servers.ElementAt(i)} index={i + 1}";
                    _processExecuter.Execute(startInfo, false);
                }
            }
        }

        private static bool IsIpAddress(string server)
        {
            // A null entry counts as invalid instead of reaching TryParse.
            return server != null && IPAddress.TryParse(server, out _);
        }

        /// <summary>
        /// Returns false when the WMI call's result is above 1, or when anything throws. Results 0
        /// and 1 both go on to the hint restore and return true.
        /// </summary>
        private bool SetDnsServersWin32NetworkAdapterConfiguration(int index, InterfaceProtocolType protocol, IEnumerable<string> servers, string dhcpNetworkHint, bool retryInBackground)
        {
            try
            {
                using (var mo = _networkAdapterProvider.GetNetworkAdapterConfiguration(index))
                {
                    var result = SetDnsServerSearchOrder(mo, servers);
                    if (result > 1)
                    {
                        if (retryInBackground)
                        {
                            // SettingID is read here, before the using block disposes mo.
                            var settingId = mo["SettingID"] as string;
                            // The background job writes the list straight into the interface's
                            // registry keys and only retries the hint once, so it does not undo
                            // this method's false result.
                            ThreadPool.QueueUserWorkItem((o) => SetDnsServersOnProblematicInterface(protocol, settingId, dhcpNetworkHint, servers));
                        }

                        // Without background retry, a failed WMI call is only reported as false
                        // and nothing else is tried.
                        return false;
                    }
                    else if (result == 1) // Success
                    {
                        // Only a result of 1 restarts the adapter. A result of 0 skips the
                        // restart.
                        RestartInterface(mo);
                    }

                    // The configuration's SettingID is used as the interface GUID in the registry
                    // path.
                    RestoreDnsServersOnDhcpNetworkHint(protocol, mo["SettingID"] as string, dhcpNetworkHint, servers, retryInBackground);
                    return true;
                }
            }
            catch (Exception e)
            {
                _logger.Debug("Failed to set DNS servers", e);
            }

            return false;
        }

        /// <summary>
        /// Passes the result code through unchanged after logging it. The caller reads values above
        /// 1 as failure.
        /// </summary>
        private int SetDnsServerSearchOrder(ManagementObject mo, IEnumerable<string> servers)
        {
            var result = _managementObjectProvider.SetDnsServerSearchOrder(mo, servers);
            _logger.Debug($"=> Result of SetDNSServerSearchOrder: {result}");

            return result;
        }

        private void RestartInterface(ManagementObject mo)
        {
            try
            {
                _logger.Debug("=> Calling methods to restart interface ...");
                // Disable and Enable are methods of the adapter that the configuration belongs to.
                // They run in this order; if Disable throws, Enable is skipped and the adapter can
                // stay down.
                using var related = mo.GetRelated("Win32_NetworkAdapter");
                var adapter = related.OfType<ManagementObject>().First();
                adapter.InvokeMethod("Disable", null, null);
                adapter.InvokeMethod("Enable", null, null);
                _logger.Debug("=> Interface restart done");
            }
            catch (Exception e)
            {
                _logger.Debug("Failed to restart network interface", e);
            }
        }

        /// <summary>
        /// Shares its conditions with the netsh path. It runs only when a hint is given and the new
        /// list is empty or shares no address with the listeners. The hint write is then run inline
        /// or queued.
        /// </summary>
        private void RestoreDnsServersOnDhcpNetworkHint(InterfaceProtocolType protocol, string guid, string dhcpNetworkHint, IEnumerable<string> servers, bool retryInBackground)
        {
            try
            {
                if (dhcpNetworkHint.IsNotEmpty())
                {
                    _logger.Debug("Restore DNS servers on network hint config, so next time it will get it's original values");
                    var listeningAddresses = _configuration.ListeningAddresses(protocol);
                    if (servers.IsEmpty() || servers.IsNotIntersect(listeningAddresses))
                    {
                        if (retryInBackground)
                        {
                            ThreadPool.QueueUserWorkItem((o) =>
                                SetDnsServersOnDhcpNetworkHint(protocol, guid, dhcpNetworkHint, servers, _configuration.SetDnsServersOnDhcpNetworkHintRetries));
                        }
                        else
                        {
                            SetDnsServersOnDhcpNetworkHint(protocol, guid, dhcpNetworkHint, servers, _configuration.SetDnsServersOnDhcpNetworkHintRetries);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Debug("Failed to restore DNS servers on network hint config", e);
            }
        }

        /// <summary>
        /// Returns true only when a hint list is present, the servers are empty or hold no
        /// listening address, and the configuration lookup did not throw. A matching hint key does
        /// not have to exist or change.
        /// </summary>
        public bool SetDnsServersOnDhcpNetworkHintsIfNeeded(int index, InterfaceProtocolType protocol, IEnumerable<string> dhcpNetworkHint, IEnumerable<string> servers)
        {
            try
            {
                var listeningAddresses = _configuration.ListeningAddresses(protocol);
                if (dhcpNetworkHint.IsNotEmpty() && (servers.IsEmpty() || servers.IsNotIntersect(listeningAddresses)))
                {
                    using (var mo = _networkAdapterProvider.GetNetworkAdapterConfiguration(index))
                    {
                        SetDnsServersOnDhcpNetworkHints(protocol, mo["SettingID"] as string, dhcpNetworkHint, servers);
                    }

                    return true;
                }
            }
            catch (Exception e)
            {
                _logger.Debug("Failed to set DNS servers on DHCP network hint", e);
            }

            return false;
        }

        /// <summary>
        /// Updates each hint independently. A read or write failure on one hint is logged and the
        /// loop moves on to the next.
        /// </summary>
        private void SetDnsServersOnDhcpNetworkHints(InterfaceProtocolType protocol, string guid, IEnumerable<string> dhcpNetworkHint, IEnumerable<string> servers)
        {
            var listeningAddresses = _configuration.ListeningAddresses(protocol);
            foreach (var hint in dhcpNetworkHint)
            {
                string nameServer = null;
                // Path layout: the service path, the protocol's TCP name, then
                // Parameters\Interfaces\<guid>\<hint>.
                var keyPath = _windowsRegistry.RegistryServicePath + "\\" + protocol.ToTcpString() + "\\Parameters\\Interfaces\\" + guid + "\\" + hint;
                try
                {
                    nameServer = _windowsRegistry.GetString(keyPath, "NameServer", string.Empty, true);
                }
                catch (Exception e)
                {
                    _logger.Debug("Failed to get servers list from the windows registry", e);
                }

                // Only a hint whose stored NameServer, split on commas, names a listening or
                // loopback address is overwritten. Hints that point elsewhere keep their values.
                if (nameServer.IsNotEmpty())
                {
                    var nameServers = nameServer.ToList(',');
                    if (nameServers.IsIntersect(listeningAddresses) || nameServers.Contains(LoopbackIp.Ipv4) || nameServers.Contains(LoopbackIp.Ipv6Short) || nameServers.Contains(LoopbackIp.Ipv6Long))
                    {
                        try
                        {
                            // The servers are written as one comma-joined value, and a null or
                            // empty list clears the value to an empty string.
                            _windowsRegistry.SetString(keyPath, "NameServer", servers.IsNotEmpty() ? string.Join(",", servers) : string.Empty);
                        }
                        catch (Exception e)
                        {
                            _logger.Debug("Failed to set servers list from the windows registry", e);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes the list directly on the interface's own registry key, not on a hint subkey. This
        /// is the path used after the WMI call fails.
        /// </summary>
        public void SetDnsServersOnProblematicInterface(InterfaceProtocolType protocol, string guid, string hint, IEnumerable<string> servers)
        {
            try
            {
                var nameServer = servers.IsNotEmpty() ? string.Join(",", servers) : string.Empty;
                var keyPath = _windowsRegistry.RegistryServicePath + "\\" + protocol.ToTcpString() + "\\Parameters\\Interfaces\\" + guid;
                _windowsRegistry.SetString(keyPath, "NameServer", nameServer);

                // ProfileNameServer is cleared only when clearing NameServer and only if that
                // value already exists. It is never created.
                if (nameServer.IsEmpty() && _windowsRegistry.ExistsKey(keyPath, "ProfileNameServer"))
                {
                    _windowsRegistry.SetString(keyPath, "ProfileNameServer", nameServer);
                }
            }
            catch (Exception e)
            {
                _logger.Debug("Set DNS servers on problematic interface", e);
            }

            var listeningAddresses = _configuration.ListeningAddresses(protocol);
            // Unlike the other callers, the hint is rewritten here only for a non-empty list with
            // no listening address, and only one attempt is made.
            if (hint.IsNotEmpty() && servers.IsNotEmpty() && servers.IsNotIntersect(listeningAddresses))
            {
                SetDnsServersOnDhcpNetworkHint(protocol, guid, hint, servers, 1);
            }
        }

        /// <summary>
        /// Retries until the hint's NameServer value exists or the OS version reaches the
        /// configured threshold. The number of attempts is capped by retries.
        /// </summary>
        private void SetDnsServersOnDhcpNetworkHint(InterfaceProtocolType protocol, string guid, string hint, IEnumerable<string> servers, int retries)
        {
            var keyPath = _windowsRegistry.RegistryServicePath + "\\" + protocol.ToTcpString() + "\\Parameters\\Interfaces\\" + guid + "\\" + hint;
            var valueName = "NameServer";

            // With retries set to 3, there are attempts 1, 2 and 3, with a sleep before attempts 2
            // and 3. A retries value of 0 or 1 still gives one attempt because of the do-while.
            var retry = 1;
            do
            {
                if (retry > 1)
                {
                    Thread.Sleep(_configuration.SetDnsServersOnDhcpNetworkHintRetriesInterval);
                }

                try
                {
                    _logger.Debug($"Restoring DNS servers on network hint config from [{keyPath}\\{valueName}] (try {retry} of {retries}) ...");
                    // A missing value is treated as not yet written, so the loop waits and tries
                    // again.
                    if (_windowsRegistry.ExistsKey(keyPath, valueName))
                    {
                        var nameServers = _windowsRegistry.GetString(keyPath, valueName, string.Empty, false).ToList(',');
                        var listeningAddresses = _configuration.ListeningAddresses(protocol);
                        // Overwrites only when the current value names a listening or loopback
                        // address. Other values are left as they are, but the loop still ends.
                        if (nameServers.IsIntersect(listeningAddresses) || nameServers.Contains(LoopbackIp.Ipv4) || nameServers.Contains(LoopbackIp.Ipv6Short) || nameServers.Contains(LoopbackIp.Ipv6Long))
                        {
                            var nameServer = servers.IsNotEmpty() ? string.Join(",", servers) : string.Empty;
                            _windowsRegistry.SetString(keyPath, valueName, nameServer);
                        }

                        _logger.Debug($"Restored DNS servers on network hint config from [{keyPath}\\{valueName}] (try {retry} of {retries}) ...");
                        // Ends the loop as soon as the value exists, whether or not it was
                        // rewritten.
                        break;
                    }
                    else if (_environmentProvider.OSVersion.Version.EqualOrGreater(_configuration.NetworkHintNoSupportMinimumWindowsVersion))
                    {
                        // On Windows versions at or above the configured minimum, a missing value
                        // ends the loop at once instead of retrying.
                        _logger.Debug($"Restoring DNS servers on network hint config from [{keyPath}\\{valueName}], skipped due to Windows version {_configuration.NetworkHintNoSupportMinimumWindowsVersion} ...");
                        break;
                    }
                }
                catch (Exception e)
                {
                    // A thrown exception counts as a failed attempt and falls through to the next
                    // try.
                    _logger.Debug($"Failed to restore DNS servers on network hint config from [{keyPath}\\{valueName}] (try {retry} of {retries}) ...", e);
                }

                retry++;
            }
            while (retry <= retries);
        }
    }
}
