/*
 * Treats the network as available when one ping to the first configured normal DNS server, within
 * the configured timeout, returns Success. Any other status, a null reply or an exception while
 * pinging gives false and a debug log entry.
 */
using DraraRel.WindowsAgent.Configurations;
using log4net;
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using Unity;

namespace DraraRel.WindowsAgent.Utils
{
    public class NetworkAvailabilityChecker : INetworkAvailabilityChecker
    {
        private readonly ILog _logger;
        private readonly IConfiguration _configuration;
        private readonly IAddressPinger _addressPinger;

        public NetworkAvailabilityChecker([Dependency]ILog logger, IConfiguration configuration, IAddressPinger addressPinger)
        {
            _logger = logger;
            _configuration = configuration;
            _addressPinger = addressPinger;
        }

        public async Task<bool> Available()
        {
            var networkAvailable = false;
            // First throws on an empty NormalDnsServers list, and this line sits outside the try,
            // so that exception reaches the caller instead of giving false.
            IPAddress pingAddress = _configuration.NormalDnsServers.First();
            try
            {
                using (var ping = new Ping())
                {
                    var result = await _addressPinger.PingAddress(ping, pingAddress, _configuration.PingIpAddressTimeout);
                    // A timeout or unreachable host comes back as a reply with a non-Success
                    // status, not as an exception.
                    networkAvailable = (result != null && result.Status == IPStatus.Success);
                }
            }
            catch (Exception ex)
            {
                _logger.Debug($"Error while checking network availability, address {pingAddress}, timeout {_configuration.PingIpAddressTimeout}", ex);
            }

            if (networkAvailable == false)
            {
                _logger.Debug($"Network isn't available, address {pingAddress}, timeout {_configuration.PingIpAddressTimeout}");
            }

            return networkAvailable;
        }
    }
}
