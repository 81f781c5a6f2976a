/*
 * Takes a snapshot of the machine's active TCP and UDP listeners and keeps only those whose
 * address family matches the requested one.
 */
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace DraraRel.WindowsAgent.Networks.Adapters
{
    public class NetworkListenersProvider : INetworkListenersProvider
    {
        public NetworkListeners GetActiveNetworkListeners(AddressFamily ipVersion)
        {
            var networkProperties = IPGlobalProperties.GetIPGlobalProperties();

            return new NetworkListeners
            {
                TcpListeners = networkProperties.GetActiveTcpListeners().Where(o => o.AddressFamily == ipVersion),
                UdpListeners = networkProperties.GetActiveUdpListeners().Where(o => o.AddressFamily == ipVersion)
            };
        }
    }
}
