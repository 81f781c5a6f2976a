/*
 * Gives short names for Windows session logon, unlock and logoff events.
 */
using System.ServiceProcess;

namespace DraraRel.WindowsAgent.Extensions
{
    public static class SessionChangeReasonExtension
    {
        public static string ToName(this SessionChangeReason @this)
        {
            switch (@this)
            {
                case SessionChangeReason.SessionLogon:
                    return "Logon";
                case SessionChangeReason.SessionUnlock:
                    return "Unlock";
                case SessionChangeReason.SessionLogoff:
                    return "Logoff";
                default:
                    // Other reasons, such as SessionLock or RemoteConnect, keep their full enum
                    // names, so "SessionLock" is not shortened to "Lock".
                    return @this.ToString();
            }
        }
    }
}
