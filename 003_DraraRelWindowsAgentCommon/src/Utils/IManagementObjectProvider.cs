/*
 * Looks up WMI management objects by query, by scope and query, or by name. It changes one
 * object's DNS server search order or service start type, each call returning an int.
 */
using System.Collections.Generic;
using System.Management;

namespace DraraRel.WindowsAgent.Common.Utils
{
    public interface IManagementObjectProvider
    {
        ManagementObject FindManagementObject(string query);
        IEnumerable<ManagementObject> FindManagementObjects(string scope, string query);
        IEnumerable<ManagementObject> GetManagementObjects(string name);

        int SetDnsServerSearchOrder(ManagementObject mo, IEnumerable<string> servers);
        int SetServiceStartType(ManagementObject mo, string startType);
    }
}
