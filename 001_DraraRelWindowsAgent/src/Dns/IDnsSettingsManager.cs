/*
 * Restores original DNS settings, with a retryInBackground flag on every restore. The V1 and V2
 * variants take a serialized originalValues string, SettingsVersion inspects such a string, and
 * UnionDnsSettings takes route interfaces.
 */
using DraraRel.WindowsAgent.Routes;
using System.Collections.Generic;

namespace DraraRel.WindowsAgent.Dns
{
    public interface IDnsSettingsManager
    {
        void RestoreOriginalSettings(bool retryInBackground);
        void RestoreOriginalSettingsFromInstallerBackup(bool retryInBackground);
        void RestoreOriginalSettingsV1(string originalValues, bool retryInBackground);
        void RestoreOriginalSettingsV2(string originalValues, bool fromInstallerBackup, bool retryInBackground);
        string SettingsVersion(string values);
        void UnionDnsSettings(IEnumerable<DefaultRouteInterfaceInfo> routeInterfaces);
    }
}
