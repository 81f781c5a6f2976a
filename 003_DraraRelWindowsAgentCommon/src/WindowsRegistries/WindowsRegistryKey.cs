/*
 * Collects registry value names as public string constants. Being const, each use is copied into
 * the calling assembly at build time, so a changed name takes effect there only after that
 * assembly is rebuilt. Each value equals its field name, apart from the casing of AddressIpv6.
 */
namespace DraraRel.WindowsAgent.Common.WindowsRegistries
{
    public class WindowsRegistryKey
    {
        public const string Hostname = "Hostname";

        public const string Username = "Username";

        public const string Address = "Address";

        public const string TrayIcon = "TrayIcon";

        public const string Version = "Version";

        public const string LastApiSync = "LastApiSync";

        public const string NetworkKey = "NetworkKey";

        public const string ClientId = "ClientId";

        public const string Status = "Status";

        /// <summary>
        /// The text spells IPv6 in capitals; registry value names compare without regard to case,
        /// so either spelling finds the same value.
        /// </summary>
        public const string AddressIpv6 = "AddressIPv6";

        public const string UpstreamOrder = "UpstreamOrder";

        public const string CurrentValues = "CurrentValues";

        public const string CurrentValuesInstallerBackup = "CurrentValuesInstallerBackup";

        public const string DNSDomainSuffixList = "DNSDomainSuffixList";

        public const string Registered = "Registered";

        public const string Tags = "Tags";

        public const string InstallARPSystemComponent = "InstallARPSystemComponent";

        public const string IgnoreVpnInterfaces = "IgnoreVpnInterfaces";

        public const string IgnoreVpnInterfacesServerValue = "IgnoreVpnInterfacesServerValue";

        public const string IgnoreVpnInterfacesNames = "IgnoreVpnInterfacesNames";

        public const string IgnoreVpnInterfacesDescriptions = "IgnoreVpnInterfacesDescriptions";

        public const string InterfaceInfo = "InterfaceInfo";

        public const string UpstreamIpVersion = "UpstreamIpVersion";

        public const string FailOpenEnabled = "FailOpenEnabled";

        public const string IgnoreInconclusiveDNSResolution = "IgnoreInconclusiveDNSResolution";

        public const string DiagnosticsSharingEnabled = "DiagnosticsSharingEnabled";

        public const string RemoteDiagnosticsEnabled = "RemoteDiagnosticsEnabled";

        public const string IncludeLocalResolversEdnsRecords = "IncludeLocalResolversEdnsRecords";

        public const string EnableHyperVSupport = "EnableHyperVSupport";
    }
}
