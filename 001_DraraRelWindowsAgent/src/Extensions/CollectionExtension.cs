/*
 * Turns lists of strings into DNS client types or DNS record types, and drops any entry that maps
 * to the enum's default value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DraraRel.WindowsAgent.Dns;

namespace DraraRel.WindowsAgent.Extensions
{
    public static class CollectionExtension
    {
        /// <summary>
        /// Strings that ToDnsClientType does not recognize become None; any result equal to the
        /// enum default is removed here.
        /// </summary>
        public static IEnumerable<DnsClientType> ToValidDnsClientTypes(this IEnumerable<string> @this)
        {
            return @this.ToDnsClientTypes().Where(o => o != default(DnsClientType));
        }

        public static IEnumerable<DnsClientType> ToDnsClientTypes(this IEnumerable<string> @this)
        {
            return @this.Select(o => o.ToDnsClientType());
        }

        public static IEnumerable<ARSoft.Tools.Net.Dns.RecordType> ToValidDnsRecordTypes(this IEnumerable<string> @this)
        {
            return @this.Select(o =>
            {
                // The parse result is ignored: a failed case-insensitive parse leaves the default
                // value, which the Where below removes along with any string that names the
                // default itself.
                Enum.TryParse(o, true, out ARSoft.Tools.Net.Dns.RecordType recordType);
                return recordType;
            }).Where(o => o != default(ARSoft.Tools.Net.Dns.RecordType));
        }
    }
}
