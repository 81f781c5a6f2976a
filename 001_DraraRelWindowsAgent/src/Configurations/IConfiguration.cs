/*
 * Declares the read-only settings that the agent's components consume. The Configuration class
 * resolves them from appSettings and from environment defaults on each read.
 */
using System;
using System.Collections.Generic;
using System.Net;
using ARSoft.Tools.Net.Dns;

namespace DraraRel.WindowsAgent.Configurations
{
    /// <summary>
    /// The agent's settings. Intervals are in seconds and timeouts in milliseconds unless a name
    /// says otherwise.
    /// </summary>
    public interface IConfiguration
    {
        /// <summary>
        /// These identity and environment members come from the base configuration; Environment and
        /// IsWhiteLabel together select the default environment block.
        /// </summary>
        string ApiUrl { get; }
        bool IsWhiteLabel { get; }
        string ServiceName { get; }
        string WindowsHKLMRegistryKey { get; }
        string Environment { get; }
        Version Version { get; }

        IEnumerable<string> CertificateIssuer { get; }
        IEnumerable<string> PgpPublicKeys { get; }
        /// <summary>
        /// These fall back to the environment's lists when their own settings are empty.
        /// </summary>
        IEnumerable<IPAddress> NormalDnsServers { get; }
        IEnumerable<IPAddress> NormalDnsServersIpv6 { get; }
        IEnumerable<TlsUpstreamServer> TlsDnsServers { get; }
        IEnumerable<string> ListeningAddresses { get; }
        IEnumerable<string> ListeningAddressesIpv6 { get; }
        IEnumerable<string> LocalDomains { get; }
        IEnumerable<string> LocalDomainsIpv6 { get; }
        IEnumerable<string> IgnoreVpnInterfacesNames { get; }
        IEnumerable<string> IgnoreVpnInterfacesDescriptions { get; }
        IPAddress FakeIpv4Address { get; }

        string TrayIconDomainName { get; }
        /// <summary>
        /// DnsServersPinger sends its TXT probe for this name, so DomainName.Parse must accept it.
        /// </summary>
        string PingDnsRequest { get; }
        string UpstreamIpVersion { get; }
        string DiagnosticsFileName { get; }
        string DiagnosticsFileUrl { get; }
        string HostNetworkServiceName { get; }
        string SharedAccessServiceName { get; }

        bool FailOpenEnabled { get; }
        bool IgnoreInconclusiveDNSResolution { get; }
        bool RenewOnUpdateHostFailure { get; }
        bool RestartOnUpdateHostFailure { get; }
        Version Ipv6SupportMinimumWindowsVersion { get; }
        Version NetworkHintNoSupportMinimumWindowsVersion { get; }

        int ApiRequestFailuresLimit { get; }
        /// <summary>
        /// DnsProxy re-probes the upstreams each time this many unresolved queries accumulate.
        /// </summary>
        int ResolveFailuresLimit { get; }
        int FailOpenInterval { get; }
        int DelayBetweenApiRequests { get; }
        int DownloadDiagnosticsFileRetries { get; }
        /// <summary>
        /// DnsServersPinger splits this budget evenly across the servers of each transport.
        /// </summary>
        int DnsQueryTimeout { get; }
        int ServiceWaitForStatusTimeout { get; }
        int InterfaceChangeInterval { get; }
        /// <summary>
        /// Drives the reachability timer in DnsServersPinger, which runs a full ping cycle on every
        /// tick.
        /// </summary>
        int PingDnsServersInterval { get; }
        int PingDnsServersRetries { get; }
        int PingDnsServersRetriesInterval { get; }
        int PingIpAddressRetries { get; }
        int PingIpAddressTimeout { get; }
        int PingLocalResolverTimeout { get; }
        int UpdateHostFailuresCount { get; }
        int UpdateHostInfoRetriesInterval { get; }
        int RestoreSettingsRetries { get; }
        int RestoreSettingsRetriesInterval { get; }
        int RestoreSettingsFromBackupRetries { get; }
        int RestoreSettingsFromBackupRetriesInterval { get; }
        int SetDnsServersOnDhcpNetworkHintRetries { get; }
        int SetDnsServersOnDhcpNetworkHintRetriesInterval { get; }
        /// <summary>
        /// Scaled to milliseconds for AutoUpdateRunner's timer, so it must be positive.
        /// </summary>
        int AutoUpdateInterval { get; }
        int LocalDomainsSyncInterval { get; }
    }
}
