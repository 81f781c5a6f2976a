/*
 * Service host contract: machine ID, settable GDPR and validation flags, the fail-open manager,
 * and ways to stop with an exception, restart, or run as a console app.
 */
using DraraRel.WindowsAgent.Clients;
using System;

namespace DraraRel.WindowsAgent
{
    public interface IWindowsAgent
    {
        string MachineId { get; }
        bool Gdpr { get; set; }
        bool Validated { get; set; }
        IFailOpenManager FailOpenManager { get; }

        void StopService(Exception exception);
        void RestartService();
        void RunAsConsole(string[] args);
    }
}
