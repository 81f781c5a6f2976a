/*
 * Answers network questions for the agent. It picks the first configured listening address whose
 * port is free on both TCP and UDP, per protocol, by checking active listeners; flushes the
 * Windows DNS cache through ipconfig; classifies loopback and private IPv4 addresses; finds an
 * adapter's WMI configuration by interface index; and recognizes the loopback server strings.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.Sockets;
using DraraRel.WindowsAgent.Common.Dns;
using DraraRel.WindowsAgent.Common.Utils;
using DraraRel.WindowsAgent.Configurations;
using DraraRel.WindowsAgent.Networks.IpVersions;
using log4net;

namespace DraraRel.WindowsAgent.Networks.Adapters
{
    public class NetworkAdapterProvider : INetworkAdapterProvider
    {
        private readonly ILog _logger;
        private readonly IConfiguration _configuration;
        private readonly INetworkListenersProvider _networkListenersProvider;
        private readonly IManagementObjectProvider _managementObjectProvider;
        private readonly IProcessExecuter _processExecuter;
        private readonly IIpVersionDetector _ipVersionDetector;

        public NetworkAdapterProvider(ILog logger, IConfiguration configuration, INetworkListenersProvider networkListenersProvider,
            IManagementObjectProvider managementObjectProvider, IProcessExecuter processExecuter, IIpVersionDetector ipVersionDetector)
        {
            _logger = logger;
            _configuration = configuration;
            _networkListenersProvider = networkListenersProvider;
            _managementObjectProvider = managementObjectProvider;
            _processExecuter = processExecuter;
            _ipVersionDetector = ipVersionDetector;
        }

        /// <summary>
        /// The first configured IPv4 address whose port is free on both TCP and UDP, or empty.
        /// </summary>
        public string GetListeningAddress(int port)
        {
            var listeners = _networkListenersProvider.GetActiveNetworkListeners(AddressFamily.InterNetwork);
            // Configured addresses are tried in their configured order against one snapshot of the
            // active listeners.
            return GetListeningAddress(port, _configuration.ListeningAddresses, listeners, NetworkAddress.EmptyIpv4);
        }

        public string GetListeningAddressIpv6(int port)
        {
            // Without IPv6 support no listeners are queried and the empty string is returned, the
            // same result as when every address is taken.
            if (!_ipVersionDetector.IsSupportIpv6())
            {
                return string.Empty;
            }

            var listeners = _networkListenersProvider.GetActiveNetworkListeners(AddressFamily.InterNetworkV6);
            return GetListeningAddress(port, _configuration.ListeningAddressesIpv6, listeners, NetworkAddress.EmptyIpv6);
        }

        private string GetListeningAddress(int port, IEnumerable<string> addresses, NetworkListeners listeners, string emptyIp)
        {
            foreach (var address in addresses)
            {
                _logger.Info($"Testing if {address} is available to listen on both TCP and UDP {port} port ...");
                // TCP is checked first; an address rejected by either protocol is skipped, not
                // retried.
                if (IsListenerInUse(port, address, listeners.TcpListeners, emptyIp))
                {
                    _logger.Info($"TCP port {port} is unavailable for {address} (or in use by {emptyIp})");
                    continue;
                }

                if (IsListenerInUse(port, address, listeners.UdpListeners, emptyIp))
                {
                    _logger.Info($"UDP port {port} is unavailable for {address} (or in use by {emptyIp})");
                    continue;
                }

                _logger.Info($"{address} is available to listen on both TCP and UDP {port} port");
                return address;
            }

            // Empty string, not null, when no address is free or none is configured.
            return string.Empty;
        }

        public bool IsListenerInUse(int port, string listeningAddress, IEnumerable<IPEndPoint> listeners, string emptyIp)
        {
            // A listener blocks the candidate when its port matches and its address is either the
            // candidate or the emptyIp address, since a listener on the empty address holds the
            // port on every address. Matching is on address text, so the candidate must be written
            // the way IPAddress.ToString prints it.
            return listeners.Any(o => o.Port == port && (o.Address.ToString() == listeningAddress || o.Address.ToString() == emptyIp));
        }

        public void FlushDns()
        {
            try
            {
                // Failures to start or run the command are logged at Debug and not rethrown.
                _processExecuter.Execute(new ProcessStartInfo
                {
                    FileName = "ipconfig.exe",
                    Arguments = "/flushdns",
                    CreateNoWindow = true,
                    UseShellExecute = false
                }, true);
            }
            catch (Exception e)
            {
                _logger.Debug("Failed to flush DNS cache", e);
            }
        }

        /// <summary>
        /// Loopback and the private ranges 10/8, 172.16/12 and 192.168/16.
        /// </summary>
        public bool IsInternalIpAddress(IPAddress ip)
        {
            if (ip == null)
            {
                return false;
            }

            // Checked before the byte test so IPv6 loopback also counts; other IPv6 addresses fall
            // through and are rejected by the family test.
            if (IPAddress.IsLoopback(ip))
            {
                return true;
            }

            var bytes = ip.GetAddressBytes();
            return ip.AddressFamily == AddressFamily.InterNetwork &&
                   (bytes[0] == 10 || bytes[0] == 172 && bytes[1] >= 16 && bytes[1] < 32 || bytes[0] == 192 && bytes[1] == 168);
        }

        public ManagementObject GetNetworkAdapterConfiguration(int index)
        {
            // Returns the first WMI row whose InterfaceIndex equals index, or null when none does.
            return _managementObjectProvider.GetManagementObjects("Win32_NetworkAdapterConfiguration")
                .FirstOrDefault(o => Convert.ToInt32(o["InterfaceIndex"]) == index);
        }

        public bool IsLoopbackIp(string server)
        {
            // Exact string comparison against the three constants, so other spellings of a
            // loopback address are not recognized.
            return server == LoopbackIp.Ipv4 || server == LoopbackIp.Ipv6Short || server == LoopbackIp.Ipv6Long;
        }
    }
}
