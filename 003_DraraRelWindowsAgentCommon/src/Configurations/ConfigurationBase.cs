/*
 * Builds a fixed table of settings for each environment and exposes values read from the
 * application's appSettings section. There are three environments (development, staging,
 * production), each with a plain and a white-label variant. The constructor calls each private
 * settings getter once and stores the results in one collection, so Environments returns those
 * same instances for the life of the object. ApiUrl joins the two sources: it uses the Environment
 * and IsWhiteLabel app settings as the key into that collection and returns the matching entry's
 * API address, unless an ApiUrl app setting overrides it. Derived classes can read further keys
 * through GetConfigurationValue.
 */
using ARSoft.Tools.Net;
using ARSoft.Tools.Net.Dns;
using DraraRel.WindowsAgent.Common.Extensions;
using System.Configuration;
using System.Net;

namespace DraraRel.WindowsAgent.Common.Configurations
{
    /// <summary>
    /// Abstract, so a concrete subclass must be created; each instance builds its own copy of the
    /// environment table when it is constructed.
    /// </summary>
    public abstract class ConfigurationBase
    {
        /// <summary>
        /// Assigned once in the constructor. Readonly fixes only the reference: the list and its
        /// entries stay changeable through Environments.
        /// </summary>
        private readonly ConfigurationEnvironmentSettingsCollection _environments;

        public ConfigurationBase()
        {
            // Every IPAddress.Parse literal in the six getters runs here. A literal that fails to
            // parse would throw during construction, so no derived configuration could be created,
            // not just the lookup for that one environment. Each environment and white-label pair
            // appears once, so the indexer's first-match search has exactly one candidate per key.
            _environments = new ConfigurationEnvironmentSettingsCollection
            {
                DevelopmentSettings,
                DevelopmentWhiteLabelSettings,
                StagingSettings,
                StagingWhiteLabelSettings,
                ProductionSettings,
                ProductionWhiteLabelSettings
            };
        }

        public ConfigurationEnvironmentSettingsCollection Environments
        {
            get
            {
                // Returns the shared list itself, not a copy. A caller that adds, removes or edits
                // entries changes what ApiUrl and later lookups find.
                return _environments;
            }
        }

        // Properties

        public string Environment
        {
            get
            {
                // Nothing is cached: each read goes back to AppSettings. The indexer compares this
                // value with ==, an ordinal, case-sensitive match, so it must equal one of the
                // lowercase ConfigurationEnvironment constants. For example, "staging" matches but
                // "Staging" does not.
                return GetConfigurationValue("Environment");
            }
        }

        public bool IsWhiteLabel
        {
            get
            {
                // Conversion to bool is left to the TryTo extension, so a missing or unparsable
                // value gets whatever result that extension gives. The result is the second half
                // of the lookup key used by ApiUrl.
                return GetConfigurationValue("IsWhiteLabel").TryTo<bool>();
            }
        }

        public string ApiUrl
        {
            // Because of the conditional operator, Environment and IsWhiteLabel are read only when
            // the override fails IsNotEmpty. Example: with Environment "production", IsWhiteLabel
            // "true" and no ApiUrl setting, the lookup picks the production white-label entry.
            // That entry carries a different API address from plain production.
            get
            {
                // An ApiUrl app setting, when present, names another API (runs here: the stand-in).
                // Otherwise, if no entry matches the configured environment and white-label flag,
                // the indexer returns null and this line throws NullReferenceException. That
                // includes the case where the Environment key is missing.
                var apiUrl = GetConfigurationValue("ApiUrl");
                return apiUrl.IsNotEmpty() ? apiUrl : Environments[Environment, IsWhiteLabel].ApiUrl;
            }
        }

        public string ServiceName
        {
            get
            {
                // Returned as stored, with no default applied here.
                return GetConfigurationValue("ServiceName");
            }
        }

        public string WindowsHKLMRegistryKey
        {
            get
            {
                // Passed through unchanged like ServiceName; this class supplies no fallback key.
                return GetConfigurationValue("WindowsHKLMRegistryKey");
            }
        }

        protected string GetConfigurationValue(string parameterName)
        {
            // The AppSettings indexer returns null for an absent key rather than throwing. So
            // every string property built on this method yields null when its setting is missing.
            return ConfigurationManager.AppSettings[parameterName];
        }

        // Environment Settings

