/*
 * Returns a UserAccount either without arguments or for a given session ID.
 */
namespace DraraRel.WindowsAgent.Common.Windows
{
    public interface IWin32Api
    {
        UserAccount GetUserAccount();
        UserAccount GetUserAccount(int sessionId);
    }
}
