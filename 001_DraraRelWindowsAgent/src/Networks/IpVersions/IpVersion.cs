/*
 * Defines the IP version strings; Dual names the combined IPv6-IPv4 mode.
 */
namespace DraraRel.WindowsAgent.Networks.IpVersions
{
    public class IpVersion
    {
        public const string Ipv4 = "ipv4";
        public const string Ipv6 = "ipv6";
        public const string Dual = "ipv6-ipv4";
    }
}
