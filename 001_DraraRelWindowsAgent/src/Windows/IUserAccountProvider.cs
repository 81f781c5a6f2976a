/*
 * Declares the lookups a Windows user-account source must offer: by name, name plus domain or an
 * existing UserAccount, from the registry, or by an optional session id, each returning a
 * Win32UserAccount except GetUserAccount.
 */
using DraraRel.Agent.Common.Services.Utilities;

namespace DraraRel.WindowsAgent.Windows
{
    public interface IUserAccountProvider
    {
        Win32UserAccount Search(string username);
        Win32UserAccount Search(string username, string domain);
        Win32UserAccount Search(UserAccount userAccount);

        Win32UserAccount GetUserInfoFromRegistry(string username);
        Win32UserAccount GetLastLoggedOnUserFromRegistry();

        /// <summary>
        /// The only member returning the plain UserAccount type, which one Search overload and one
        /// GetUserInfo overload also take as input.
        /// </summary>
        UserAccount GetUserAccount(int? sessionId);
        Win32UserAccount GetUserInfo(int? sessionId);
        Win32UserAccount GetUserInfo(int? sessionId, string username);
        Win32UserAccount GetUserInfo(int? sessionId, string username, string domain);
        Win32UserAccount GetUserInfo(int? sessionId, UserAccount userAccount);
    }
}
