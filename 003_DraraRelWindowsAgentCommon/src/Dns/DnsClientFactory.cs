/*
 * Builds configured DNS clients for given upstream servers, passing the shared logger and the
 * inconclusive-resolution flag to each. The plain overloads chain from a host string to a parsed
 * IPAddress to a one-element server list, ending in a DnsClient on the default DNS port with the
 * chosen UDP, TCP and TCP-reuse switches; one overload takes an explicit port instead.
 * CreateOverTls builds a DNS-over-TLS client on the TLS port, where only TCP reuse is
 * configurable.
 */
using System.Collections.Generic;
using System.Net;
using ARSoft.Tools.Net.Dns;
using DraraRel.WindowsAgent.Common.Extensions;
using log4net;

namespace DraraRel.WindowsAgent.Common.Dns
{
    public class DnsClientFactory : IDnsClientFactory
    {
        private readonly ILog _logger;

        public DnsClientFactory(ILog logger)
        {
            _logger = logger;
        }

        public IDnsClientBase Create(string host, int port, int timeout, bool udpEnabled, bool tcpEnabled, bool reuseTcpEnabled, bool ignoreInconclusiveDNSResolution)
        {
            // IPAddress.Parse throws a FormatException for a host that is not a literal IP
            // address, so host names are not resolved here.
            var ipAdress = IPAddress.Parse(host);

            return new DnsClient(ipAdress, timeout, port, _logger, ignoreInconclusiveDNSResolution)
            {
                IsUdpEnabled = udpEnabled,
                IsTcpEnabled = tcpEnabled,
                IsReuseTcpEnabled = reuseTcpEnabled
            };
        }

        public IDnsClientBase Create(string host, int timeout, bool udpEnabled, bool tcpEnabled, bool reuseTcpEnabled, bool ignoreInconclusiveDNSResolution)
        {
            var server = IPAddress.Parse(host);

            return Create(server, timeout, udpEnabled, tcpEnabled, reuseTcpEnabled, ignoreInconclusiveDNSResolution);
        }

        public IDnsClientBase Create(IPAddress server, int timeout, bool udpEnabled, bool tcpEnabled, bool reuseTcpEnabled, bool ignoreInconclusiveDNSResolution)
        {
            return Create(new[] { server }, timeout, udpEnabled, tcpEnabled, reuseTcpEnabled, ignoreInconclusiveDNSResolution);
        }

        public IDnsClientBase Create(IEnumerable<IPAddress> servers, int timeout, bool udpEnabled, bool tcpEnabled, bool reuseTcpEnabled, bool ignoreInconclusiveDNSResolution)
        {
            return new DnsClient(servers, timeout, (int)DnsPort.Default, _logger, ignoreInconclusiveDNSResolution)
            {
                IsUdpEnabled = udpEnabled,
                IsTcpEnabled = tcpEnabled,
                IsReuseTcpEnabled = reuseTcpEnabled
            };
        }

        public IDnsClientBase CreateOverTls(TlsUpstreamServer server, int timeout, bool reuseTcpEnabled, bool ignoreInconclusiveDNSResolution)
        {
            return new DnsOverTlsClient(server, timeout, (int)DnsPort.Tls, _logger, ignoreInconclusiveDNSResolution)
            {
                IsReuseTcpEnabled = reuseTcpEnabled
            };
        }
    }
}
