/*
 * Holds the raw byte forms of a requester's IPv4, IPv6 and MAC addresses as settable sequences.
 */
using System.Collections.Generic;

namespace DraraRel.WindowsAgent.Dns
{
    public class RequesterAddresses
    {
        public IEnumerable<byte> Ipv4Address { get; set; }
        public IEnumerable<byte> Ipv6Address { get; set; }
        public IEnumerable<byte> MacAddress { get; set; }
    }
}
