/*
 * Builds the DNS query options, including custom EDNS0 options, that go with a forwarded query.
 * Two overloads feed the main GetEdns0Options: one takes a received query, the other makes a new
 * recursion-desired query with no requester. The main method uses a registry flag and the client
 * type to decide whether options are returned and whether agent options are added. When they are,
 * it appends the client id, then the requester's local addresses chosen through Edns0Info, then
 * optional host fields. RemoveEmptyEdns0OptionsFromRecords separately drops OPT records that carry
 * no options.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using ARSoft.Tools.Net.Dns;
using DraraRel.WindowsAgent.Common.Extensions;
using DraraRel.WindowsAgent.Common.WindowsRegistries;
using DraraRel.WindowsAgent.Configurations;

namespace DraraRel.WindowsAgent.Dns.Edns0
{
    public class Edns0OptionsProvider : IEdns0OptionsProvider
    {
        /// <summary>
        /// Option codes are the numeric values of the local option enum, reused as EDNS option
        /// types.
        /// </summary>
        private const EDnsOptionType LocalIpAddressOptionType = (EDnsOptionType)EDns0LocalOptionType.IpV4Address;
        private const EDnsOptionType LocalIpv6AddressOptionType = (EDnsOptionType)EDns0LocalOptionType.IpV6Address;
        private const EDnsOptionType ClientIdOptionType = (EDnsOptionType)EDns0LocalOptionType.ClientId;
        private const EDnsOptionType SourceMacAddressOptionType = (EDnsOptionType)EDns0LocalOptionType.ClientMac;

        private readonly IConfiguration _configuration;
        private readonly IWindowsRegistry _windowsRegistry;

        /// <summary>
        /// Host fields sent only when HostInfo holds them with a non-null value; the enum value of
        /// each field is also its option code.
        /// </summary>
        private readonly IEnumerable<EDns0LocalOptionType> _optionalEdns0Fields = new[]
        {
            EDns0LocalOptionType.UserId,
            EDns0LocalOptionType.URLFilteringEDNS
        };

        public Edns0OptionsProvider(IConfiguration configuration,
            IWindowsRegistry windowsRegistry)
        {
            _configuration = configuration;
            _windowsRegistry = windowsRegistry;
        }

        public DnsQueryOptions GetEdns0Options(QueryReceivedEventArgs eventArgs,
            DnsClientType clientType,
            Edns0Info eDns0Info,
            bool fakeIpv4)
        {
            // If the received query is not a DnsMessage, the cast yields null and the main
            // overload returns null.
            return GetEdns0Options(eventArgs.Query as DnsMessage,
                clientType,
                eventArgs.RemoteEndpoint,
                eDns0Info,
                fakeIpv4);
        }

        public DnsQueryOptions GetEdns0Options(DnsClientType clientType,
            Edns0Info eDns0Info,
            bool fakeIpv4)
        {
            return GetEdns0Options(
                new DnsMessage
                    {
                        IsRecursionDesired = true
                    },
                clientType,
                null,
                eDns0Info,
                fakeIpv4);
        }

        public DnsQueryOptions GetEdns0Options(DnsMessage query,
            DnsClientType clientType,
            IPEndPoint requester,
            Edns0Info eDns0Info,
            bool fakeIpv4)
        {
            // Registry flag, false when unset. When true, agent options are added for every client
            // type, Local included.
            var includeLocalResolversEdnsRecords =
                _windowsRegistry.GetKeyValue<bool>("IncludeLocalResolversEdnsRecords", false);

            // Null means no options: either the query is missing, or the client is Local, its
            // query has no EDNS and the flag is off. With the flag off, client types other than
            // DnsOverTls, Udp and Tcp get only the copied options.
            if (query == null ||
                !includeLocalResolversEdnsRecords && clientType == DnsClientType.Local && !query.IsEDnsEnabled)
            {
                return null;
            }

            // Copies the query's recursion and checking flags and its EDNS options. EDNS is always
            // on in the result.
            var options = new DnsQueryOptions
                              {
                                  IsRecursionDesired = query.IsRecursionDesired,
                                  IsCheckingDisabled = query.IsCheckingDisabled,
                                  EDnsOptions = query.EDnsOptions,
                                  IsEDnsEnabled = true
                              };

            if (includeLocalResolversEdnsRecords ||
                clientType == DnsClientType.DnsOverTls ||
                clientType == DnsClientType.Udp ||
                clientType == DnsClientType.Tcp)
            {
                // HostInfo must hold ClientId, because the ConcurrentDictionary indexer throws
                // when the key is absent. A value that is not a byte array becomes null through
                // the as cast.
                options.EDnsOptions.Options.Add(
                    new UnknownOption(
                        ClientIdOptionType,
                        eDns0Info.HostInfo[EDns0LocalOptionType.ClientId] as byte[]));

                SetEdns0RequesterLocalAddresses(requester, options, eDns0Info, fakeIpv4);
                SetOptionalEdns0Fields(options, eDns0Info);
            }

            return options;
        }

        public IEnumerable<DnsRecordBase> RemoveEmptyEdns0OptionsFromRecords(IEnumerable<DnsRecordBase> records)
        {
            // Keeps every non-OPT record and each OPT record that has at least one option. Input
            // with no records gives an empty sequence. The filter runs lazily, when the result is
            // enumerated.
            return records.IsNotEmpty()
                       ? records.Where(o => o.RecordType != RecordType.Opt || (o as OptRecord).Options.Any())
                       : Enumerable.Empty<DnsRecordBase>();
        }

        private void SetEdns0RequesterLocalAddresses(IPEndPoint requester,
            DnsQueryOptions options,
            Edns0Info eDns0Info,
            bool fakeIpv4)
        {
            var requesterLocalAddresses = GetRequesterLocalAddresses(requester, eDns0Info);

            // Each address option is added only when the chosen route has bytes for it, so a route
            // without IPv6 sends no IPv6 option.
            if (requesterLocalAddresses.Ipv4Address.IsNotEmpty())
            {
                options.EDnsOptions.Options.Add(
                    new UnknownOption(
                        LocalIpAddressOptionType,
                        requesterLocalAddresses.Ipv4Address.ToArray()));
            }

            if (requesterLocalAddresses.Ipv6Address.IsNotEmpty())
            {
                options.EDnsOptions.Options.Add(
                    new UnknownOption(
                        LocalIpv6AddressOptionType,
                        requesterLocalAddresses.Ipv6Address.ToArray()));
            }

            if (requesterLocalAddresses.MacAddress.IsNotEmpty())
            {
                options.EDnsOptions.Options.Add(
                    new UnknownOption(
                        SourceMacAddressOptionType,
                        requesterLocalAddresses.MacAddress.ToArray()));
            }

            // The configured fake IPv4 is a fallback. It is sent only when no real IPv4 was found,
            // so at most one IPv4 option is added.
            if (fakeIpv4 && requesterLocalAddresses.Ipv4Address.IsEmpty())
            {
                options.EDnsOptions.Options.Add(
                    new UnknownOption(
                        LocalIpAddressOptionType,
                        _configuration.FakeIpv4Address.GetAddressBytes()));
            }
        }

        private RequesterAddresses GetRequesterLocalAddresses(IPEndPoint requester,
            Edns0Info eDns0Info)
        {
            var requesterAddress = requester != null ? requester.Address.ToString() : string.Empty;
            var interfaceIndex = 0;

            var defaultRouteInterfaceInfo = eDns0Info.LocalIpAddresses.TryGetValue(requesterAddress, out interfaceIndex) &&
                                            eDns0Info.BackupData.TryGetValue(interfaceIndex, out var routes) &&
                                            routes.IsNotEmpty()
                                                ? routes.First()
                                                : null;

            // Fallback when the requester is unknown or its interface has no routes. It takes the
            // first route under whichever key BackupData enumerates first, since
            // ConcurrentDictionary keys have no guaranteed order.
            defaultRouteInterfaceInfo = defaultRouteInterfaceInfo ??
                                        (eDns0Info.BackupData.Keys.IsNotEmpty() &&
                                         eDns0Info.BackupData.TryGetValue(eDns0Info.BackupData.Keys.First(), out var backupRoutes) &&
                                         backupRoutes.IsNotEmpty()
                                             ? backupRoutes.First()
                                             : null);

            // When no route was found, all three fields are null and no address options are added.
            return new RequesterAddresses
                       {
                           Ipv4Address = defaultRouteInterfaceInfo?.IpV4AddressBytes,
                           Ipv6Address = defaultRouteInterfaceInfo?.IpV6AddressBytes,
                           MacAddress = defaultRouteInterfaceInfo?.MacAddressBytes
                       };
        }

        private void SetOptionalEdns0Fields(DnsQueryOptions options,
            Edns0Info eDns0Info)
        {
            foreach (var field in _optionalEdns0Fields)
            {
                if (eDns0Info.HostInfo.ContainsKey(field) &&
                    eDns0Info.HostInfo[field] != null)
                {
                    var value = eDns0Info.HostInfo[field];

                    // Byte arrays are sent as they are and strings are converted with ToBytes.
                    // Values of any other type are skipped.
                    switch (value)
                    {
                        case byte[] bytes:
                            options.EDnsOptions.Options.Add(
                                new UnknownOption((EDnsOptionType)(ushort)field, bytes));
                            break;
                        case string text:
                            options.EDnsOptions.Options.Add(
                                new UnknownOption((EDnsOptionType)(ushort)field, text.ToBytes()));
                            break;
                    }
                }
            }
        }
    }
}
