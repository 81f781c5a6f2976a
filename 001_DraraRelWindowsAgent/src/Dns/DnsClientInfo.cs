/*
 * Pairs a DNS client object with the kind of transport it uses.
 */
using ARSoft.Tools.Net.Dns;

namespace DraraRel.WindowsAgent.Dns
{
    public class DnsClientInfo
    {
        public IDnsClientBase LocalClient { get; set; }

        public DnsClientType DnsClientType { get; set; }
    }
}
