/*
 * Takes a snapshot of the machine's active TCP and UDP listeners and keeps only those whose
 * endpoint matches the requested address family, such as InterNetwork or InterNetworkV6.
 */
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace DraraRel.WindowsAgent.Networks.Adapters
{
    public class NetworkListerersProvider : INetworkListerersProvider
    {
        public NetworkListeners GetActiveNetworkListerers(AddressFamily ipVersion)
        {
            var properties = IPGlobalProperties.GetIPGlobalProperties();
            // The listener arrays are read now, but the Where filters run lazily each time a
            // sequence is enumerated.
            return new NetworkListeners
            {
                TcpListeners = properties.GetActiveTcpListeners().Where(o => o.AddressFamily == ipVersion),
                UdpListeners = properties.GetActiveUdpListeners().Where(o => o.AddressFamily == ipVersion)
            };
        }
    }
}
