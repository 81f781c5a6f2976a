/*
 * Pairs a DNS client with its server string and a reachable flag whose volatile backing field lets
 * threads see each other's writes.
 */
using ARSoft.Tools.Net.Dns;

namespace DraraRel.WindowsAgent.Dns 
{
    public class DnsClientWrapper
    {
        private volatile bool _isReachable;

        public DnsClientWrapper(IDnsClientBase client, string server)
        {
            Client = client;
            Server = server;
        }

        public IDnsClientBase Client { get; set; }
        public string Server { get; set; }

        public bool Reachable { get { return _isReachable; } set { _isReachable = value; } }
    }
}
