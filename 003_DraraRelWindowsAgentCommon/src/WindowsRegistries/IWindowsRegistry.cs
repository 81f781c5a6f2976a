/*
 * Reads and writes registry values, either by key name alone or by key path and name, with a
 * settable DefaultWindowsRegistryKey. Typed reads convert to T, GetString accepts a default value,
 * and every read's raiseException flag defaults to false. It also lists subkeys, tests whether a
 * value exists and maps a UserAccount to a Win32UserAccount.
 */
using DraraRel.WindowsAgent.Common.Windows;
using System.Collections.Generic;

namespace DraraRel.WindowsAgent.Common.WindowsRegistries
{
    public interface IWindowsRegistry
    {
        string RegistryServicePath { get; }
        string RegistryDnsClientPath { get; }
        string DefaultWindowsRegistryKey { get; set; }

        string GetKeyValue(string keyName, bool raiseException = false);
        T GetKeyValue<T>(string keyName, bool raiseException = false);
        T GetKeyValue<T>(string keyPath, string keyName, bool raiseException = false);
        void SetKeyValue(string keyName, string keyValue);
        string GetString(string keyPath, string keyName, string defaultValue = null, bool raiseException = false);
        void SetString(string keyPath, string keyName, string KeyValue);
        bool ExistsKey(string keyPath, string keyName);
        IEnumerable<string> GetSubKeyNames(string keyPath);
        Win32UserAccount GetUserInfo(UserAccount userAccount);
    }
}
