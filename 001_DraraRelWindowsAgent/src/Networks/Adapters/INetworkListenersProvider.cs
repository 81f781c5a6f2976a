/*
 * Returns the active NetworkListeners for a single AddressFamily value.
 */
using System.Net.Sockets;

namespace DraraRel.WindowsAgent.Networks.Adapters
{
    public interface INetworkListenersProvider
    {
        NetworkListeners GetActiveNetworkListeners(AddressFamily ipVersion);
    }
}
