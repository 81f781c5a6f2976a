/*
 * Plain data holder for the tray icon's view of agent status, version, hostname and last sync.
 */
namespace DraraRel.WindowsAgent.TrayIcon
{
    internal class Status
    {
        public bool IsRunning { get; set; }
        public bool IsEncrypted { get; set; }
        public string Version { get; set; }
        public string Hostname { get; set; }
        public string LastApiSync { get; set; }
    }
}
