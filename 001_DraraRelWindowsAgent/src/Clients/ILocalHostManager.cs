/*
 * Contract for the component that keeps per-host state in concurrent dictionaries. These hold host
 * info keyed by EDNS0 local option type, stored route interface data keyed by int, local domain
 * managers and DNS clients per protocol, and local IP addresses mapped to ints. WindowsAgent,
 * DnsProxy and ClientId are settable. UpdateHostInfo has an overload with the timer Elapsed
 * signature, so it can serve as a timer handler. BuildFakeInterfaceInfo builds route interface
 * data from a protocol, local domains and DNS servers.
 */
using DraraRel.WindowsAgent.Dns;
using DraraRel.WindowsAgent.Dns.Edns0;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using ARSoft.Tools.Net.Dns;
using System.Timers;
using DraraRel.WindowsAgent.LocalDomains;
using DraraRel.WindowsAgent.Networks.Interfaces;
using DraraRel.WindowsAgent.Routes;
using DraraRel.WindowsAgent.Windows;

namespace DraraRel.WindowsAgent.Clients
{
    public interface ILocalHostManager : IThreadCancelable, IDisposable
    {
        IWindowsAgent WindowsAgent { get; set; }
        IDnsProxy DnsProxy { get; set; }
        string ClientId { get; set; }

        ConcurrentDictionary<EDns0LocalOptionType, object> HostInfo { get; }
        ConcurrentDictionary<int, IEnumerable<DefaultRouteInterfaceInfo>> BackupData { get; }
        ConcurrentDictionary<InterfaceProtocolType, ILocalDomainsManager> LocalDomainsManagers { get; }
        DashboardLocalDomains LocalDomains { get; }
        ConcurrentDictionary<InterfaceProtocolType, IDnsClientBase> LocalClients { get; }
        ConcurrentDictionary<string, int> LocalIpAddresses { get; }
        bool IsDnsServerReachable { get; }

        void Start();
        void Stop();

        void UpdateHostInfo();
        void UpdateHostInfo(object sender, ElapsedEventArgs eventArgs);
        void UpdateUserInfo(int? sessionId);
        void LogLocalDomains();
        void InitializeHostInfo();

        DefaultRouteInterfaceInfo BuildFakeInterfaceInfo(InterfaceProtocolType protocol, IEnumerable<string> localDomains, IEnumerable<string> dnsServers);
    }
}
