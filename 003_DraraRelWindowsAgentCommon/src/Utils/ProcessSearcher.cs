using System.Diagnostics;
using System.Linq;

namespace DraraRel.WindowsAgent.Common.Utils
{
    public class ProcessSearcher : IProcessSearcher
    {
        public int? FindExplorerProcessId(int sessionId)
        {
            // Only the first explorer in the session is taken; every Process object from the
            // array is disposed.
            var processes = Process.GetProcessesByName("explorer");
            // Returns null when the session has no explorer running, for example before the
            // shell starts.
            var id = processes.FirstOrDefault(o => o.SessionId == sessionId)?.Id;
            System.Array.ForEach(processes, o => o.Dispose());
            return id;
        }

        public int FindCurrentProcessId()
        {
            using (var proc = Process.GetCurrentProcess())
            {
                return proc.Id;
            }
        }
    }
}
