/*
 * Carries whether a settings restore succeeded, its interface protocol, and the original DNS
 * server list.
 */
using System.Collections.Generic;

namespace DraraRel.WindowsAgent.Dns
{
    public class RestoreSettingsResult
    {
        public bool Success { get; set; }
        public string InterfaceProtocol { get; set; }
        public IEnumerable<string> OriginalDnsServers { get; set; }
    }
}
