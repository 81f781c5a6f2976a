/*
 * Contract for starting a process from a ProcessStartInfo, with a flag selecting background mode.
 */
using System.Diagnostics;

namespace DraraRel.WindowsAgent.Utils
{
    public interface IProcessExecuter
    {
        void Execute(ProcessStartInfo startInfo, bool backgroundMode);
    }
}
