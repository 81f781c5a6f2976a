/*
 * Thin wrappers over Ping.SendPingAsync for a host name or an IPAddress; the caller supplies and
 * disposes the Ping, and timeout is in milliseconds.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Threading.Tasks;

namespace DraraRel.WindowsAgent.Utils
{
    public class AddressPinger : IAddressPinger
    {
        public async Task<PingReply> PingAddress(Ping ping, string address, int timeout)
        {
            return await ping.SendPingAsync(address, timeout);
        }

        public async Task<PingReply> PingAddress(Ping ping, IPAddress address, int timeout)
        {
            return await ping.SendPingAsync(address, timeout);
        }

    }
}