        private ConfigurationEnvironmentSettings DevelopmentSettings
        {
            get
            {
                // Each call builds a new object with new arrays. Only the constructor calls these
                // getters, so the collection holds the single copy made at construction time.
                var setting = new ConfigurationEnvironmentSettings();
                setting.Environment = ConfigurationEnvironment.Development;
                setting.IsWhiteLabel = false;
                setting.ApiUrl = "https://api.dev.example";
                // The plain variants list two issuer distinguished names and the white-label
                // variants list one. This class only stores them; how they are compared with a
                // certificate is up to the code that reads CertificateIssuer.
                setting.CertificateIssuer = new[]
                {
                    "CN=\"Example Vendor, Inc.\", O=\"Example Vendor, Inc.\", STREET=100 Sample Street, L=Springfield, S=Sample State, PostalCode=00000, C=US",
                    "CN=\"Example Vendor, Inc.\", O=\"Example Vendor, Inc.\", L=Springfield, S=Sample State, C=US, OID.1.3.6.1.4.1.311.60.2.1.2=Sample State, OID.1.3.6.1.4.1.311.60.2.1.3=US, SERIALNUMBER=0000000, OID.2.5.4.15=Private Organization"
                };
                // IPv4 and IPv6 resolvers are kept in separate lists. In development and staging
                // each list holds a single address.
                setting.NormalDnsServers = new[]
                {
                    IPAddress.Parse("203.0.113.10")
                };
                setting.NormalDnsServersIpv6 = new[]
                {
                    IPAddress.Parse("2001:db8:10::2")
                };
                // Each address from the two lists above is paired with an AuthName, giving one TLS
                // entry per address: two here, four in production.
                setting.TlsDnsServers = new[]
                {
                    new TlsUpstreamServer { AuthName = "dev-dns3.example", IPAddress = IPAddress.Parse("203.0.113.10") },
                    new TlsUpstreamServer { AuthName = "dev-dns3.example", IPAddress = IPAddress.Parse("2001:db8:10::2") },
                };
                return setting;
            }
        }

        private ConfigurationEnvironmentSettings DevelopmentWhiteLabelSettings
        {
            get
            {
                var setting = new ConfigurationEnvironmentSettings();
                setting.Environment = ConfigurationEnvironment.Development;
                setting.IsWhiteLabel = true;
                // Development white-label shares the API address, resolvers and TLS list with
                // plain development. Only IsWhiteLabel and the issuer list differ.
                setting.ApiUrl = "https://api.dev.example";
                setting.CertificateIssuer = new[]
                {
                    "CN=\"Partner Brand (Example Vendor, Inc)\", O=\"Partner Brand (Example Vendor, Inc)\", S=Sample State, C=US"
                };
                setting.NormalDnsServers = new[]
                {
                    IPAddress.Parse("203.0.113.10")
                };
                setting.NormalDnsServersIpv6 = new[]
                {
                    IPAddress.Parse("2001:db8:10::2")
                };
                setting.TlsDnsServers = new[]
                {
                    new TlsUpstreamServer { AuthName = "dev-dns3.example", IPAddress = IPAddress.Parse("203.0.113.10") },
                    new TlsUpstreamServer { AuthName = "dev-dns3.example", IPAddress = IPAddress.Parse("2001:db8:10::2") },
                };
                return setting;
            }
        }

        private ConfigurationEnvironmentSettings StagingSettings
        {
            get
            {
                var setting = new ConfigurationEnvironmentSettings();
                setting.Environment = ConfigurationEnvironment.Staging;
                setting.IsWhiteLabel = false;
                // Staging has its own API address and its own single resolver for each address
                // family.
                setting.ApiUrl = "https://staging-api.example";
                setting.CertificateIssuer = new[]
                {
                    "CN=\"Example Vendor, Inc.\", O=\"Example Vendor, Inc.\", STREET=100 Sample Street, L=Springfield, S=Sample State, PostalCode=00000, C=US",
                    "CN=\"Example Vendor, Inc.\", O=\"Example Vendor, Inc.\", L=Springfield, S=Sample State, C=US, OID.1.3.6.1.4.1.311.60.2.1.2=Sample State, OID.1.3.6.1.4.1.311.60.2.1.3=US, SERIALNUMBER=0000000, OID.2.5.4.15=Private Organization"
                };
                setting.NormalDnsServers = new[]
                {
                    IPAddress.Parse("203.0.113.20")
                };
                setting.NormalDnsServersIpv6 = new[]
                {
                    IPAddress.Parse("2001:db8:20::2")
                };
                setting.TlsDnsServers = new[]
                {
                    new TlsUpstreamServer { AuthName = "staging-dns.example", IPAddress = IPAddress.Parse("203.0.113.20") },
                    new TlsUpstreamServer { AuthName = "staging-dns.example", IPAddress = IPAddress.Parse("2001:db8:20::2") },
                };
                return setting;
            }
        }

