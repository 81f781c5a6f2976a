/*
 * Plain property bag carrying running and encrypted flags, version, host and user names, the last
 * API sync as text, and a status code.
 */
namespace DraraRel.WindowsAgent.Common.TrayIcons
{
    public class TrayIconStatus
    {
        public TrayIconStatus()
        {
        }

        public bool IsRunning { get; set; }

        public bool IsEncrypted { get; set; }

        public string Version { get; set; }

        public string Hostname { get; set; }

        public string Username { get; set; }

        public string LastApiSync { get; set; }

        public TrayIconStatusCode ErrorCode { get; set; }
    }
}
