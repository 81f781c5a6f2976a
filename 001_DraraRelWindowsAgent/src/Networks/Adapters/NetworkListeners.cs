/*
 * Carries the TCP and UDP listening endpoints found for one address family.
 */
using System.Collections.Generic;
using System.Net;

namespace DraraRel.WindowsAgent.Networks.Adapters
{
    public class NetworkListeners
    {
        public IEnumerable<IPEndPoint> TcpListeners { get; set; }
        public IEnumerable<IPEndPoint> UdpListeners { get; set; }
    }
}
