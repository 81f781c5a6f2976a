/*
 * A disposable synchronizer that can be started and stopped and raises ConfigurationChanged.
 * SyncProcess matches the System.Timers.Timer Elapsed handler signature, so it can be subscribed
 * directly.
 */
using DraraRel.WindowsAgent.Clients;
using System;
using System.Timers;

namespace DraraRel.WindowsAgent.LocalDomains
{
    public interface ILocalDomainsSynchronizer : IDisposable
    {
        event ConfigurationChangedEventHandler ConfigurationChanged;

        ILocalHostManager LocalHostManager { get; set; }

        void Stop();

        void Start();

        void SyncProcess(object sender, ElapsedEventArgs e);
    }
}
