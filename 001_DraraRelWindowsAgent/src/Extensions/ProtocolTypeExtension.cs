/*
 * Gives upper-case labels for TCP and UDP socket protocol types. Any other ProtocolType keeps its
 * enum name, so Icmp stays "Icmp".
 */
using System.Net.Sockets;

namespace DraraRel.WindowsAgent.Extensions
{
    public static class ProtocolTypeExtension
    {
        public static string ToFriendlyString(this ProtocolType @this)
        {
            switch (@this)
            {
                case ProtocolType.Tcp:
                    return "TCP";
                case ProtocolType.Udp:
                    return "UDP";
                default:
                    return @this.ToString();
            }
        }
    }
}
