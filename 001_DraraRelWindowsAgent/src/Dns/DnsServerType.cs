/*
 * Holds the two DNS server assignment kinds, DHCP and Static, as string constants.
 */
namespace DraraRel.WindowsAgent.Dns
{
    public class DnsServerType
    {
        public const string DHCP = "DHCP";
        public const string Static = "Static";
    }
}
