using System;
using DraraRel.WindowsAgent.Clients;
using DraraRel.WindowsAgent.Windows;

namespace DraraRel.WindowsAgent.Dns
{
    /// <summary>
    /// The local DNS proxy: listens on the first free configured addresses and forwards queries.
    /// </summary>
    public interface IDnsProxy : IThreadCancelable, IDisposable
    {
        ILocalHostManager LocalHostManager { get; set; }
        IDnsServersPinger DnsServersPinger { get; set; }
        IFailOpenManager FailOpenManager { get; set; }

        bool Ipv6Enabled { get; }
        ListeningDnsServer ListeningDnsServerIpv4 { get; }
        ListeningDnsServer ListeningDnsServerIpv6 { get; }

        void Start();
        void Stop();
        void PingDnsServersForced();
        void SetUserRemoteId(int? userId);
    }
}
