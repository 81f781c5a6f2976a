/*
 * Reads and writes registry values through the static Microsoft.Win32.Registry methods, which take
 * full paths that begin with a hive name. Overloads that take only a value name use
 * DefaultWindowsRegistryKey, so it has to be set before they can reach a key. Reads return a
 * default instead of throwing unless raiseException is true. GetUserInfo builds an account from
 * the LogonUI session data kept under each session id.
 */
using DraraRel.WindowsAgent.Common.Extensions;
using DraraRel.WindowsAgent.Common.Windows;
using Microsoft.Win32;
using System.Collections.Generic;

namespace DraraRel.WindowsAgent.Common.WindowsRegistries
{
    public class WindowsRegistryBase : IWindowsRegistry
    {
        #region Constants
        private const string REGISTRY_SESSION_DATA_SUB_PATH = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Authentication\LogonUI\SessionData";

        private const string REGISTRY_SERVICES_PATH = @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services";

        private const string REGISTRY_DNS_CLIENT_PATH = @"HKEY_LOCAL_MACHINE\SOFTWARE\Policies\Microsoft\Windows NT\DNSClient";
        #endregion

        #region Properties
        public string RegistryServicePath => REGISTRY_SERVICES_PATH;

        public string RegistryDnsClientPath => REGISTRY_DNS_CLIENT_PATH;
        #endregion

        public string DefaultWindowsRegistryKey { get; set; }

        #region Public methods
        public string GetKeyValue(string keyName, bool raiseException = false)
        {
            return GetString(this.DefaultWindowsRegistryKey, keyName);
        }

        public T GetKeyValue<T>(string keyName, bool raiseException = false)
        {
            return GetKeyValue<T>(this.DefaultWindowsRegistryKey, keyName, raiseException);
        }

        public T GetKeyValue<T>(string keyPath, string keyName, bool raiseException = false)
        {
            try
            {
                var defaultValue = default(T);
                // Registry.GetValue gives null when the key is missing and the default when only
                // the value is; either way To<T> then converts the result.
                return Registry.GetValue(keyPath, keyName, defaultValue).To<T>();
            }
            catch
            {
                if (raiseException)
                {
                    // A bare throw keeps the original stack trace.
                    throw;
                }
            }

            return default(T);
        }

        public void SetKeyValue(string keyName, string keyValue)
        {
            SetString(this.DefaultWindowsRegistryKey, keyName, keyValue);
        }

        public string GetString(string keyPath, string keyName, string defaultValue = null, bool raiseException = false)
        {
            try
            {
                // The cast throws for a value that is not a string, and that error is swallowed
                // unless raiseException is set. A missing key gives the default too.
                return (string)Registry.GetValue(keyPath, keyName, defaultValue) ?? defaultValue;
            }
            catch
            {
                if (raiseException)
                {
                    throw;
                }
            }

            return defaultValue;
        }

        public void SetString(string keyPath, string keyName, string KeyValue)
        {
            // Registry.SetValue creates the key if needed and stores a string value as REG_SZ.
            Registry.SetValue(keyPath, keyName, KeyValue);
        }

        public bool ExistsKey(string keyPath, string keyName)
        {
            // Tests for the named value, not just the key: a missing key and a missing value both
            // give null, so false.
            return Registry.GetValue(keyPath, keyName, null) != null;
        }

        public IEnumerable<string> GetSubKeyNames(string keyPath)
        {
            // Strips the hive, so HKEY_LOCAL_MACHINE\SYSTEM\X becomes SYSTEM\X and is then opened
            // under HKEY_LOCAL_MACHINE whatever hive was named; a path not starting with HKEY is
            // used as is.
            var keyPathSubstring = keyPath.StartsWith("HKEY") ? keyPath.Substring(keyPath.IndexOf('\\') + 1) : keyPath;
            using var registry = Registry.LocalMachine.OpenSubKey(keyPathSubstring);

            // Null when the subkey does not exist; the names array is read before the key is
            // disposed.
            return registry?.GetSubKeyNames();
        }

        public Win32UserAccount GetUserInfo(UserAccount userAccount)
        {
            // Session 2, for example, reads the subkey ...\SessionData\2.
            var sessionSubPath = $@"{REGISTRY_SESSION_DATA_SUB_PATH}\{userAccount.SessionId}";

            var logonUserSid = GetString(sessionSubPath, "LoggedOnUserSID");
            var user = GetString(sessionSubPath, "LoggedOnSAMUser");

            // An object is returned even when both values are missing, leaving SID and Caption
            // null for the caller to test.
            return new Win32UserAccount
            {
                SID = logonUserSid,
                Domain = userAccount.Domain,
                Caption = user,
                Name = userAccount.Username
            };
        }
        #endregion
    }
}
