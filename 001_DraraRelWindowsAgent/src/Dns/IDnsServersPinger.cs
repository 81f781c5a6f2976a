/*
 * Pinger contract: DNS clients grouped by DnsClientType and set up per IP version string.
 * PingDnsServersReachability returns a bool, and a PingDnsServersFailed event is exposed. The
 * pinger can be started, stopped, cancelled and disposed.
 */
using DraraRel.WindowsAgent.Clients;
using DraraRel.WindowsAgent.Windows;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace DraraRel.WindowsAgent.Dns
{
    public interface IDnsServersPinger : IThreadCancelable, IDisposable
    {
        event PingDnsServersFailedEventHandler PingDnsServersFailed;

        IWindowsAgent WindowsAgent { get; set; }
        ILocalHostManager LocalHostManager { get; set; }
        ConcurrentDictionary<DnsClientType, List<DnsClientWrapper>> Clients { get; }

        void InitializeClients(string ipVersion);
        bool PingDnsServersReachability(bool pingCycle, bool checkCancellation);
        void Start();
        void Stop();
    }
}
