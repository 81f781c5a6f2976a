// Stand-in for Vanara.PInvoke.WTSApi32: the Terminal Services session calls the agent makes.
// Sessions are read from the Windows host stand-in's state folder (WINDOWS_HOST_STATE, default
// <temp>/windows-host), file "sessions", one line a session: "<id> <Active|Connected|Disconnected> <user> [domain]",
// the last line being the latest input. Without that file the user running the process holds active session 1.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Vanara.PInvoke
{
    public static class WTSApi32
    {
        public struct HWTSSERVER
        {
            public static readonly HWTSSERVER WTS_CURRENT_SERVER_HANDLE = default;
        }

        public enum WTS_INFO_CLASS
        {
            WTSUserName = 5,
            WTSDomainName = 7,
            WTSSessionInfo = 24
        }

        public enum WTS_CONNECTSTATE_CLASS
        {
            WTSActive,
            WTSConnected,
            WTSConnectQuery,
            WTSShadow,
            WTSDisconnected,
            WTSIdle,
            WTSListen,
            WTSReset,
            WTSDown,
            WTSInit
        }

        public struct WTS_SESSION_INFO_1
        {
            public uint SessionId;
            public WTS_CONNECTSTATE_CLASS State;
            public string pUserName;
            public string pDomainName;
        }

        public struct WTSINFO
        {
            public WTS_CONNECTSTATE_CLASS State;
            public uint SessionId;
            public string WinStationName;
            public string Domain;
            public string UserName;
            public long LastInputTime;
        }

        public sealed class SafeWTSMemoryHandle : IDisposable
        {
            private readonly object _value;

            internal SafeWTSMemoryHandle(object value)
            {
                _value = value;
            }

            /// <summary>
            /// Ignores size and returns the stored object cast to T, where the library marshals
            /// native memory into T; asking for a T such as string throws InvalidCastException.
            /// </summary>
            public T ToStructure<T>(uint size) => (T)_value;

            public void Dispose()
            {
            }
        }

        public static bool WTSEnumerateSessionsEx(HWTSSERVER hServer, out WTS_SESSION_INFO_1[] ppSessionInfo)
        {
            ppSessionInfo = ReadSessions().Select(o => new WTS_SESSION_INFO_1
            {
                SessionId = o.SessionId, State = o.State, pUserName = o.UserName, pDomainName = o.Domain
            }).ToArray();
            return true;
        }

        /// <summary>
        /// Ignores the server handle and infoClass: the buffer holds the session's whole WTSINFO,
        /// where Windows returns data of the class asked, such as a user name string for
        /// WTSUserName.
        /// </summary>
        public static bool WTSQuerySessionInformation(HWTSSERVER hServer, uint sessionId, WTS_INFO_CLASS infoClass,
            out SafeWTSMemoryHandle ppBuffer, out uint pBytesReturned)
        {
            var sessions = ReadSessions();
            var index = sessions.FindIndex(o => o.SessionId == sessionId);
            ppBuffer = index < 0 ? null : new SafeWTSMemoryHandle(sessions[index]);
            pBytesReturned = index < 0 ? 0u : 1u;
            return index >= 0;
        }

        private static List<WTSINFO> ReadSessions()
        {
            var folder = Environment.GetEnvironmentVariable("WINDOWS_HOST_STATE");
            var file = Path.Combine(string.IsNullOrEmpty(folder) ? Path.Combine(Path.GetTempPath(), "windows-host") : folder, "sessions");
            if (!File.Exists(file))
            {
                return new List<WTSINFO>
                {
                    new WTSINFO { SessionId = 1, State = WTS_CONNECTSTATE_CLASS.WTSActive, UserName = Environment.UserName, Domain = Environment.MachineName, LastInputTime = 1 }
                };
            }

            return File.ReadAllLines(file)
                .Select(o => o.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
                .Where(o => o.Length >= 3)
                .Select((o, i) => new WTSINFO
                {
                    SessionId = uint.Parse(o[0]),
                    State = (WTS_CONNECTSTATE_CLASS)Enum.Parse(typeof(WTS_CONNECTSTATE_CLASS), "WTS" + o[1], true),
                    UserName = o[2],
                    Domain = o.Length > 3 ? o[3] : null,
                    LastInputTime = i + 1
                })
                .ToList();
        }
    }
}
