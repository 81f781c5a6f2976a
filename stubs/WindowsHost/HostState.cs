// Stand-in for the Windows host (not Windows): the one state folder in which the WMI and service
// stand-ins keep what the agent writes, so later reads, the netsh/ipconfig stand-ins and a person
// see it. WINDOWS_HOST_STATE points it elsewhere; the default is <temp>/windows-host.
//   adapters/<interface index>.<2|23>   DNS servers set for that adapter and address family, one a line
//   services                            "<name> <Running|Stopped> <Auto|Manual|Disabled>", one service a line
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace WindowsHost
{
    public static class HostState
    {
        public static string Folder
        {
            get
            {
                var folder = Environment.GetEnvironmentVariable("WINDOWS_HOST_STATE");
                folder = string.IsNullOrEmpty(folder) ? Path.Combine(Path.GetTempPath(), "windows-host") : folder;
                Directory.CreateDirectory(Path.Combine(folder, "adapters"));
                return folder;
            }
        }

        /// <summary>
        /// The servers set for an adapter, or null when none were set (the adapter's own apply).
        /// </summary>
        public static string[] GetDnsServers(int index, int family)
        {
            var file = Path.Combine(Folder, "adapters", $"{index}.{family}");
            return File.Exists(file) ? File.ReadAllLines(file).Where(o => o.Trim().Length > 0).ToArray() : null;
        }

        public static void SetDnsServers(int index, int family, IEnumerable<string> servers)
        {
            var file = Path.Combine(Folder, "adapters", $"{index}.{family}");
            if (servers == null)
            {
                File.Delete(file);
            }
            else
            {
                File.WriteAllLines(file, servers);
            }
        }

        public static List<string[]> ReadServices()
        {
            var file = Path.Combine(Folder, "services");
            return File.Exists(file)
                ? File.ReadAllLines(file).Select(o => o.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries)).Where(o => o.Length >= 3).ToList()
                : new List<string[]>();
        }

        public static void WriteServices(IEnumerable<string[]> services)
        {
            File.WriteAllLines(Path.Combine(Folder, "services"), services.Select(o => string.Join(" ", o)));
        }
    }
}
