/*
 * Picks a local address for a service port by checking configured candidate addresses, in priority
 * order, against the machine's active TCP and UDP listeners, with separate IPv4 and IPv6 variants.
 * Each lookup reads its candidate list from Config and takes one snapshot of the listeners per
 * call, so a port bound after that snapshot is not seen. The class can also flush the DNS cache
 * through ipconfig.exe and classify an address as internal by its leading bytes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using DraraRel.WindowsAgent.Utils;
using log4net;

namespace DraraRel.WindowsAgent.Utils {
    static class Net {
        private static readonly ILog Logger;

        /// <summary>
        /// If the logger cannot be obtained, the type initializer fails and every later use of Net
        /// throws TypeInitializationException.
        /// </summary>
        static Net() {
            try {
                Logger = LogManager.GetLogger(typeof (Net));
            }
            catch (Exception ex) {
                throw new Exception("Cannot initialize logger");
            }
        }

        /// <summary>
        ///     Given a UDP/TCP port, and DraraRel upstream IP addresses,
        ///     returns the highest priority IP address we can listen on
        ///     If all are unavailable, returns an empty string
        /// </summary>
        public static string GetListeningAddress(int port)
        {
            List<string> ips = Config.ListeningAddresses;

            IPGlobalProperties properties = IPGlobalProperties.GetIPGlobalProperties();

            string listeningAddress = string.Empty;

            // Only IPv4 listeners are kept, so an IPv6 listener on the same port does not rule out
            // an IPv4 candidate.
            IPEndPoint[] tcpEndPoints = properties.GetActiveTcpListeners().Where(f => f.AddressFamily == AddressFamily.InterNetwork).ToArray();
            IPEndPoint[] udpEndPoints = properties.GetActiveUdpListeners().Where(f => f.AddressFamily == AddressFamily.InterNetwork).ToArray();
            foreach (string ip in ips)
            {
                Logger.Info(string.Format("Testing if {0} is available to listen on both TCP and UDP {1} port ...", ip, port));
                if (tcpEndPoints.Any(t => t.Port == port && (t.Address.ToString() == ip || t.Address.ToString() == "0.0.0.0")))
                {
                    Logger.Info(string.Format("TCP port {0} is unavailable for {1} (or in use by {2})", port, ip, "0.0.0.0"));
                    continue;
                }
                if (udpEndPoints.Any(u => u.Port == port && (u.Address.ToString() == ip || u.Address.ToString() == "0.0.0.0")))
                {
                    Logger.Info(string.Format("UDP port {0} is unavailable for {1} (or in use by in {2})", port, ip, "0.0.0.0"));
                    continue;
                }
                listeningAddress = ip;
                Logger.Info(string.Format("{0} is available to listen on both TCP and UDP {1} port", ip, port));
                break;
            }
            return listeningAddress;
        }

        public static string GetListeningAddressIpv6(int port)
        {
            // Below the configured minimum Windows version, the method returns without querying
            // listeners.
            if (Environment.OSVersion.Version < Config.Ipv6SupportMinimumWindowsVersion)
            {
                return string.Empty;
            }

            List<string> ips = Config.ListeningAddressesIpv6;

            IPGlobalProperties properties = IPGlobalProperties.GetIPGlobalProperties();

            string listeningAddress = string.Empty;

            IPEndPoint[] tcpEndPoints = properties.GetActiveTcpListeners().Where(f => f.AddressFamily == AddressFamily.InterNetworkV6).ToArray();
            IPEndPoint[] udpEndPoints = properties.GetActiveUdpListeners().Where(f => f.AddressFamily == AddressFamily.InterNetworkV6).ToArray();
            foreach (string ip in ips)
            {
                Logger.Info(string.Format("Testing if {0} is available to listen on both TCP and UDP {1} port ...", ip, port));
                if (tcpEndPoints.Any(t => t.Port == port && (t.Address.ToString() == ip || t.Address.ToString() == "::")))
                {
                    Logger.Info(string.Format("TCP port {0} is unavailable for {1} (or in use by {2})", port, ip, "::"));
                    continue;
                }
                if (udpEndPoints.Any(u => u.Port == port && (u.Address.ToString() == ip || u.Address.ToString() == "::")))
                {
                    Logger.Info(string.Format("UDP port {0} is unavailable for {1} (or in use by in {2})", port, ip, "::"));
                    continue;
                }
                listeningAddress = ip;
                Logger.Info(string.Format("{0} is available to listen on both TCP and UDP {1} port", ip, port));
                break;
            }
            return listeningAddress;
        }

        /// <summary>
        ///     Uses ipconfig.exe to flush the machine's DNS cache
        /// </summary>
        public static void FlushDns() {
            try {
                // The handle is disposed right after starting, so the call does not wait for
                // ipconfig to finish. Errors from starting the process are discarded.
                Process.Start(new ProcessStartInfo {
                    FileName = "ipconfig.exe",
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    Arguments = "/flushdns"
                })?.Dispose();
            }
            catch (Exception) {}
        }

        /// <summary>
        ///     Returns true if the supplied IP address is internal (aka private) to the network
        /// </summary>
        public static bool IpAddressIsInternal(IPAddress ip) {
            if (ip == null) {
                return false;
            }
            // IPv6 loopback is matched by its text form before the byte checks.
            if (ip.ToString() == "::1") {
                return true;
            }
            var bytes = ip.GetAddressBytes();
            switch (bytes[0]) {
                case 10:
                case 127:
                    return true;
                case 172:
                    return bytes[1] >= 16 && bytes[1] < 32;
                case 192:
                    return bytes[1] == 168;
                default:
                    return false;
            }
        }
    }
}
