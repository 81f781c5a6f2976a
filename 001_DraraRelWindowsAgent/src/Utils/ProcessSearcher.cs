using System.Diagnostics;
using System.Linq;

namespace DraraRel.WindowsAgent.Utils
{
    public class ProcessSearcher : IProcessSearcher
    {
        public int? FindExplorerProcessId(int sessionId)
        {
            using (var process = Process.GetProcessesByName("explorer").FirstOrDefault(o => o.SessionId == sessionId))
            {
                return process?.Id;
            }
        }
    }
}
