/*
 * Contract for WMI access. It covers single or multiple objects found by a WQL query, optionally
 * in a given scope, and all instances of a class. It also wraps the GetOwner, GetOwnerSid and
 * SetDNSServerSearchOrder methods.
 */
using System.Collections.Generic;
using System.Management;

namespace DraraRel.WindowsAgent.Utils
{
    public interface IManagementObjectProvider
    {
        ManagementObject FindManagementObject(string query);
        ManagementObject FindManagementObject(string scope, string query);
        IEnumerable<ManagementObject> FindManagementObjects(string query);
        IEnumerable<ManagementObject> FindManagementObjects(string scope, string query);
        IEnumerable<ManagementObject> GetManagementObjects(string name);
        /// <summary>
        /// Returns the WMI method's result code, and the out array holds its output values.
        /// </summary>
        int GetOwner(ManagementObject mo, out object[] owner);
        int GetOwnerSid(ManagementObject mo, out object[] ownerSid);
        int SetDnsServerSearchOrder(ManagementObject mo, IEnumerable<string> servers);
    }
}
