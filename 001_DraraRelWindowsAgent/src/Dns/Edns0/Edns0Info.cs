/*
 * Carries host data for EDNS0 options: host values keyed by option type, a map from local address
 * to interface index, and routes per interface index.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using DraraRel.WindowsAgent.Routes;

namespace DraraRel.WindowsAgent.Dns.Edns0
{
    public class Edns0Info
    {
        public ConcurrentDictionary<EDns0LocalOptionType, object> HostInfo { get; set; }

        public ConcurrentDictionary<string, int> LocalIpAddresses { get; set; }

        public ConcurrentDictionary<int, IEnumerable<DefaultRouteInterfaceInfo>> BackupData { get; set; }
    }
}
