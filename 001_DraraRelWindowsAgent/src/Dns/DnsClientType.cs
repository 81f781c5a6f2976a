/*
 * Kinds of DNS client, with None as the zero default and NoAvailableServer as the last member.
 */
namespace DraraRel.WindowsAgent.Dns
{
    public enum DnsClientType
    {
        None = 0,
        DnsOverTls,
        Udp, 
        Tcp,
        Local,
        LocalIpv6,
        NoAvailableServer
    }
}
