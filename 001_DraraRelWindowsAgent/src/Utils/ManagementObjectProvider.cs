/*
 * Runs WMI queries and method calls for the rest of the agent. Each query creates a searcher or
 * class, blocks on a thread-pool task that fetches the results, and disposes both before
 * returning. Single lookups return the first object or null. Multi lookups copy every object into
 * a list first. The method wrappers fill argument arrays or parameter objects and convert the WMI
 * return value to an int; GetOwner and GetOwnerSid report success as 0.
 */
using DraraRel.WindowsAgent.Extensions;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Threading.Tasks;
using DraraRel.WindowsAgent.Common.Extensions;

namespace DraraRel.WindowsAgent.Utils
{
    public class ManagementObjectProvider : IManagementObjectProvider
    {
        public ManagementObject FindManagementObject(string query)
        {
            using (var searcher = new ManagementObjectSearcher(query))
            {
                // Task.Run(...).Result blocks the caller until Get finishes, and a query failure
                // arrives wrapped in an AggregateException.
                using (var managementObjectCollection = Task.Run(() => searcher.Get()).Result)
                {
                    return managementObjectCollection.OfType<ManagementObject>().FirstOrDefault();
                }
            }
        }

        public ManagementObject FindManagementObject(string scope, string query)
        {
            using (var searcher = new ManagementObjectSearcher(scope, query))
            {
                using (var managementObjectCollection = Task.Run(() => searcher.Get()).Result)
                {
                    return managementObjectCollection.OfType<ManagementObject>().FirstOrDefault();
                }
            }
        }

        public IEnumerable<ManagementObject> FindManagementObjects(string query)
        {
            using (var searcher = new ManagementObjectSearcher(query))
            {
                using (var managementObjectCollection = Task.Run(() => searcher.Get()).Result)
                {
                    // ToList copies the objects out before the using block disposes the
                    // collection.
                    return managementObjectCollection.ToList();
                }
            }
        }

        public IEnumerable<ManagementObject> FindManagementObjects(string scope, string query)
        {
            using (var searcher = new ManagementObjectSearcher(scope, query))
            {
                using (var managementObjectCollection = Task.Run(() => searcher.Get()).Result)
                {
                    return managementObjectCollection.ToList();
                }
            }
        }

        public IEnumerable<ManagementObject> GetManagementObjects(string name)
        {
            // name is a WMI class path, and GetInstances enumerates every instance of that class.
            using (var mc = new ManagementClass(name))
            {
                using (var managementObjectCollection = Task.Run(() => mc.GetInstances()).Result)
                {
                    return managementObjectCollection.ToList();
                }
            }
        }

        public int GetOwner(ManagementObject mo, out object[] ownerInfo)
        {
            // After InvokeMethod returns, the two slots hold GetOwner's out values: the user name,
            // then the domain.
            ownerInfo = new object[] { string.Empty, string.Empty };
            return mo.InvokeMethod("GetOwner", ownerInfo).To<int>();
        }

        public int GetOwnerSid(ManagementObject mo, out object[] ownerSid)
        {
            ownerSid = new object[] { string.Empty };
            return mo.InvokeMethod("GetOwnerSid", ownerSid).To<int>();
        }

        public int SetDnsServerSearchOrder(ManagementObject mo, IEnumerable<string> servers)
        {
            using (var parameters = mo.GetMethodParameters("SetDNSServerSearchOrder"))
            {
                // When IsNotEmpty is false, null is sent for the server list instead of an array.
                parameters["DNSServerSearchOrder"] = servers.IsNotEmpty() ? servers.ToArray() : null;
                var output = mo.InvokeMethod("SetDNSServerSearchOrder", parameters, null);
                return output["ReturnValue"].To<int>();
            }
        }
    }
}
