/*
 * Pairs a running ARSoft DnsServer with the IP address and protocol family it serves on. All three
 * values are set once in the constructor and are read-only.
 */
using ARSoft.Tools.Net.Dns;
using DraraRel.WindowsAgent.Networks.Interfaces;
using System.Net;

namespace DraraRel.WindowsAgent.Dns
{
    public class ListeningDnsServer
    {
        public ListeningDnsServer(InterfaceProtocolType protocol, IPAddress address, DnsServer server)
        {
            Protocol = protocol;
            Address = address;
            Server = server;
        }

        public InterfaceProtocolType Protocol { get; }
        public IPAddress Address { get; }
        public DnsServer Server { get; }
    }
}
