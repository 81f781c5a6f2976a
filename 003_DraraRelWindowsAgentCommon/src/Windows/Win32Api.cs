/*
 * Finds the user signed in to a Remote Desktop Services session through Vanara's WTSApi32 P/Invoke
 * wrappers. Without an id it enumerates sessions on the current server, keeps active or connected
 * ones, reads each one's WTSINFO and picks the one with the latest input; with an id it reads that
 * session directly. A failed call, or no usable session, gives null.
 */
using System.Collections.Generic;
using System.Linq;
using DraraRel.WindowsAgent.Common.Extensions;
using Vanara.PInvoke;

namespace DraraRel.WindowsAgent.Common.Windows
{
    public class Win32Api : IWin32Api
    {
        #region Public methods
        public UserAccount GetUserAccount()
        {
            var server = WTSApi32.HWTSSERVER.WTS_CURRENT_SERVER_HANDLE;
            var classType = WTSApi32.WTS_INFO_CLASS.WTSSessionInfo;
            var isSuccess = WTSApi32.WTSEnumerateSessionsEx(server, out var sessionInfos);
            if (isSuccess)
            {
                var userInfos = new List<WTSApi32.WTSINFO>();
                var activeSessions = sessionInfos.Where(o => o.State == WTSApi32.WTS_CONNECTSTATE_CLASS.WTSActive || o.State == WTSApi32.WTS_CONNECTSTATE_CLASS.WTSConnected);
                foreach (var sessionInfo in activeSessions)
                {
                    // A session whose query fails is skipped without notice.
                    if (WTSApi32.WTSQuerySessionInformation(server, sessionInfo.SessionId, classType, out var dataHandler, out var dataSize))
                    {
                        // The buffer from the query is released by the using once the structure
                        // has been copied out of it.
                        using (dataHandler)
                        {
                            var sessionUserInfo = dataHandler.ToStructure<WTSApi32.WTSINFO>(dataSize);
                            sessionUserInfo.SessionId = sessionInfo.SessionId;
                            userInfos.Add(sessionUserInfo);
                        }
                    }
                }

                if (userInfos.IsNotEmpty())
                {
                    // The largest LastInputTime wins: with session 1 at 100 and session 2 at 250,
                    // session 2 is returned.
                    var userInfo = userInfos.OrderByDescending(o => o.LastInputTime).First();
                    return new UserAccount
                    {
                        SessionId = (int)userInfo.SessionId,
                        Username = userInfo.UserName,
                        Domain = userInfo.Domain
                    };
                }
            }

            return null;
        }

        public UserAccount GetUserAccount(int sessionId)
        {
            var server = WTSApi32.HWTSSERVER.WTS_CURRENT_SERVER_HANDLE;
            var classType = WTSApi32.WTS_INFO_CLASS.WTSSessionInfo;

            // The int id is cast to uint, so -1 becomes 4294967295.
            var isSuccess = WTSApi32.WTSQuerySessionInformation(server, (uint)sessionId, classType, out var dataHandler, out var dataSize);
            if (isSuccess)
            {
                using (dataHandler)
                {
                    var userInfo = dataHandler.ToStructure<WTSApi32.WTSINFO>(dataSize);
                    // An empty UserName is still returned here; UserAccountProvider treats it as
                    // not found.
                    return new UserAccount
                    {
                        SessionId = sessionId,
                        Username = userInfo.UserName,
                        Domain = userInfo.Domain
                    };
                }
            }

            return null;
        }
        #endregion
    }
}
