/*
 * Contract for finding the explorer process id in a session, returned as nullable.
 */
namespace DraraRel.WindowsAgent.Utils
{
    public interface IProcessSearcher
    {
        int? FindExplorerProcessId(int sessionId);
    }
}
