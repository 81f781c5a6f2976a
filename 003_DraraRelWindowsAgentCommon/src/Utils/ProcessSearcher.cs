using System.Diagnostics;
using System.Linq;

namespace DraraRel.WindowsAgent.Common.Utils
{
    public class ProcessSearcher : IProcessSearcher
    {
        public int? FindExplorerProcessId(int sessionId)
        {
            // Only the first explorer in the session is taken, and the remaining Process objects
            // from the array are not disposed.
            using (var process = Process.GetProcessesByName("explorer").FirstOrDefault(o => o.SessionId == sessionId))
            {
                // Returns null when the session has no explorer running, for example before the
                // shell starts.
                return process?.Id;
            }
        }

        public int FindECurrentProcessId()
        {
            using (var proc = Process.GetCurrentProcess())
            {
                return proc.Id;
            }
        }
    }
}
