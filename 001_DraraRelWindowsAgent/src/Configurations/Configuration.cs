/*
 * Maps appSettings strings to typed values on every property read, with nothing cached in this
 * class, so an edited setting is seen on the next access. Environment defaults come from the
 * Environments table, indexed by environment and white-label flag. The DNS server lists and the
 * TLS servers fall back to that table only when their own settings are empty. Helpers at the
 * bottom split comma lists, convert numbers through TryTo and parse addresses, so a malformed
 * address or version surfaces as an exception from the property that reads it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using ARSoft.Tools.Net.Dns;
using DraraRel.WindowsAgent.Common.Configurations;
using DraraRel.WindowsAgent.Common.Extensions;
using DraraRel.WindowsAgent.Configurations.TlsDnsServersConfiguration;

namespace DraraRel.WindowsAgent.Configurations
{
    /// <summary>
    /// Reads the agent's appSettings. The upstream resolvers come from the active environment block
    /// unless the NormalDnsServers(Ipv6) settings or the tlsDnsServers section name others (the API
    /// URL likewise, in ConfigurationBase). Lists are comma-separated; PgpPublicKeys holds each
    /// armored key in base64.
    /// </summary>
    public class Configuration : ConfigurationBase, IConfiguration
    {
        /// <summary>
        /// Looked up anew on each access, so the environment block follows the current Environment
        /// and IsWhiteLabel values.
        /// </summary>
        private ConfigurationEnvironmentSettings Settings => Environments[Environment, IsWhiteLabel];

        public Version Version => Assembly.GetExecutingAssembly().GetName().Version;

        public IEnumerable<string> CertificateIssuer => Settings.CertificateIssuer;

        /// <summary>
        /// Each comma-separated entry is base64-decoded on its own, so a key's armor text can
        /// contain commas only in its encoded form.
        /// </summary>
        public IEnumerable<string> PgpPublicKeys => GetList("PgpPublicKeys").Select(o => o.FromBase64());

        /// <summary>
        /// GetAddresses returns null for an empty or missing setting, and that null is what lets ??
        /// fall back to the environment's list. A present but unparsable entry throws instead of
        /// falling back.
        /// </summary>
        public IEnumerable<IPAddress> NormalDnsServers => GetAddresses("NormalDnsServers") ?? Settings.NormalDnsServers;

        public IEnumerable<IPAddress> NormalDnsServersIpv6 => GetAddresses("NormalDnsServersIpv6") ?? Settings.NormalDnsServersIpv6;

        public IEnumerable<TlsUpstreamServer> TlsDnsServers
        {
            get
            {
                // Elements of the tlsDnsServers section pair an authentication name with an
                // address. Any element with a bad address makes IPAddress.Parse throw, and an
                // empty section yields the environment's servers.
                var servers = TlsDnsServerConfig.GetConfig().TlsDnsServers.OfType<TlsDnsServerElement>()
                    .Select(o => new TlsUpstreamServer { AuthName = o.Name, IPAddress = IPAddress.Parse(o.Address) })
                    .ToList();
                return servers.IsNotEmpty() ? servers : Settings.TlsDnsServers;
            }
        }

        public IEnumerable<string> ListeningAddresses => GetList("ListeningAddresses");
        public IEnumerable<string> ListeningAddressesIpv6 => GetList("ListeningAddressesIpv6");
        public IEnumerable<string> LocalDomains => GetList("LocalDomains");
        public IEnumerable<string> LocalDomainsIpv6 => GetList("LocalDomainsIpv6");
        public IEnumerable<string> IgnoreVpnInterfacesNames => GetList("IgnoreVpnInterfacesNames");
        public IEnumerable<string> IgnoreVpnInterfacesDescriptions => GetList("IgnoreVpnInterfacesDescriptions");
        /// <summary>
        /// Parsed on each read; a missing or malformed value makes IPAddress.Parse throw.
        /// </summary>
        public IPAddress FakeIpv4Address => IPAddress.Parse(GetConfigurationValue("FakeIpv4Address"));

        public string TrayIconDomainName => GetConfigurationValue("TrayIconDomainName");
        public string PingDnsRequest => GetConfigurationValue("PingDnsRequest");
        public string UpstreamIpVersion => GetConfigurationValue("UpstreamIpVersion");
        public string DiagnosticsFileName => GetConfigurationValue("DiagnosticsFileName");
        public string DiagnosticsFileUrl => GetConfigurationValue("DiagnosticsFileUrl");
        public string HostNetworkServiceName => GetConfigurationValue("HostNetworkServiceName");
        public string SharedAccessServiceName => GetConfigurationValue("SharedAccessServiceName");

        /// <summary>
        /// Boolean flags also go through TryTo and read the raw string on each access.
        /// </summary>
        public bool FailOpenEnabled => GetConfigurationValue("FailOpenEnabled").TryTo<bool>();
        public bool IgnoreInconclusiveDNSResolution => GetConfigurationValue("IgnoreInconclusiveDNSResolution").TryTo<bool>();
        public bool RenewOnUpdateHostFailure => GetConfigurationValue("RenewOnUpdateHostFailure").TryTo<bool>();
        public bool RestartOnUpdateHostFailure => GetConfigurationValue("RestartOnUpdateHostFailure").TryTo<bool>();
        /// <summary>
        /// Version.Parse needs at least major and minor, as in "10.0"; a missing setting throws.
        /// </summary>
        public Version Ipv6SupportMinimumWindowsVersion => Version.Parse(GetConfigurationValue("Ipv6SupportMinimumWindowsVersion"));
        public Version NetworkHintNoSupportMinimumWindowsVersion => Version.Parse(GetConfigurationValue("NetworkHintNoSupportMinimumWindowsVersion"));

        public int ApiRequestFailuresLimit => GetInt("ApiRequestFailuresLimit");
        public int ResolveFailuresLimit => GetInt("ResolveFailuresLimit");
        public int FailOpenInterval => GetInt("FailOpenInterval");
        public int DelayBetweenApiRequests => GetInt("DelayBetweenApiRequests");
        public int DownloadDiagnosticsFileRetries => GetInt("DownloadDiagnosticsFileRetries");
        public int DnsQueryTimeout => GetInt("DnsQueryTimeout");
        public int ServiceWaitForStatusTimeout => GetInt("ServiceWaitForStatusTimeout");
        public int InterfaceChangeInterval => GetInt("InterfaceChangeInterval");
        public int PingDnsServersInterval => GetInt("PingDnsServersInterval");
        public int PingDnsServersRetries => GetInt("PingDnsServersRetries");
        public int PingDnsServersRetriesInterval => GetInt("PingDnsServersRetriesInterval");
        public int PingIpAddressRetries => GetInt("PingIpAddressRetries");
        public int PingIpAddressTimeout => GetInt("PingIpAddressTimeout");
        public int PingLocalResolverTimeout => GetInt("PingLocalResolverTimeout");
        public int UpdateHostFailuresCount => GetInt("UpdateHostFailuresCount");
        public int UpdateHostInfoRetriesInterval => GetInt("UpdateHostInfoRetriesInterval");
        public int RestoreSettingsRetries => GetInt("RestoreSettingsRetries");
        public int RestoreSettingsRetriesInterval => GetInt("RestoreSettingsRetriesInterval");
        public int RestoreSettingsFromBackupRetries => GetInt("RestoreSettingsFromBackupRetries");
        public int RestoreSettingsFromBackupRetriesInterval => GetInt("RestoreSettingsFromBackupRetriesInterval");
        public int SetDnsServersOnDhcpNetworkHintRetries => GetInt("SetDnsServersOnDhcpNetworkHintRetries");
        public int SetDnsServersOnDhcpNetworkHintRetriesInterval => GetInt("SetDnsServersOnDhcpNetworkHintRetriesInterval");
        public int AutoUpdateInterval => GetInt("AutoUpdateInterval");
        public int LocalDomainsSyncInterval => GetInt("LocalDomainsSyncInterval");

        private int GetInt(string name) => GetConfigurationValue(name).TryTo<int>();

        private IEnumerable<string> GetList(string name) => (GetConfigurationValue(name) ?? string.Empty).ToList(',').Select(o => o.Trim()).Where(o => o.IsNotEmpty()).ToList();

        private IEnumerable<IPAddress> GetAddresses(string name)
        {
            var addresses = GetList(name);
            // Null rather than an empty list tells the callers' ?? fallback that the setting is
            // not configured.
            return addresses.IsEmpty() ? null : addresses.Select(IPAddress.Parse).ToList();
        }
    }
}
