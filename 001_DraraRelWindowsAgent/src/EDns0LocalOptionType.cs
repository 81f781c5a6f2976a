/*
 * EDNS0 option codes for client, network and agent-state details. All fall within the 65001–65534
 * range set aside for local or experimental options, and the ushort base matches the 16-bit option
 * code field.
 */
namespace DraraRel.WindowsAgent
{
	enum EDns0LocalOptionType : ushort
	{
		Guid = 65002,
		Username = 65003,
		Domain = 65004,
		IpV4Address = 65005,
		IpV6Address=65006,
		HostName = 65007,
		OsVersion = 65008,
		OsName = 65009,
		ClientType = 65010,
		ClientVersion = 65011,
		ClientId = 65012,
		ClientMac = 65013,
		UserId = 65014,

		DefaultRouteInterface = 65501,
		IpV4DnsServers = 65502,
		IpV6DnsServers=65503,
		DefaultRouteInterfaceIpV4Address=65504,
		DefaultRouteInterfaceIpV6Address=65505,
		DefaultRouteInterfaceDhcpNetworkHint=65506,
		DefaultRouteInterfaceName=65507,

		LastApiSync=65530,
		LocalDomains=65531,
		AvailableDnsClientType=65532,
		LoggedInUserSessionId=65533
	}
}
