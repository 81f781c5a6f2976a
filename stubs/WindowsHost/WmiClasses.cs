// Stand-in for the WMI classes the agent reads (not WMI): rows built from this machine's real
// network interfaces (System.Net.NetworkInformation), routes (/proc/net), OS (/etc/os-release),
// processor (/proc/cpuinfo), board (/sys/class/dmi), accounts (/etc/passwd) and the services
// listed in HostState; DNS servers the agent sets are kept in HostState and win over the real ones.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace WindowsHost
{
    internal static class WmiClasses
    {
        private const int Ipv4 = 2;
        private const int Ipv6 = 23;

        public static IEnumerable<ManagementObject> GetInstances(string className)
        {
            switch (className.ToLowerInvariant())
            {
                case "win32_networkadapterconfiguration":
                    // Every adapter row reports IPEnabled true in this stub, where WMI reports
                    // false for adapters without TCP/IP bound; only interfaces that expose IPv4
                    // properties appear at all.
                    return Interfaces().Select(o => Row(className,
                        ("InterfaceIndex", (uint)o.Index), ("SettingID", o.Nic.Id), ("Description", o.Nic.Description),
                        ("IPEnabled", true), ("MACAddress", o.Nic.GetPhysicalAddress().ToString()),
                        ("DNSServerSearchOrder", DnsServers(o, Ipv4)),
                        ("DNSDomainSuffixSearchOrder", SearchDomains())));
                case "win32_networkadapter":
                    return Interfaces().Select(o => Row(className, ("InterfaceIndex", (uint)o.Index), ("DeviceID", o.Index.ToString())));
                case "msft_dnsclientserveraddress":
                    return Interfaces().SelectMany(o => new[] { Ipv4, Ipv6 }.Select(family => Row(className,
                        ("InterfaceIndex", (uint)o.Index), ("InterfaceAlias", o.Nic.Name), ("AddressFamily", (ushort)family),
                        ("ServerAddresses", DnsServers(o, family) ?? new string[0]))));
                case "msft_netroute":
                    return DefaultRoutes().Select(o => Row(className,
                        ("InterfaceIndex", (uint)o.Index), ("AddressFamily", (ushort)o.Family),
                        ("DestinationPrefix", o.Family == Ipv4 ? "0.0.0.0/0" : "::/0")));
                case "win32_ip4routetable":
                    return DefaultRoutes().Where(o => o.Family == Ipv4).Select(o => Row(className,
                        ("InterfaceIndex", o.Index), ("Destination", "0.0.0.0"), ("Mask", "0.0.0.0")));
                case "win32_operatingsystem":
                    return new[] { Row(className, ("Caption", OsCaption())) };
                case "win32_processor":
                    var cpu = CpuInfo();
                    return new[] { Row(className, ("Manufacturer", cpu("vendor_id")), ("UniqueId", null),
                        ("ProcessorId", string.Join("-", cpu("cpu family"), cpu("model"), cpu("stepping"))), ("Name", cpu("model name"))) };
                case "win32_baseboard":
                    return new[] { Row(className, ("Manufacturer", Dmi("board_vendor")), ("SerialNumber", Dmi("board_serial") ?? Dmi("product_uuid"))) };
                case "win32_useraccount":
                    return UserAccounts();
                case "win32_service":
                    return HostState.ReadServices().Select(o => Row(className, ("Name", o[0]), ("State", o[1]), ("StartMode", o[2])));
                default:
                    throw new ManagementException($"Invalid class {className}");
            }
        }

        public static int Invoke(ManagementObject row, string methodName, ManagementBaseObject parameters)
        {
            switch ($"{row.ClassName}.{methodName}".ToLowerInvariant())
            {
                case "win32_networkadapterconfiguration.setdnsserversearchorder":
                    HostState.SetDnsServers(Convert.ToInt32(row["InterfaceIndex"]), Ipv4, parameters?["DNSServerSearchOrder"] as string[]);
                    return 0;
                // Enable and Disable report success without changing the interface; in Windows
                // these methods enable or disable the device itself.
                case "win32_networkadapter.enable":
                case "win32_networkadapter.disable":
                    return 0;
                case "win32_service.changestartmode":
                    var services = HostState.ReadServices();
                    var service = services.First(o => o[0] == (string)row["Name"]);
                    service[2] = (string)parameters["StartMode"];
                    HostState.WriteServices(services);
                    return 0;
                default:
                    return 1;
            }
        }

        private static ManagementObject Row(string className, params (string Name, object Value)[] values)
        {
            return new ManagementObject(className, values.ToDictionary(o => o.Name, o => o.Value));
        }

        private class Interface
        {
            public NetworkInterface Nic;
            public int Index;
        }

        private static IEnumerable<Interface> Interfaces()
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                int index;
                try
                {
                    index = nic.GetIPProperties().GetIPv4Properties().Index;
                }
                catch (Exception)
                {
                    continue;
                }
                yield return new Interface { Nic = nic, Index = index };
            }
        }

        private static string[] DnsServers(Interface nic, int family)
        {
            var set = HostState.GetDnsServers(nic.Index, family);
            if (set != null)
            {
                return set;
            }

            var addressFamily = family == Ipv4 ? AddressFamily.InterNetwork : AddressFamily.InterNetworkV6;
            var servers = nic.Nic.GetIPProperties().DnsAddresses.Where(o => o.AddressFamily == addressFamily).Select(o => o.ToString()).ToArray();
            return servers.Length > 0 ? servers : null;
        }

        private static string[] SearchDomains()
        {
            return File.Exists("/etc/resolv.conf")
                ? File.ReadAllLines("/etc/resolv.conf").Where(o => o.StartsWith("search ") || o.StartsWith("domain "))
                    .SelectMany(o => o.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries).Skip(1)).Distinct().ToArray()
                : new string[0];
        }

        private class Route
        {
            public int Index;
            public int Family;
        }

        /// <summary>
        /// Default routes of the kernel's tables: destination 0 in /proc/net/route, ::/0 in
        /// /proc/net/ipv6_route (loopback's unreachable entries left out).
        /// </summary>
        private static IEnumerable<Route> DefaultRoutes()
        {
            var indexes = Interfaces().ToDictionary(o => o.Nic.Name, o => o.Index);
            var routes = new List<Route>();
            if (File.Exists("/proc/net/route"))
            {
                routes.AddRange(File.ReadAllLines("/proc/net/route").Skip(1).Select(o => o.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
                    .Where(o => o.Length > 7 && o[1] == "00000000" && o[7] == "00000000" && indexes.ContainsKey(o[0]))
                    .Select(o => new Route { Index = indexes[o[0]], Family = Ipv4 }));
            }
            if (File.Exists("/proc/net/ipv6_route"))
            {
                routes.AddRange(File.ReadAllLines("/proc/net/ipv6_route").Select(o => o.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
                    .Where(o => o.Length > 9 && o[0] == new string('0', 32) && o[1] == "00" && o[9] != "lo" && indexes.ContainsKey(o[9]))
                    .Select(o => new Route { Index = indexes[o[9]], Family = Ipv6 }));
            }
            return routes.GroupBy(o => new { o.Index, o.Family }).Select(o => o.First());
        }

        private static string OsCaption()
        {
            var line = File.Exists("/etc/os-release") ? File.ReadAllLines("/etc/os-release").FirstOrDefault(o => o.StartsWith("PRETTY_NAME=")) : null;
            return line?.Substring("PRETTY_NAME=".Length).Trim('"') ?? Environment.OSVersion.ToString();
        }

        private static Func<string, string> CpuInfo()
        {
            var lines = File.Exists("/proc/cpuinfo") ? File.ReadAllLines("/proc/cpuinfo") : new string[0];
            return key => lines.Select(o => o.Split(new[] { ':' }, 2)).Where(o => o.Length == 2 && o[0].Trim() == key).Select(o => o[1].Trim()).FirstOrDefault();
        }

        private static string Dmi(string name)
        {
            try
            {
                var value = File.ReadAllText(Path.Combine("/sys/class/dmi/id", name)).Trim();
                return value.Length > 0 ? value : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Accounts of /etc/passwd as local accounts of this machine; the SID is made from the
        /// machine name and the uid, as Windows makes one from the machine's and the account's ids.
        /// </summary>
        private static IEnumerable<ManagementObject> UserAccounts()
        {
            var machine = Environment.MachineName;
            using var sha = SHA1.Create();
            var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(machine));
            var machineSid = $"S-1-5-21-{BitConverter.ToUInt32(hash, 0)}-{BitConverter.ToUInt32(hash, 4)}-{BitConverter.ToUInt32(hash, 8)}";
            // Every account comes back with Disabled false and Status OK, whereas Windows reports
            // each local account's actual state.
            return File.ReadAllLines("/etc/passwd").Select(o => o.Split(':')).Where(o => o.Length >= 5).Select(o => Row("Win32_UserAccount",
                ("Name", o[0]), ("Domain", machine), ("Caption", $"{machine}\\{o[0]}"), ("FullName", o[4].Split(',')[0]),
                ("SID", $"{machineSid}-{o[2]}"), ("LocalAccount", true), ("Disabled", false), ("AccountType", 512u),
                ("SIDType", (byte)1), ("Status", "OK"), ("Description", o[4])));
        }
    }
}
