/*
 * Answers the tray icon's TXT queries locally, and builds status objects and forwarded responses
 * for the DNS path. TrayIconQuery claims a single-question TXT query under the configured tray
 * icon domain, sets the response on the event args and returns true. For any other query it
 * returns false and leaves the query alone. The label before that domain picks the answer: a JSON
 * status, a text listing of local domains, or a JSON error. BuildTrayIconStatus makes the status
 * object, and BuildQueryResponse copies an upstream answer into a response to the original query.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ARSoft.Tools.Net.Dns;
using DraraRel.WindowsAgent.Common.Extensions;
using log4net;
using DraraRel.WindowsAgent.Common.Serialization;
using DraraRel.WindowsAgent.Common.TrayIcons;
using DraraRel.WindowsAgent.Common.Windows;
using DraraRel.WindowsAgent.Configurations;
using DraraRel.WindowsAgent.Extensions;
using DraraRel.WindowsAgent.LocalDomains;
using DraraRel.WindowsAgent.Networks.Interfaces;

namespace DraraRel.WindowsAgent.Dns.Queries
{
    public class QueryProcessor : IQueryProcessor
    {
        private readonly ILog _logger;
        private readonly IConfiguration _configuration;
        private readonly IJsonSerializer _jsonSerializer;
        private readonly IEnvironmentProvider _environmentProvider;

        public QueryProcessor(ILog logger, IConfiguration configuration, IJsonSerializer jsonSerializer, IEnvironmentProvider environmentProvider)
        {
            _logger = logger;
            _configuration = configuration;
            _jsonSerializer = jsonSerializer;
            _environmentProvider = environmentProvider;
        }

        public bool TrayIconQuery(QueryReceivedEventArgs queryReceivedEventArgs, QueryArgs trayIconQueryArgs)
        {
            var query = queryReceivedEventArgs.Query as DnsMessage;

            // Only a query with exactly one question, of type TXT, can be a tray icon query.
            if (query == null || query.Questions.Count != 1 || query.Questions[0].RecordType != RecordType.Txt)
            {
                return false;
            }

            var question = query.Questions[0].Name.ToString().CleanDomainEnd();

            // The leading dot means the bare tray icon domain itself is not matched, only names
            // under it.
            if (!question.EndsWith($".{_configuration.TrayIconDomainName}"))
            {
                return false;
            }

            _logger.Debug($"TrayIcon query with ID {query.TransactionID} received ...");

            // Setting Response on the event args supplies the reply to the DNS server.
            queryReceivedEventArgs.Response = BuildQueryResponse(query, question, trayIconQueryArgs);

            _logger.Debug($"TrayIcon query with ID {query.TransactionID} resolved");

            return true;
        }

        private DnsMessageBase BuildQueryResponse(DnsMessage query, string question, QueryArgs trayIconQueryArgs)
        {
            // The response starts from the query. ReturnCode is NoError even for the
            // invalid-request answer.
            var response = query.CreateResponseInstance();

            response.ReturnCode = ReturnCode.NoError;

            PopulateTxtRecord(response, query, question, trayIconQueryArgs);

            return response;
        }

        private void PopulateTxtRecord(DnsMessage response,
            DnsMessage query,
            string question,
            QueryArgs trayIconQueryArgs)
        {
            // Removing the domain suffix leaves the label; for example, status under the tray
            // domain gives "status". Each TXT record uses TTL 0, so resolvers should not cache it.
            switch (question.Replace($".{_configuration.TrayIconDomainName}", string.Empty))
            {
                case "status":
                    response.AnswerRecords.Add(new TxtRecord(
                        query.Questions[0].Name,
                        0,
                        _jsonSerializer.Serialize(trayIconQueryArgs.TrayIconStatus)));
                    break;
                case "localdomains":
                    PopulateLocalDomainsTxtRecord(response, query, trayIconQueryArgs);
                    break;
                default:
                    // Unknown labels still get a NoError answer, with a JSON error message as its
                    // text.
                    response.AnswerRecords.Add(new TxtRecord(
                        query.Questions[0].Name,
                        0,
                        _jsonSerializer.Serialize(new { message = "invalid request" })));
                    break;
            }
        }

        private void PopulateLocalDomainsTxtRecord(DnsMessage response,
            DnsMessage query,
            QueryArgs trayIconQueryArgs)
        {
            // One counter is shared by reference across both sections, so a blank TXT record
            // separates every section after the first. Example with other groups A and B plus IPv4
            // global domains: A header, A domains, blank, B header, B domains, blank, IPv4 header,
            // IPv4 domains.
            var counter = 0;

            PopulateOtherDomainsTxtRecord(response, query, trayIconQueryArgs, ref counter);
            PopulateStoredDomainsTxtRecord(response, query, trayIconQueryArgs, ref counter);
        }

        private void PopulateOtherDomainsTxtRecord(DnsMessage response,
            DnsMessage query,
            QueryArgs trayIconQueryArgs,
            ref int counter)
        {
            var otherDomains = GetOtherDomains(trayIconQueryArgs);

            if (otherDomains.IsNotEmpty())
            {
                // Groups with no domains are skipped and do not advance the counter, so they get
                // no header or separator.
                foreach (var otherDomain in otherDomains.Where(o => o.Value.IsNotEmpty()))
                {
                    if (counter > 0)
                    {
                        response.AnswerRecords.Add(new TxtRecord(
                            query.Questions[0].Name,
                            0,
                            " "));
                    }

                    response.AnswerRecords.Add(new TxtRecord(
                        query.Questions[0].Name,
                        0,
                        $"= ------ {otherDomain.Key} ------ ="));

                    foreach (var domain in otherDomain.Value)
                    {
                        response.AnswerRecords.Add(new TxtRecord(
                            query.Questions[0].Name,
                            0,
                            domain.CleanDomainStart()));
                    }

                    counter++;
                }
            }
        }

        private IDictionary<string, IEnumerable<string>> GetOtherDomains(QueryArgs trayIconQueryArgs)
        {
            // Merges OtherDomains from the IPv4 manager first, then from IPv6. A key is added only
            // when absent, so on a duplicate key the IPv4 list is kept. Lists are sorted with
            // GetSortedDomains.
            var otherDomains = new Dictionary<string, IEnumerable<string>>();

            PopulateOtherDomains(otherDomains, trayIconQueryArgs.LocalDomainsManagerIpv4);
            PopulateOtherDomains(otherDomains, trayIconQueryArgs.LocalDomainsManagerIpv6);

            // The LocalDomains from the args are used only when neither manager supplied any
            // group.
            return otherDomains.IsEmpty()
                       ? trayIconQueryArgs.LocalDomains
                       : otherDomains;
        }

        private void PopulateOtherDomains(Dictionary<string, IEnumerable<string>> otherDomains,
            ILocalDomainsManager localDomainsManager)
        {
            if (localDomainsManager == null || localDomainsManager.OtherDomains.IsEmpty())
            {
                return;
            }

            foreach (var other in localDomainsManager.OtherDomains)
            {
                if (!otherDomains.ContainsKey(other.Key))
                {
                    otherDomains.Add(other.Key, other.Value.GetSortedDomains());
                }
            }
        }

        private void PopulateStoredDomainsTxtRecord(DnsMessage response,
            DnsMessage query,
            QueryArgs trayIconQueryArgs,
            ref int counter)
        {
            PopulateStoredDomainsTxtRecord(
                response, 
                query, 
                InterfaceProtocolType.Ipv4,
                trayIconQueryArgs.LocalDomainsManagerIpv4,
                trayIconQueryArgs.Ipv6Enabled,
                ref counter);

            PopulateStoredDomainsTxtRecord(
                response, 
                query, 
                InterfaceProtocolType.Ipv6,
                trayIconQueryArgs.LocalDomainsManagerIpv6,
                trayIconQueryArgs.Ipv6Enabled,
                ref counter);
        }

        private void PopulateStoredDomainsTxtRecord(DnsMessage response,
            DnsMessage query,
            InterfaceProtocolType protocol,
            ILocalDomainsManager localDomainsManager,
            bool ipv6Enabled,
            ref int counter)
        {
            // IPv4 global domains are always considered, and IPv6 ones only when IPv6 is enabled.
            // A missing manager or null GlobalDomains yields null domains.
            var domains = (protocol == InterfaceProtocolType.Ipv4 || protocol == InterfaceProtocolType.Ipv6 && ipv6Enabled) && 
                          localDomainsManager != null
                              ? localDomainsManager.GlobalDomains?.GetSortedDomains()
                              : null;

            if (domains.IsEmpty())
            {
                return;
            }

            if (counter > 0)
            {
                response.AnswerRecords.Add(new TxtRecord(
                    query.Questions[0].Name,
                    0,
                    " "));
            }

            // The section header names the protocol, as written by ToIpString.
            response.AnswerRecords.Add(new TxtRecord(
                query.Questions[0].Name,
                0,
                $"= ------ {protocol.ToIpString()} ------ ="));

            counter++;

            foreach (var domain in domains)
            {
                response.AnswerRecords.Add(new TxtRecord(
                    query.Questions[0].Name,
                    0,
                    domain.CleanDomainStart()));
            }
        }

        public TrayIconStatus BuildTrayIconStatus(string customHostName,
            string username,
            DateTime lastSync,
            DnsClientType dnsClientType)
        {
            // Hostname falls back to the machine name when no custom name is set. Only None and
            // Local count as not running, and only DnsOverTls counts as encrypted. For example,
            // Udp gives running but not encrypted, and Local gives neither. LastApiSync uses a
            // 24-hour timestamp format.
            return new TrayIconStatus
                       {
                           Version = _configuration.Version.ToString(),
                           Hostname = customHostName.IsNotEmpty() ? customHostName : _environmentProvider.MachineName,
                           Username = username,
                           LastApiSync = lastSync.ToString("yyyy-MM-dd HH:mm:ss"),
                           IsRunning = dnsClientType != DnsClientType.None && dnsClientType != DnsClientType.Local,
                           IsEncrypted = dnsClientType == DnsClientType.DnsOverTls
                       };
        }

        public DnsMessage BuildQueryResponse(DnsMessage query,
            DnsMessage answer,
            IEnumerable<DnsRecordBase> additionalRecords)
        {
            // The response takes its identity from the original query. The answer and authority
            // records, the authoritative and truncated flags and the return code come from the
            // upstream answer. Additional records come from the parameter, not from the answer.
            var response = query.CreateResponseInstance();

            response.AnswerRecords.AddRange(answer.AnswerRecords);
            response.AdditionalRecords.AddRange(additionalRecords);
            response.AuthorityRecords.AddRange(answer.AuthorityRecords);
            response.IsAuthoritiveAnswer = answer.IsAuthoritiveAnswer;
            response.IsTruncated = answer.IsTruncated;
            response.ReturnCode = answer.ReturnCode;

            return response;
        }
    }
}
