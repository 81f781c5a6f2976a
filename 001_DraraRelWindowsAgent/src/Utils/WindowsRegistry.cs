/*
 * Stores the agent's string settings as named values under the registry path in
 * Config.WindowsHKLMRegistryKey, with one static property per value. Getters read through
 * GetString and setters write through SetString. Some properties are read-only and some
 * write-only, so which direction exists is part of each setting's contract. A failed read is
 * swallowed and yields the property's default, which is null unless the property passes
 * string.Empty. A failed write is logged and rethrown, so callers see registry errors on set but
 * not on get.
 */
using System;
using DraraRel.WindowsAgent.Utils;
using log4net;
using Microsoft.Win32;

namespace DraraRel.WindowsAgent.Utils
{
    static class WindowsRegistry
    {
        /// <summary>
        /// Used only by SetString to record failed writes.
        /// </summary>
        private static readonly ILog Logger;

        /// <summary>
        /// Value names under the configured key, each assigned once in the static constructor.
        /// Renaming a string here orphans any data already stored under the old name.
        /// </summary>
        private static readonly string NetworkKeyValue;
        private static readonly string ClientIdKeyValue;
        private static readonly string HostnameKeyValue;
        private static readonly string StatusKeyValue;
        private static readonly string AddressKeyValue;
        private static readonly string AddressIpv6KeyValue;
        private static readonly string UpstreamOrderKeyValue;
        private static readonly string CurrentValuesKeyValue;
        private static readonly string CurrentValuesInstallerBackupKeyValue;
        private static readonly string DNSDomainSuffixListKeyValue;
        private static readonly string RegisteredKeyValue;
        private static readonly string TagsKeyValue;
        private static readonly string VersionKeyValue;
        private static readonly string LastApiSyncKeyValue;
        private static readonly string ReleaseChannelKeyValue;
        private static readonly string InstallARPSystemComponentKeyValue;
        private static readonly string IgnoreVpnInterfacesKeyValue;
        private static readonly string IgnoreVpnInterfacesServerKeyValue;
        private static readonly string IgnoreVpnInterfacesNamesKeyValue;
        private static readonly string IgnoreVpnInterfacesDescriptionsKeyValue;
        private static readonly string InterfaceInfoKeyValue;

        /// <summary>
        /// The names are set first, but a logger failure still fails the whole type initializer.
        /// After that, every member access throws TypeInitializationException.
        /// </summary>
        static WindowsRegistry()
        {
            NetworkKeyValue = "NetworkKey";
            ClientIdKeyValue = "ClientId";
            HostnameKeyValue = "Hostname";
            StatusKeyValue = "Status";
            AddressKeyValue = "Address";
            AddressIpv6KeyValue = "AddressIPv6";
            UpstreamOrderKeyValue = "UpstreamOrder";
            CurrentValuesKeyValue = "CurrentValues";
            CurrentValuesInstallerBackupKeyValue = "CurrentValuesInstallerBackup";
            DNSDomainSuffixListKeyValue = "DNSDomainSuffixList";
            RegisteredKeyValue = "Registered";
            TagsKeyValue = "Tags";
            VersionKeyValue = "Version";
            LastApiSyncKeyValue = "LastApiSync";
            ReleaseChannelKeyValue = "ReleaseChannel";
            InstallARPSystemComponentKeyValue = "InstallARPSystemComponent";
            IgnoreVpnInterfacesKeyValue = "IgnoreVpnInterfaces";
            // The stored name keeps the "Value" suffix of the public property rather than the
            // field's name pattern, so existing data depends on this exact text.
            IgnoreVpnInterfacesServerKeyValue = "IgnoreVpnInterfacesServerValue";
            IgnoreVpnInterfacesNamesKeyValue = "IgnoreVpnInterfacesNames";
            IgnoreVpnInterfacesDescriptionsKeyValue = "IgnoreVpnInterfacesDescriptions";
            InterfaceInfoKeyValue = "InterfaceInfo";

            try
            {
                Logger = LogManager.GetLogger(typeof(WindowsRegistry));
            }
            catch (Exception ex)
            {
                throw new Exception("Cannot initialize logger");
            }
        }

        /// <summary>
        /// No default is passed, so this getter yields null when the value is absent or unreadable.
        /// </summary>
        public static string NetworkKey
        {
            get { return GetString(Config.WindowsHKLMRegistryKey, NetworkKeyValue); }
            set { SetString(Config.WindowsHKLMRegistryKey, NetworkKeyValue, value); }
        }

        public static string ClientId
        {
            get { return GetString(Config.WindowsHKLMRegistryKey, ClientIdKeyValue); }
            set { SetString(Config.WindowsHKLMRegistryKey, ClientIdKeyValue, value); }
        }

        public static string Hostname
        {
            get { return GetString(Config.WindowsHKLMRegistryKey, HostnameKeyValue); }
            set { SetString(Config.WindowsHKLMRegistryKey, HostnameKeyValue, value); }
        }

        public static string Status
        {
            get { return GetString(Config.WindowsHKLMRegistryKey, StatusKeyValue); }
            set { SetString(Config.WindowsHKLMRegistryKey, StatusKeyValue, value); }
        }

