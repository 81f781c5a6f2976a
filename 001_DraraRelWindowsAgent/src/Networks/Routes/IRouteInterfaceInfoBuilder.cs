/*
 * Builds one DefaultRouteInterfaceInfo from a NetworkInterface, its index and IP protocol, given
 * an IDnsServersManager, the same manager type that INetworkInterfaceProvider.GetAllInterfacesInfo
 * takes.
 */
using DraraRel.WindowsAgent.Dns;
using DraraRel.WindowsAgent.Networks.Interfaces;
using DraraRel.WindowsAgent.Routes;
using System.Net.NetworkInformation;

namespace DraraRel.WindowsAgent.Networks.Routes
{
    public interface IRouteInterfaceInfoBuilder
    {
        DefaultRouteInterfaceInfo BuildDefaultRouteInterfaceInfo(NetworkInterface networkInterface,
            int index, InterfaceProtocolType protocol, IDnsServersManager dnsServersManager);
    }
}
