using ARSoft.Tools.Net.Dns;

namespace DraraRel.WindowsAgent.LocalDomains
{
    /// <summary>
    /// The client that resolves a group of local domains; Fake marks the dashboard's resolvers as
    /// opposed to an adapter's own servers.
    /// </summary>
    public class LocalDomainsDnsClientWrapper
    {
        public LocalDomainsDnsClientWrapper(IDnsClientBase client, string servers, bool fake)
        {
            Client = client;
            Servers = servers;
            Fake = fake;
        }

        public IDnsClientBase Client { get; }

        public string Servers { get; }

        public bool Fake { get; }
    }
}
