/*
 * Standard DNS ports: 53 for plain DNS and 853 for DNS over TLS.
 */
namespace DraraRel.WindowsAgent.Common.Dns
{
    public enum DnsPort
    {
        Default = 53,
        Tls = 853
    }
}
