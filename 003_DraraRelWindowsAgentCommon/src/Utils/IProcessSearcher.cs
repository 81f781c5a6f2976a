/*
 * Contract for looking up process IDs: a session's explorer process, or this one.
 */
namespace DraraRel.WindowsAgent.Common.Utils
{
    public interface IProcessSearcher
    {
        int? FindExplorerProcessId(int sessionId);
        int FindCurrentProcessId();
    }
}
