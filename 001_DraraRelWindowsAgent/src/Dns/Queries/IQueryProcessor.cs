/*
 * Declares three query-handling steps: a bool test of a received query against QueryArgs, building
 * a TrayIconStatus from host, user, last sync and client type, and merging query, answer and extra
 * records into one DnsMessage.
 */
using ARSoft.Tools.Net.Dns;
using DraraRel.WindowsAgent.Common.TrayIcons;
using System;
using System.Collections.Generic;

namespace DraraRel.WindowsAgent.Dns.Queries
{
    public interface IQueryProcessor
    {
        bool TrayIconQuery(QueryReceivedEventArgs queryReceivedEventArgs, QueryArgs trayIconQueryArgs);

        TrayIconStatus BuildTrayIconStatus(string customHostName, string username, DateTime lastSync
            , DnsClientType dnsClientType);

        DnsMessage BuildQueryResponse(DnsMessage query,
            DnsMessage answer,
            IEnumerable<DnsRecordBase> additionalRecords);
    }
}
