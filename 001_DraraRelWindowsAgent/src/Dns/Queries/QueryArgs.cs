/*
 * Bundles what tray-icon TXT answers need: IPv4 and IPv6 local-domain managers, the IPv6 flag,
 * current status, and fallback domain groups.
 */
using System.Collections.Generic;
using DraraRel.WindowsAgent.Common.TrayIcons;
using DraraRel.WindowsAgent.LocalDomains;

namespace DraraRel.WindowsAgent.Dns.Queries
{
    public class QueryArgs
    {
        public ILocalDomainsManager LocalDomainsManagerIpv4 { get; set; }

        public ILocalDomainsManager LocalDomainsManagerIpv6 { get; set; }

        public bool Ipv6Enabled { get; set; }

        public TrayIconStatus TrayIconStatus { get; set; }

        public Dictionary<string, IEnumerable<string>> LocalDomains { get; set; }
    }
}
