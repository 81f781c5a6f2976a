/*
 * Maps each DNS client type to a readable label such as "DNS over TLS".
 */
using DraraRel.WindowsAgent.Dns;

namespace DraraRel.WindowsAgent.Extensions
{
    public static class DnsClientTypeExtension
    {
        public static string ToFriendlyString(this DnsClientType @this)
        {
            switch (@this)
            {
                case DnsClientType.DnsOverTls:
                    return "DNS over TLS";
                case DnsClientType.Udp:
                    return "UDP";
                case DnsClientType.Tcp:
                    return "TCP";
                case DnsClientType.Local:
                    return "Local";
                default:
                    // Other values, such as None, fall back to the enum's own name.
                    return @this.ToString();
            }
        }
    }
}
