/*
 * Identifies IPv4 and IPv6 by the fixed numeric values 2 and 23.
 */
namespace DraraRel.WindowsAgent
{
	enum InterfaceProtocol
	{
		Ipv4 = 2,
		Ipv6 = 23,
	}
}
