/*
 * Creates DNS clients for a host name (with or without a port), a single address, a list of
 * addresses, or a TLS upstream server. The plain overloads pick UDP, TCP and TCP reuse by flags,
 * while the TLS overload keeps only the reuse flag. Every overload takes a timeout and an
 * inconclusive-resolution flag.
 */
using ARSoft.Tools.Net.Dns;
using System.Collections.Generic;
using System.Net;

namespace DraraRel.WindowsAgent.Common.Dns
{
    public interface IDnsClientFactory
    {
        IDnsClientBase Create(string host, int port, int timeout, bool udpEnabled, bool tcpEnabled, bool reuseTcpEnabled, bool ignoreInconclusiveDNSResolution);
        IDnsClientBase Create(string host, int timeout, bool udpEnabled, bool tcpEnabled, bool reuseTcpEnabled, bool ignoreInconclusiveDNSResolution);
        IDnsClientBase Create(IPAddress server, int timeout, bool udpEnabled, bool tcpEnabled, bool reuseTcpEnabled, bool ignoreInconclusiveDNSResolution);
        IDnsClientBase Create(IEnumerable<IPAddress> servers, int timeout, bool udpEnabled, bool tcpEnabled, bool reuseTcpEnabled, bool ignoreInconclusiveDNSResolution);
        IDnsClientBase CreateOverTls(TlsUpstreamServer server, int timeout, bool reuseTcpEnabled, bool ignoreInconclusiveDNSResolution);
    }
}
