/*
 * Decides which IP version is used upstream and remembers the last decision. The requested version
 * comes from configuration, unless the registry holds a value that passes IsValidIpVersion. Detect
 * then checks that version against the OS version. In dual mode it also checks whether any
 * configured IPv6 DNS server answers a ping. IsReachableIpv6 and Validate do this probing and
 * retry each address up to the configured count.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using DraraRel.WindowsAgent.Common.Extensions;
using DraraRel.WindowsAgent.Common.WindowsRegistries;
using DraraRel.WindowsAgent.Configurations;
using DraraRel.WindowsAgent.Extensions;
using DraraRel.WindowsAgent.Utils;
using log4net;
using DraraRel.WindowsAgent.Common.Windows;

namespace DraraRel.WindowsAgent.Networks.IpVersions
{
    public class IpVersionDetector : IIpVersionDetector
    {
        private readonly ILog _logger;
        private readonly IConfiguration _configuration;
        private readonly IWindowsRegistry _windowsRegistry;
        private readonly IEnvironmentProvider _environmentProvider;
        private readonly IAddressPinger _addressPinger;

        public IpVersionDetector(
            ILog logger, 
            IConfiguration configuration, 
            IWindowsRegistry windowsRegistry,
            IEnvironmentProvider environmentProvider,
            IAddressPinger addressPinger)
        {
            _logger = logger;
            _configuration = configuration;
            _windowsRegistry = windowsRegistry;
            _environmentProvider = environmentProvider;
            _addressPinger = addressPinger;
        }

        public string LastDetectedIpVersion { get; private set; }

        /// <summary>
        /// Dual becomes ipv6 only when the OS supports IPv6 and some IPv6 DNS server replies;
        /// otherwise it becomes ipv4. A requested ipv6 on an unsupported OS becomes an empty
        /// string, and any other value is returned unchanged.
        /// </summary>
        public string Detect()
        {
            var version = GetIpVersion();
            if (version == IpVersion.Dual)
            {
                version = IsSupportIpv6() && IsReachableIpv6()
                    ? IpVersion.Ipv6
                    : IpVersion.Ipv4;
                if (version == IpVersion.Ipv4)
                {
                    _logger.Debug("IPv6 is not available, switching to IPv4 ...");
                }
            }
            else if (version == IpVersion.Ipv6 && !IsSupportIpv6())
            {
                _logger.Debug($"Windows build {_environmentProvider.OSVersion.Version} doesn't support IPv6");
                version = string.Empty;
            }

            // The result is stored on every call, including when it is the empty string.
            LastDetectedIpVersion = version;
            return version;
        }

        private string GetIpVersion()
        {
            var version = _configuration.UpstreamIpVersion;
            var registryIpVersion = _windowsRegistry.GetKeyValue("UpstreamIpVersion", false);
            if (registryIpVersion.IsValidIpVersion())
            {
                // The registry value is lower-cased so that it compares against the lower-case
                // constants used in Detect.
                version = registryIpVersion.ToLower();
                _logger.Debug("Custom UpstreamIpVersion found in registry, processing value: " + registryIpVersion);
            }
            else
            {
                _logger.Debug("Configured UpstreamIpVersion value: " + version);
            }

            return version;
        }

        public bool IsSupportIpv6()
        {
            return _environmentProvider.OSVersion.Version.EqualOrGreater(_configuration.Ipv6SupportMinimumWindowsVersion);
        }

        private bool IsReachableIpv6()
        {
            var isReachable = false;
            try
            {
                using(var ping = new Ping())
                {
                    // One Ping instance serves every address. Any stops at the first address that
                    // replies, and .Result blocks the calling thread until each Validate task
                    // completes.
                    isReachable = _configuration.NormalDnsServersIpv6.Any(o => Validate(ping, o).Result);
                    if (isReachable)
                    {
                        _logger.Debug("IPv6 is reachable");
                    }
                    else
                    {
                        _logger.Debug("IPv6 is not reachable");
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Debug("Failed to validate IPv6 reachability", ex);
            }

            return isReachable;
        }

        /// <summary>
        /// The do-while always makes at least one attempt. With PingIpAddressRetries set to 3,
        /// attempts run at counter 1, 2 and 3 and stop when counter reaches 4; a setting of 0 or 1
        /// still gives one attempt.
        /// </summary>
        private async Task<bool> Validate(Ping ping, IPAddress address)
        {
            var counter = 1;
            var isValid = false;
            do
            {
                try
                {
                    // A null reply, a non-success status or any exception from the pinger counts
                    // as a failed attempt, and the loop tries again.
                    var reply = await _addressPinger.PingAddress(ping, address, _configuration.PingIpAddressTimeout);
                    isValid = reply != null && reply.Status == IPStatus.Success;
                }
                catch
                {
                }

                counter++;
            } while (!isValid && counter <= _configuration.PingIpAddressRetries);

            if (isValid)
            {
                _logger.Debug($"Successfully reached address {address}");
            }
            else
            {
                _logger.Debug($"Failed to reach address {address}");
            }

            return isValid;
        }
    }
}
