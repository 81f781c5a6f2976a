/*
 * Runs WMI queries and method calls through System.Management. Each query runs Get or GetInstances
 * on the thread pool and blocks on Result, then copies the objects into a list before the
 * collection is disposed. Method calls go through one helper that sets a single input parameter,
 * invokes the method and returns its ReturnValue as an int.
 */
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Threading.Tasks;
using DraraRel.WindowsAgent.Common.Extensions;

namespace DraraRel.WindowsAgent.Common.Utils
{
    public class ManagementObjectProvider : IManagementObjectProvider
    {
        #region Public methods
        public ManagementObject FindManagementObject(string query)
        {
            using var searcher = new ManagementObjectSearcher(query);
            // Result blocks the calling thread, and a failure arrives wrapped in an
            // AggregateException.
            using var mosCollection = Task.Run(() => searcher.Get()).Result;
            // Null when the query matches nothing.
            return mosCollection.OfType<ManagementObject>().FirstOrDefault();
        }

        public IEnumerable<ManagementObject> FindManagementObjects(string scope, string query)
        {
            using var searcher = new ManagementObjectSearcher(scope, query);
            using var mosCollection = Task.Run(() => searcher.Get()).Result;

            // ToList copies the objects out before the using disposes the collection at return.
            return mosCollection.ToList();
        }

        public IEnumerable<ManagementObject> GetManagementObjects(string name)
        {
            using var mc = new ManagementClass(name);
            using var mosCollection = Task.Run(() => mc.GetInstances()).Result;

            return mosCollection.ToList();
        }

        public int SetDnsServerSearchOrder(ManagementObject mo, IEnumerable<string> servers)
        {
            // A null or empty server list is sent as null rather than as an empty array.
            var args = servers.IsNotEmpty() ? servers.ToArray() : null;
            return InvokeManagementObjectMethod(mo, "SetDNSServerSearchOrder", "DNSServerSearchOrder", args);
        }

        public int SetServiceStartType(ManagementObject mo, string startType)
        {
            return InvokeManagementObjectMethod(mo, "ChangeStartMode", "StartMode", startType);
        }
        #endregion

        #region Private methods
        private int InvokeManagementObjectMethod(ManagementObject mo, string methodName, string parameterName, object value)
        {
            using var methodParams = mo.GetMethodParameters(methodName);

            methodParams[parameterName] = value;

            var result = mo.InvokeMethod(methodName, methodParams, null);

            return result["ReturnValue"].To<int>();
        }
        #endregion
    }
}
