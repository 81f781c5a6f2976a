/*
 * Numbers the DNS transports, using ushort so each value fits in two bytes.
 */
namespace DraraRel.WindowsAgent
{
	enum DnsClientType : ushort
	{
		DnsOverTls = 1,
		Udp = 2,
		Tcp = 3,
		Local = 4,
		LocalIpv6 = 5
	}
}
