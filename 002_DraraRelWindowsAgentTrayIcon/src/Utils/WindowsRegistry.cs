/*
 * Reads string values from the agent's registry key, whose full path comes from
 * Config.WindowsHKLMRegistryKey at each access; nothing is cached, so each poll sees current
 * values.
 */
using System;
using Microsoft.Win32;

namespace DraraRel.WindowsAgent.TrayIcon.Utils
{
    internal static class WindowsRegistry
    {
        private static readonly string HostnameKeyValue = "Hostname";
        private static readonly string AddressKeyValue = "Address";
        private static readonly string TrayIconKeyValue = "TrayIcon";
        private static readonly string VersionKeyValue = "Version";
        private static readonly string LastApiSyncKeyValue = "LastApiSync";

        public static string Address
        {
            get
            {
                return GetString(Config.WindowsHKLMRegistryKey, AddressKeyValue);
            }
        }

        public static string Hostname
        {
            get
            {
                return GetString(Config.WindowsHKLMRegistryKey, HostnameKeyValue);
            }
        }

        public static string TrayIcon
        {
            get
            {
                return GetString(Config.WindowsHKLMRegistryKey, TrayIconKeyValue);
            }
        }

        public static string Version
        {
            get
            {
                return GetString(Config.WindowsHKLMRegistryKey, VersionKeyValue);
            }
        }

        public static string LastApiSync
        {
            get
            {
                return GetString(Config.WindowsHKLMRegistryKey, LastApiSyncKeyValue);
            }
        }

        /// <summary>
        /// Registry.GetValue returns null when the key is missing and def when the value name is
        /// missing; a value stored as a non-string type makes the cast throw. An absent Address
        /// yields null, which UpdateInfo reports as error code -2.
        /// </summary>
        public static string GetString(string path, string key, string def = null)
        {
            return (string)Registry.GetValue(path, key, def);
        }
    }
}
