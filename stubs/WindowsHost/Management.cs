// Stand-in for System.Management (WMI) on machines without Windows: the classes and members the
// agent calls, answering its queries from this machine's real adapters, routes, OS, processor,
// board and accounts (see WmiClasses.cs); what the agent writes goes to HostState.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using WindowsHost;

namespace System.Management
{
    public class ManagementBaseObject : IDisposable
    {
        protected readonly Dictionary<string, object> Values;

        public ManagementBaseObject(string className, Dictionary<string, object> values)
        {
            ClassName = className;
            Values = values;
        }

        public string ClassName { get; }

        public object this[string propertyName]
        {
            get => Values.TryGetValue(propertyName, out var value) ? value : null;
            set => Values[propertyName] = value;
        }

        public void Dispose()
        {
        }
    }

    public class InvokeMethodOptions
    {
    }

    public class ManagementObject : ManagementBaseObject
    {
        public ManagementObject(string className, Dictionary<string, object> values)
            : base(className, values)
        {
        }

        /// <summary>
        /// The rows of another class that belong to the same interface (here, the adapter of a configuration).
        /// </summary>
        public ManagementObjectCollection GetRelated(string relatedClass)
        {
            return new ManagementObjectCollection(WmiClasses.GetInstances(relatedClass).Where(o => Equals(o["InterfaceIndex"], this["InterfaceIndex"])));
        }

        public ManagementBaseObject GetMethodParameters(string methodName)
        {
            return new ManagementBaseObject(methodName, new Dictionary<string, object>());
        }

        /// <summary>
        /// Runs a WMI method of the row's class; ReturnValue 0 is success, 1 an unknown method.
        /// </summary>
        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, InvokeMethodOptions options)
        {
            var result = WmiClasses.Invoke(this, methodName, inParameters);
            return new ManagementBaseObject("__PARAMETERS", new Dictionary<string, object> { ["ReturnValue"] = (uint)result });
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> _objects;

        internal ManagementObjectCollection(IEnumerable<ManagementObject> objects)
        {
            _objects = objects.ToList();
        }

        public int Count => _objects.Count;

        public IEnumerator GetEnumerator() => _objects.GetEnumerator();

        public void CopyTo(ManagementBaseObject[] objectCollection, int index)
        {
            for (var i = 0; i < _objects.Count; i++)
            {
                objectCollection[index + i] = _objects[i];
            }
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string _query;

        public ManagementObjectSearcher(string query)
        {
            _query = query;
        }

        public ManagementObjectSearcher(string scope, string query)
            : this(query)
        {
        }

        /// <summary>
        /// "SELECT … FROM Class [WHERE Property = 'value' [AND …]]"; every property of a row is returned.
        /// </summary>
        public ManagementObjectCollection Get()
        {
            var match = Regex.Match(_query, @"\bFROM\s+(\w+)(?:\s+WHERE\s+(.*))?$", RegexOptions.IgnoreCase);
            if (!match.Success)
            {
                throw new ManagementException("Invalid query");
            }

            var rows = WmiClasses.GetInstances(match.Groups[1].Value);
            foreach (Match condition in Regex.Matches(match.Groups[2].Value, @"(\w+)\s*=\s*'([^']*)'"))
            {
                rows = rows.Where(o => string.Equals(Convert.ToString(o[condition.Groups[1].Value], CultureInfo.InvariantCulture), condition.Groups[2].Value, StringComparison.OrdinalIgnoreCase));
            }
            return new ManagementObjectCollection(rows);
        }

        public void Dispose()
        {
        }
    }

    public class ManagementClass : IDisposable
    {
        private readonly string _className;

        /// <summary>
        /// A class name, alone or after a namespace path and ':'.
        /// </summary>
        public ManagementClass(string path)
        {
            _className = path.Substring(path.LastIndexOf(':') + 1);
        }

        public ManagementObjectCollection GetInstances() => new ManagementObjectCollection(WmiClasses.GetInstances(_className));

        public void Dispose()
        {
        }
    }

    public class ManagementException : Exception
    {
        public ManagementException(string message)
            : base(message)
        {
        }
    }

    public static class ManagementDateTimeConverter
    {
        /// <summary>
        /// DMTF datetime "yyyyMMddHHmmss.ffffff+UUU" (offset in minutes).
        /// </summary>
        public static DateTime ToDateTime(string dmtfDate)
        {
            if (dmtfDate == null || dmtfDate.Length < 21)
            {
                throw new ArgumentOutOfRangeException(nameof(dmtfDate));
            }

            var local = DateTime.ParseExact(dmtfDate.Substring(0, 21), "yyyyMMddHHmmss.ffffff", CultureInfo.InvariantCulture);
            var offset = int.Parse(dmtfDate.Substring(21), CultureInfo.InvariantCulture);
            return DateTime.SpecifyKind(local.AddMinutes(-offset), DateTimeKind.Utc).ToLocalTime();
        }
    }
}
