/*
 * Exposes the tray's settings as properties backed by named configuration values. The int and bool
 * values go through TryTo, and every property reads its value again on each access. ApiUrl,
 * ServiceName and WindowsHKLMRegistryKey are not declared here, so they must come from
 * ConfigurationBase.
 */
using DraraRel.WindowsAgent.Common.Configurations;
using DraraRel.WindowsAgent.Common.Extensions;

namespace DraraRel.WindowsAgent.TrayIcon.Configurations
{
    /// <summary>
    /// Reads the tray's appSettings.
    /// </summary>
    public class Configuration : ConfigurationBase, IConfiguration
    {
        public string TrayIconFullName => GetConfigurationValue("TrayIconFullName");
        public string TrayIconDomainName => GetConfigurationValue("TrayIconDomainName");
        public int UpdateStatusInterval => GetConfigurationValue("UpdateStatusInterval").TryTo<int>();
        public int DnsQueryTimeout => GetConfigurationValue("DnsQueryTimeout").TryTo<int>();
        public bool ManualExitEnabled => GetConfigurationValue("ManualExitEnabled").TryTo<bool>();
        public string DiagnosticsFileName => GetConfigurationValue("DiagnosticsFileName");
        public string DiagnosticsInfoFileName => GetConfigurationValue("DiagnosticsInfoFileName");
    }
}
