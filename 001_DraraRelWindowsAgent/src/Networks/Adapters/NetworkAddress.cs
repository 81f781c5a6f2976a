/*
 * Holds the all-zero IPv4 and IPv6 address strings as constants.
 */
namespace DraraRel.WindowsAgent.Networks.Adapters
{
    public class NetworkAddress
    {
        public const string EmptyIpv4 = "0.0.0.0";
        public const string EmptyIpv6 = "::";
    }
}
