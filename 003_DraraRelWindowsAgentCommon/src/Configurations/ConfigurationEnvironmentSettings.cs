/*
 * Holds one environment's API address, certificate issuers and DNS resolver lists. It also defines
 * a list type whose two-key indexer finds the entry with a given environment name and white-label
 * flag. The indexer uses List.Find, so it returns the first match, or null when none matches.
 */
using ARSoft.Tools.Net.Dns;
using System.Collections.Generic;
using System.Net;

namespace DraraRel.WindowsAgent.Common.Configurations
{
    public class ConfigurationEnvironmentSettings
    {
        public string Environment { get; set; }
        public bool IsWhiteLabel { get; set; }
        public string ApiUrl { get; set; }
        public IEnumerable<string> CertificateIssuer { get; set; }
        public IEnumerable<IPAddress> NormalDnsServers { get; set; }
        public IEnumerable<IPAddress> NormalDnsServersIpv6 { get; set; }
        public IEnumerable<TlsUpstreamServer> TlsDnsServers { get; set; }
    }

    public class ConfigurationEnvironmentSettingsCollection : List<ConfigurationEnvironmentSettings>
    {
        public ConfigurationEnvironmentSettings this[string environment, bool isWhiteLabel] => Find(o => o.Environment == environment && o.IsWhiteLabel == isWhiteLabel);
    }
}
