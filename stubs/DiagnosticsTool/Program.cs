// Stand-in for the vendor's DNS/network diagnostics tool (not the tool itself): run by the tray as
// `DraraRelDiagnostics.exe "<folder>"`, it writes what it can read of this machine's network set-up
// into that folder: interfaces and addresses, DNS servers and suffixes, routes, resolver files.
using System;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text;

public static class Program
{
    public static int Main(string[] args)
    {
        if (args.Length != 1 || !Directory.Exists(args[0]))
        {
            Console.Error.WriteLine("usage: DraraRelDiagnostics.exe <existing output folder>");
            return 2;
        }

        var interfaces = new StringBuilder();
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            var properties = nic.GetIPProperties();
            interfaces.AppendLine($"{nic.Name} [{nic.NetworkInterfaceType}] {nic.OperationalStatus} mac {nic.GetPhysicalAddress()}");
            interfaces.AppendLine($"  addresses: {string.Join(", ", properties.UnicastAddresses.Select(o => o.Address))}");
            interfaces.AppendLine($"  dns servers: {string.Join(", ", properties.DnsAddresses)}");
            interfaces.AppendLine($"  dns suffix: {properties.DnsSuffix}");
        }
        File.WriteAllText(Path.Combine(args[0], "interfaces.txt"), interfaces.ToString());

        foreach (var file in new[] { "/etc/resolv.conf", "/etc/hosts", "/proc/net/route", "/proc/net/ipv6_route" }.Where(File.Exists))
        {
            File.Copy(file, Path.Combine(args[0], file.Trim('/').Replace('/', '_') + ".txt"), true);
        }

        Console.WriteLine($"Diagnostics written to {args[0]}");
        return 0;
    }
}