        private ConfigurationEnvironmentSettings StagingWhiteLabelSettings
        {
            get
            {
                var setting = new ConfigurationEnvironmentSettings();
                setting.Environment = ConfigurationEnvironment.Staging;
                setting.IsWhiteLabel = true;
                // Same API address and resolvers as plain staging; only the flag and the one-entry
                // issuer list change.
                setting.ApiUrl = "https://staging-api.example";
                setting.CertificateIssuer = new[]
                {
                    "CN=\"Partner Brand (Example Vendor, Inc)\", O=\"Partner Brand (Example Vendor, Inc)\", S=Sample State, C=US",
                };
                setting.NormalDnsServers = new[]
                {
                    IPAddress.Parse("203.0.113.20")
                };
                setting.NormalDnsServersIpv6 = new[]
                {
                    IPAddress.Parse("2001:db8:20::2")
                };
                setting.TlsDnsServers = new[]
                {
                    new TlsUpstreamServer { AuthName = "staging-dns.example", IPAddress = IPAddress.Parse("203.0.113.20") },
                    new TlsUpstreamServer { AuthName = "staging-dns.example", IPAddress = IPAddress.Parse("2001:db8:20::2") },
                };
                return setting;
            }
        }

        private ConfigurationEnvironmentSettings ProductionSettings
        {
            get
            {
                var setting = new ConfigurationEnvironmentSettings();
                setting.Environment = ConfigurationEnvironment.Production;
                setting.IsWhiteLabel = false;
                setting.ApiUrl = "https://api.example";
                setting.CertificateIssuer = new[]
                {
                    "CN=\"Example Vendor, Inc.\", O=\"Example Vendor, Inc.\", STREET=100 Sample Street, L=Springfield, S=Sample State, PostalCode=00000, C=US",
                    "CN=\"Example Vendor, Inc.\", O=\"Example Vendor, Inc.\", L=Springfield, S=Sample State, C=US, OID.1.3.6.1.4.1.311.60.2.1.2=Sample State, OID.1.3.6.1.4.1.311.60.2.1.3=US, SERIALNUMBER=0000000, OID.2.5.4.15=Private Organization"
                };
                // Production lists two resolvers per address family. The TLS list below repeats
                // all four addresses, with the first and second resolver carrying different
                // AuthName values.
                setting.NormalDnsServers = new[]
                {
                    IPAddress.Parse("203.0.113.36"),
                    IPAddress.Parse("203.0.113.37")
                };
                setting.NormalDnsServersIpv6 = new[]
                {
                    IPAddress.Parse("2001:db8:36::3636"),
                    IPAddress.Parse("2001:db8:37::3737")
                };
                setting.TlsDnsServers = new[]
                {
                    new TlsUpstreamServer { AuthName = "dns1.example", IPAddress = IPAddress.Parse("203.0.113.36") },
                    new TlsUpstreamServer { AuthName = "dns2.example", IPAddress = IPAddress.Parse("203.0.113.37") },
                    new TlsUpstreamServer { AuthName = "dns1.example", IPAddress = IPAddress.Parse("2001:db8:36::3636") },
                    new TlsUpstreamServer { AuthName = "dns2.example", IPAddress = IPAddress.Parse("2001:db8:37::3737") },
                };
                return setting;
            }
        }

        private ConfigurationEnvironmentSettings ProductionWhiteLabelSettings
        {
            get
            {
                var setting = new ConfigurationEnvironmentSettings();
                setting.Environment = ConfigurationEnvironment.Production;
                setting.IsWhiteLabel = true;
                // Unlike development and staging, the production white-label entry has its own API
                // address. Its resolvers and TLS list match plain production.
                setting.ApiUrl = "https://api.partner-brand.example";
                setting.CertificateIssuer = new[]
                {
                    "CN=\"Partner Brand (Example Vendor, Inc)\", O=\"Partner Brand (Example Vendor, Inc)\", S=Sample State, C=US"
                };
                setting.NormalDnsServers = new[]
                {
                    IPAddress.Parse("203.0.113.36"),
                    IPAddress.Parse("203.0.113.37")
                };
                setting.NormalDnsServersIpv6 = new[]
                {
                    IPAddress.Parse("2001:db8:36::3636"),
                    IPAddress.Parse("2001:db8:37::3737")
                };
                setting.TlsDnsServers = new[]
                {
                    new TlsUpstreamServer { AuthName = "dns1.example", IPAddress = IPAddress.Parse("203.0.113.36") },
                    new TlsUpstreamServer { AuthName = "dns2.example", IPAddress = IPAddress.Parse("203.0.113.37") },
                    new TlsUpstreamServer { AuthName = "dns1.example", IPAddress = IPAddress.Parse("2001:db8:36::3636") },
                    new TlsUpstreamServer { AuthName = "dns2.example", IPAddress = IPAddress.Parse("2001:db8:37::3737") },
                };
                return setting;
            }
        }
    }
}
