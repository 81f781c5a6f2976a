/*
 * Contract for listing the active TCP and UDP listeners of one address family.
 */
using System.Net.Sockets;

namespace DraraRel.WindowsAgent.Networks.Adapters
{
    public interface INetworkListerersProvider
    {
        NetworkListeners GetActiveNetworkListerers(AddressFamily ipVersion);
    }
}
