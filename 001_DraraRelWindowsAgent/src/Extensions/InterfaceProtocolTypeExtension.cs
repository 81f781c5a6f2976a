/*
 * Maps IPv4 or IPv6 to the name used in each of several contexts: a display label, a TCP/IP stack
 * name and two DHCP-related names. Each method handles only Ipv4 and Ipv6. Any other value falls
 * back to the enum's own name, so an unexpected value produces a string rather than an error.
 */
using DraraRel.WindowsAgent.Networks.Interfaces;

namespace DraraRel.WindowsAgent.Extensions
{
    public static class InterfaceProtocolTypeExtension
    {
        public static string ToIpString(this InterfaceProtocolType @this)
        {
            switch (@this)
            {
                case InterfaceProtocolType.Ipv4:
                    return "IPv4";
                case InterfaceProtocolType.Ipv6:
                    return "IPv6";
                default:
                    return @this.ToString();
            }
        }

        /// <summary>
        /// "Tcpip" and "Tcpip6" match the names of the Windows IPv4 and IPv6 TCP/IP stack services.
        /// </summary>
        public static string ToTcpString(this InterfaceProtocolType @this)
        {
            switch (@this)
            {
                case InterfaceProtocolType.Ipv4:
                    return "Tcpip";
                case InterfaceProtocolType.Ipv6:
                    return "Tcpip6";
                default:
                    return @this.ToString();
            }
        }

        /// <summary>
        /// The IPv6 names are not built from the IPv4 ones: this method uses "DhcpV6" while the
        /// next uses "Dhcpv6", so each string is spelled out in full.
        /// </summary>
        public static string ToDhcpHintString(this InterfaceProtocolType @this)
        {
            switch (@this)
            {
                case InterfaceProtocolType.Ipv4:
                    return "DhcpNetworkHint";
                case InterfaceProtocolType.Ipv6:
                    return "DhcpV6NetworkHint";
                default:
                    return @this.ToString();
            }
        }

        public static string ToDhcpInterfaceOptionsString(this InterfaceProtocolType @this)
        {
            switch (@this)
            {
                case InterfaceProtocolType.Ipv4:
                    return "DhcpInterfaceOptions";
                case InterfaceProtocolType.Ipv6:
                    return "Dhcpv6InterfaceOptions";
                default:
                    return @this.ToString();
            }
        }
    }
}
