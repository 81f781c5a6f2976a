/*
 * Adapter-level network helpers: per-port listening address lookup for IPv4 and IPv6, a
 * listener-in-use test, a DNS flush, IP address checks, and access to a WMI ManagementObject
 * adapter configuration by index.
 */
using System.Collections.Generic;
using System.Management;
using System.Net;

namespace DraraRel.WindowsAgent.Networks.Adapters
{
    public interface INetworkAdapterProvider
    {
        string GetListeningAddress(int port);

        string GetListeningAddressIpv6(int port);

        bool IsListenerInUse(int port, string listeningAddress, IEnumerable<IPEndPoint> listeners, string emptyIp);

        void FlushDns();

        bool IsInternalIpAddress(IPAddress ip);

        ManagementObject GetNetworkAdapterConfiguration(int index);

        bool IsLoopbackIp(string server);
    }
}
