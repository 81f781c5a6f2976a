/*
 * Returns a Win32UserAccount either without arguments or for a given session ID.
 */
namespace DraraRel.WindowsAgent.Common.Windows
{
    public interface IUserAccountProvider
    {
        Win32UserAccount GetUserInfo();
        Win32UserAccount GetUserInfo(int sessionId);
    }
}
