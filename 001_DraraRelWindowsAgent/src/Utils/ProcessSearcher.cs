/*
 * Finds the explorer process in a given session and returns its ID, or null when that session has
 * none.
 */
using System.Diagnostics;
using System.Linq;

namespace DraraRel.WindowsAgent.Utils
{
    public class ProcessSearcher : IProcessSearcher
    {
        public int? FindExplorerProcessId(int sessionId)
        {
            var processes = Process.GetProcessesByName("explorer");
            var id = processes.FirstOrDefault(o => o.SessionId == sessionId)?.Id;
            // The ID is already copied into id, so every Process handle can be disposed before
            // returning.
            System.Array.ForEach(processes, o => o.Dispose());
            return id;
        }
    }
}
