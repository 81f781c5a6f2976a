/*
 * Pings an address, given as a string or an IPAddress, with a caller-supplied Ping and timeout,
 * and returns the PingReply asynchronously.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Threading.Tasks;

namespace DraraRel.WindowsAgent.Utils
{
    public interface IAddressPinger
    {
        Task<PingReply> PingAddress(Ping ping, string address, int timeout);

        Task<PingReply> PingAddress(Ping ping, IPAddress address, int timeout);
    }
}
