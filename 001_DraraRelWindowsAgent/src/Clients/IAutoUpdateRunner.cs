/*
 * Start and stop contract for update checking; its handler has the Elapsed signature of
 * System.Timers.Timer.
 */
using System;
using System.Timers;

namespace DraraRel.WindowsAgent.Clients
{
    public interface IAutoUpdateRunner: IDisposable
    {
        void Stop();
        void Start();
        void AutoUpdateProcess(object sender, ElapsedEventArgs e);
    }
}
