/*
 * Looks up a NetworkInterface by index and protocol, and lists DefaultRouteInterfaceInfo for all
 * interfaces, given an IDnsServersManager.
 */
using DraraRel.WindowsAgent.Dns;
using DraraRel.WindowsAgent.Routes;
using System.Collections.Generic;
using System.Net.NetworkInformation;

namespace DraraRel.WindowsAgent.Networks.Interfaces
{
    public interface INetworkInterfaceProvider
    {
        NetworkInterface GetNetworkInterface(int index, InterfaceProtocolType protocol);

        IEnumerable<DefaultRouteInterfaceInfo> GetAllInterfacesInfo(IDnsServersManager dnsServersManager);
    }
}
