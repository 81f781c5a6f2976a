/*
 * Starts a process from a ProcessStartInfo with a background-mode flag, or runs one and returns
 * its output text, optionally standard error.
 */
using System.Diagnostics;
using System.Threading.Tasks;

namespace DraraRel.WindowsAgent.Common.Utils
{
    public interface IProcessExecuter
    {
        void Execute(ProcessStartInfo startInfo, bool backgroundMode);
        Task<string> ExecuteWithOutput(ProcessStartInfo startInfo, bool standardError);
    }
}
