/*
 * Gives names to EDNS(0) option codes; every value falls within 0xFDE9–0xFFFE (65001–65534), the
 * block RFC 6891 sets aside for local or experimental use.
 */
namespace DraraRel.WindowsAgent.Dns.Edns0
{
    /// <summary>
    /// Local-Use EDNS(0) Options.
    /// // https://tools.ietf.org/html/rfc6891  
    /// </summary>
    public enum EDns0LocalOptionType : int
    {
        /// <summary>
        /// Values from here through UserId run without gaps, from 0xFDEA (65002) up to 0xFDF6
        /// (65014); later members use scattered codes, so a new member needs a code not already
        /// taken.
        /// </summary>
        Guid                           = 0xFDEA,
        Username                       = 0xFDEB,
        Domain                         = 0xFDEC,
        IpV4Address                    = 0xFDED,
        IpV6Address                    = 0xFDEE,
        HostName                       = 0xFDEF,
        OsVersion                      = 0xFDF0,
        OsName                         = 0xFDF1,
        ClientType                     = 0xFDF2,
        ClientVersion                  = 0xFDF3,
        ClientId                       = 0xFDF4,
        ClientMac                      = 0xFDF5,
        UserId                         = 0xFDF6,
        /// <summary>
        /// The enum's underlying type is int, but an EDNS option code is 16 bits on the wire, so
        /// any new value must stay at or below 0xFFFF.
        /// </summary>
        URLFilteringEDNS               = 0xFF35,
        URLFilteringEDNSResponse       = 0xFF79,
        DefaultRouteInterface          = 0xFFDD,
        IpV4DnsServers                 = 0xFFDE,
        IpV6DnsServers                 = 0xFFDF,
        DefaultRouteInterfaceIpV4Address  = 0xFFE0,
        DefaultRouteInterfaceIpV6Address  = 0xFFE1,
        DefaultRouteInterfaceDhcpNetworkHint = 0xFFE2,
        DefaultRouteInterfaceName     = 0xFFE3,
        LastApiSync = 0xFFFA,
        LocalDomains                   = 0xFFFB,
        AvailableDnsClientType        = 0xFFFC,
        LoggedInUserSessionId          = 0xFFFD,
    }
}