        public static string Address
        {
            get { return GetString(Config.WindowsHKLMRegistryKey, AddressKeyValue); }
            set { SetString(Config.WindowsHKLMRegistryKey, AddressKeyValue, value); }
        }

        public static string AddressIpv6
        {
            get { return GetString(Config.WindowsHKLMRegistryKey, AddressIpv6KeyValue); }
            set { SetString(Config.WindowsHKLMRegistryKey, AddressIpv6KeyValue, value); }
        }

        /// <summary>
        /// Read-only here; nothing in this class writes UpstreamOrder.
        /// </summary>
        public static string UpstreamOrder
        {
            get { return GetString(Config.WindowsHKLMRegistryKey, UpstreamOrderKeyValue); }
        }

        public static string CurrentValues
        {
            get { return GetString(Config.WindowsHKLMRegistryKey, CurrentValuesKeyValue); }
            set { SetString(Config.WindowsHKLMRegistryKey, CurrentValuesKeyValue, value); }
        }

        public static string CurrentValuesInstallerBackup
        {
            get { return GetString(Config.WindowsHKLMRegistryKey, CurrentValuesInstallerBackupKeyValue); }
            set
            {
                SetString(Config.WindowsHKLMRegistryKey, CurrentValuesInstallerBackupKeyValue, value);
            }
        }

        public static string DNSDomainSuffixList
        {
            get { return GetString(Config.WindowsHKLMRegistryKey, DNSDomainSuffixListKeyValue); }
        }

        public static string Registered
        {
            get { return GetString(Config.WindowsHKLMRegistryKey, RegisteredKeyValue); }
            set { SetString(Config.WindowsHKLMRegistryKey, RegisteredKeyValue, value); }
        }

        public static string Tags
        {
            get { return GetString(Config.WindowsHKLMRegistryKey, TagsKeyValue); }
        }

        /// <summary>
        /// Write-only; the class offers no way to read Version back.
        /// </summary>
        public static string Version
        {
            set { SetString(Config.WindowsHKLMRegistryKey, VersionKeyValue, value); }
        }

        public static string ReleaseChannel
        {
            get { return GetString(Config.WindowsHKLMRegistryKey, ReleaseChannelKeyValue); }
        }

        /// <summary>
        /// Write-only, like Version.
        /// </summary>
        public static string LastApiSync
        {
            set { SetString(Config.WindowsHKLMRegistryKey, LastApiSyncKeyValue, value); }
        }

        public static string InstallARPSystemComponent
        {
            // Passing string.Empty means callers get "" rather than null when the value is
            // missing. This holds for every property below that supplies that default.
            get { return GetString(Config.WindowsHKLMRegistryKey, InstallARPSystemComponentKeyValue, string.Empty); }
        }

        public static string IgnoreVpnInterfaces
        {
            get { return GetString(Config.WindowsHKLMRegistryKey, IgnoreVpnInterfacesKeyValue, string.Empty); }
            set { SetString(Config.WindowsHKLMRegistryKey, IgnoreVpnInterfacesKeyValue, value); }
        }

        public static string IgnoreVpnInterfacesServerValue
        {
            get { return GetString(Config.WindowsHKLMRegistryKey, IgnoreVpnInterfacesServerKeyValue, string.Empty); }
            set { SetString(Config.WindowsHKLMRegistryKey, IgnoreVpnInterfacesServerKeyValue, value); }
        }

        public static string IgnoreVpnInterfacesNames
        {
            get { return GetString(Config.WindowsHKLMRegistryKey, IgnoreVpnInterfacesNamesKeyValue, string.Empty); }
        }

        public static string IgnoreVpnInterfacesDescriptions
        {
            get { return GetString(Config.WindowsHKLMRegistryKey, IgnoreVpnInterfacesDescriptionsKeyValue, string.Empty); }
        }

        public static string InterfaceInfo
        {
            get { return GetString(Config.WindowsHKLMRegistryKey, InterfaceInfoKeyValue, string.Empty); }
            set { SetString(Config.WindowsHKLMRegistryKey, InterfaceInfoKeyValue, value); }
        }

        /// <summary>
        /// Returns def when the value cannot be read as a string.
        /// </summary>
        public static string GetString(string path, string key, string def = null)
        {
            var value = def;
            try
            {
                // Registry.GetValue returns null when the key path does not exist and returns def
                // when only the value name is missing; the ?? covers the first case. A non-string
                // value such as a DWORD makes the cast throw InvalidCastException, which the empty
                // catch absorbs, leaving value at def. For example, a DWORD 1 with def
                // string.Empty yields "".
                value = (string)Registry.GetValue(path, key, def) ?? def;
            }
            catch (Exception)
            {
            }

            return value;
        }

        /// <summary>
        /// Registry.SetValue creates the key path if needed and stores a string value. A null value
        /// makes it throw ArgumentNullException, which is logged and rethrown like any other error.
        /// </summary>
        public static void SetString(string path, string key, string value)
        {
            try
            {
                Registry.SetValue(path, key, value);
            }
            catch (Exception e)
            {
                // The path, name and value are logged before the exception itself. The bare throw
                // then rethrows it with its original stack trace to the property setter's caller.
                Logger.Debug(string.Format("Error while writing '{0}\\{1}' with value {2}", path, key, value));
                Logger.Error(e);
                throw;
            }
        }
    }
}
