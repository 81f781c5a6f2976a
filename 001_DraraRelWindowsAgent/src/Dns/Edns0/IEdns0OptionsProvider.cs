/*
 * Builds DnsQueryOptions from an Edns0Info, a DnsClientType and a fakeIpv4 flag. The three
 * overloads add no query context, a DnsMessage with the requester endpoint, or a
 * QueryReceivedEventArgs. One further member maps a record sequence to another.
 */
using ARSoft.Tools.Net.Dns;
using System.Collections.Generic;
using System.Net;

namespace DraraRel.WindowsAgent.Dns.Edns0
{
    public interface IEdns0OptionsProvider
    {
        DnsQueryOptions GetEdns0Options(DnsClientType clientType, Edns0Info eDns0Info, bool fakeIpv4);

        DnsQueryOptions GetEdns0Options(DnsMessage query, DnsClientType clientType,
            IPEndPoint requester, Edns0Info eDns0Info, bool fakeIpv4);

        IEnumerable<DnsRecordBase> RemoveEmptyEdns0OptionsFromRecords(
            IEnumerable<DnsRecordBase> records);

        DnsQueryOptions GetEdns0Options(QueryReceivedEventArgs eventArgs, DnsClientType clientType,
            Edns0Info eDns0Info, bool fakeIpv4);
    }
}
