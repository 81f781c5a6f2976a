/*
 * Holds a set of local domains together with the IPv4 and IPv6 resolvers that answer them.
 */
using System.Collections.Generic;
using DraraRel.WindowsAgent.Common.Extensions;

namespace DraraRel.WindowsAgent.Dns
{
    public class DashboardLocalDomains
    {
        public IEnumerable<string> Domains { get; set; }

        public IEnumerable<string> ResolversIpV4 { get; set; }

        public IEnumerable<string> ResolversIpV6 { get; set; }

        /// <summary>
        /// Domains alone are not enough: at least one IPv4 or IPv6 resolver must also be present
        /// for this to be true.
        /// </summary>
        public bool HasLocalDomains => Domains.IsNotEmpty() && (ResolversIpV4.IsNotEmpty() || ResolversIpV6.IsNotEmpty());
    }
}
