/*
 * Reads and writes DNS server lists per interface index and protocol. One write overload returns a
 * bool and by default retries in the background with no DHCP hint. Another writes using DHCP
 * network hints, and a third targets an interface by GUID and hint.
 */
using DraraRel.WindowsAgent.Networks.Interfaces;
using DraraRel.WindowsAgent.Routes;
using System.Collections.Generic;

namespace DraraRel.WindowsAgent.Dns
{
    public interface IDnsServersManager
    {
        IEnumerable<string> GetDnsServers(int index, InterfaceProtocolType protocol);
        void SetDnsServers(DefaultRouteInterfaceInfo routeInterface, IEnumerable<DefaultRouteInterfaceInfo> storedInterfaces, bool retryInBackground);
        bool SetDnsServers(int index, InterfaceProtocolType protocol, IEnumerable<string> servers, string dhcpNetworkHint = null, bool retryInBackground = true);
        bool SetDnsServersOnDhcpNetworkHintsIfNeeded(int index, InterfaceProtocolType protocol, IEnumerable<string> dhcpNetworkHint, IEnumerable<string> servers);
        void SetDnsServersOnProblematicInterface(InterfaceProtocolType protocol, string guid, string hint, IEnumerable<string> servers);
    }
}
