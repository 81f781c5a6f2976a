/*
 * Hosts the agent's local DNS listeners and routes each incoming query. Start binds an IPv4
 * DnsServer and, when possible, an IPv6 one, and records their addresses in the registry. Each
 * query then runs through OnQueryReceived, which reads the transport that DnsServersPinger chose
 * from the shared HostInfo, along with the reachable flags on the pinger's clients. Unanswered
 * queries are counted, and once enough build up, a forced ping and host refresh are handed to the
 * thread pool. LocalHostManager, DnsServersPinger, FailOpenManager and ThreadCancelToken are
 * assigned from outside and must be set before Start and before queries arrive.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using ARSoft.Tools.Net.Dns;
using DraraRel.WindowsAgent.Clients;
using DraraRel.WindowsAgent.Common.Dns;
using DraraRel.WindowsAgent.Common.Extensions;
using DraraRel.WindowsAgent.Common.WindowsRegistries;
using DraraRel.WindowsAgent.Configurations;
using DraraRel.WindowsAgent.Dns.Edns0;
using DraraRel.WindowsAgent.Dns.Queries;
using DraraRel.WindowsAgent.Extensions;
using DraraRel.WindowsAgent.Networks.Adapters;
using DraraRel.WindowsAgent.Networks.Interfaces;
using log4net;

namespace DraraRel.WindowsAgent.Dns
{
    /// <summary>
    /// Answers the tray's TXT queries itself; sends local domains and single-label names to the
    /// original servers; forwards everything else with the agent's EDNS0 options to the reachable
    /// upstreams of the available transport, or to the original servers when none is available.
    /// </summary>
    public class DnsProxy : IDnsProxy
    {
        private const string DashboardLocalDomainsName = "Dashboard Local Domains";
        /// <summary>
        /// Waited on the cancellation token's wait handle, so a stop interrupts the five-second
        /// pause.
        /// </summary>
        private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(5);

        private readonly ILog _logger;
        private readonly IConfiguration _configuration;
        private readonly IWindowsRegistry _windowsRegistry;
        private readonly INetworkAdapterProvider _networkAdapterProvider;
        private readonly IQueryProcessor _queryProcessor;
        private readonly IEdns0OptionsProvider _edns0OptionsProvider;
        /// <summary>
        /// Incremented from concurrent query handlers, so it is only changed through Interlocked.
        /// </summary>
        private int _failuresCount;
        private bool _disposed;

        public DnsProxy(ILog logger, IConfiguration configuration, IWindowsRegistry windowsRegistry, INetworkAdapterProvider networkAdapterProvider,
            IQueryProcessor queryProcessor, IEdns0OptionsProvider edns0OptionsProvider)
        {
            _logger = logger;
            _configuration = configuration;
            _windowsRegistry = windowsRegistry;
            _networkAdapterProvider = networkAdapterProvider;
            _queryProcessor = queryProcessor;
            _edns0OptionsProvider = edns0OptionsProvider;
        }

        public ILocalHostManager LocalHostManager { get; set; }
        public IDnsServersPinger DnsServersPinger { get; set; }
        public IFailOpenManager FailOpenManager { get; set; }
        public CancellationTokenSource ThreadCancelToken { get; set; }
        /// <summary>
        /// True only while an IPv6 listener is bound; Stop clears it.
        /// </summary>
        public bool Ipv6Enabled => ListeningDnsServerIpv6 != null;
        public ListeningDnsServer ListeningDnsServerIpv4 { get; private set; }
        public ListeningDnsServer ListeningDnsServerIpv6 { get; private set; }

        /// <summary>
        /// Binds UDP and TCP 53 on the first free IPv4 listening address, retrying every five seconds
        /// until it succeeds or the agent stops; then IPv6, three tries, when the system supports it.
        /// </summary>
        public void Start()
        {
            // Passing int.MaxValue tries means Start blocks until IPv4 binds or the token is
            // cancelled, and only then attempts IPv6.
            ListeningDnsServerIpv4 = Listen(InterfaceProtocolType.Ipv4, int.MaxValue);
            if (ListeningDnsServerIpv4 != null)
            {
                _windowsRegistry.SetKeyValue(WindowsRegistryKey.Address, ListeningDnsServerIpv4.Address.ToString());
            }

            ListeningDnsServerIpv6 = Listen(InterfaceProtocolType.Ipv6, 3);
            if (ListeningDnsServerIpv6 != null)
            {
                _windowsRegistry.SetKeyValue(WindowsRegistryKey.AddressIpv6, ListeningDnsServerIpv6.Address.ToString());
            }
        }

        private ListeningDnsServer Listen(InterfaceProtocolType protocol, int tries)
        {
            // The post-decrement runs the body exactly tries times; 3 gives passes at 3, 2 and 1.
            // Cancellation ends the loop before the next pass.
            while (tries-- > 0 && !ThreadCancelToken.IsCancellationRequested)
            {
                var address = protocol == InterfaceProtocolType.Ipv4
                    ? _networkAdapterProvider.GetListeningAddress((int)DnsPort.Default)
                    : _networkAdapterProvider.GetListeningAddressIpv6((int)DnsPort.Default);
                // An empty IPv6 address ends the attempt at once without using the remaining
                // tries. An empty IPv4 address instead fails in IPAddress.Parse below and is
                // retried after the delay.
                if (protocol == InterfaceProtocolType.Ipv6 && address.IsEmpty())
                {
                    return null;
                }

                try
                {
                    var server = new DnsServer(IPAddress.Parse(address), 10, 10, (int)DnsPort.Default);
                    // The handler is picked by address family so OnQueryReceived knows which local
                    // client and domain manager to use.
                    server.QueryReceived += protocol == InterfaceProtocolType.Ipv4 ? OnQueryReceivedIpv4 : OnQueryReceivedIpv6;
                    server.ExceptionThrown += OnExceptionThrown;
                    _logger.Debug($"Starting {protocol.ToIpString()} proxy at {address} ...");
                    server.Start();
                    _logger.Info($"{protocol.ToIpString()} proxy started at {address}");
                    return new ListeningDnsServer(protocol, IPAddress.Parse(address), server);
                }
                catch (Exception e)
                {
                    _logger.Error($"Can't start listening on {protocol.ToIpString()} address {address}, retrying in {RetryDelay.TotalSeconds} seconds", e);
                    ThreadCancelToken.Token.WaitHandle.WaitOne(RetryDelay);
                }
            }

            return null;
        }

        public void Stop()
        {
            // Both query handlers are removed because the wrapper does not record which one was
            // attached, and removing one that was not attached is a no-op. Nulling the fields
            // makes a second Stop do nothing.
            foreach (var listening in new[] { ListeningDnsServerIpv4, ListeningDnsServerIpv6 }.Where(o => o != null))
            {
                listening.Server.Stop();
                listening.Server.QueryReceived -= OnQueryReceivedIpv4;
                listening.Server.QueryReceived -= OnQueryReceivedIpv6;
                listening.Server.ExceptionThrown -= OnExceptionThrown;
            }

            ListeningDnsServerIpv4 = null;
            ListeningDnsServerIpv6 = null;
        }

        /// <summary>
        /// Not while a fail-open session keeps the agent on the original servers.
        /// </summary>
        public void PingDnsServersForced()
        {
            // A null FailOpenManager also passes this check, so pings go ahead when none is set.
            if (FailOpenManager?.Running != true)
            {
                DnsServersPinger.PingDnsServersReachability(true, true);
            }
        }

        /// <summary>
        /// The dashboard's user id travels upstream as four big-endian bytes.
        /// </summary>
        public void SetUserRemoteId(int? userId)
        {
            // For example, userId 1 becomes the bytes 00 00 00 01 after HostToNetworkOrder on a
            // little-endian host. Null clears the value so no user id is carried.
            LocalHostManager.HostInfo[EDns0LocalOptionType.UserId] = userId.HasValue
                ? BitConverter.GetBytes(IPAddress.HostToNetworkOrder(userId.Value))
                : null;
        }

        private Task OnQueryReceivedIpv4(object sender, QueryReceivedEventArgs e) => OnQueryReceived(InterfaceProtocolType.Ipv4, e);

        private Task OnQueryReceivedIpv6(object sender, QueryReceivedEventArgs e) => OnQueryReceived(InterfaceProtocolType.Ipv6, e);

        /// <summary>
        /// Routing settles dnsType first. A local-domain match forces the domain manager's client.
        /// A single-label name forces the original servers when a local client exists. Otherwise
        /// the pinger's chosen transport stands. Upstream transports try each reachable client and
        /// keep the first non-null answer; any other case, including an upstream type with no
        /// client list, falls back to the local client.
        /// </summary>
        private async Task OnQueryReceived(InterfaceProtocolType protocol, QueryReceivedEventArgs e)
        {
            var query = e.Query as DnsMessage;

            // Only a TXT question can be a tray query, so the tray's status (registry reads) is
            // built for those alone rather than for every query.
            if (query?.Questions.FirstOrDefault()?.RecordType == RecordType.Txt && _queryProcessor.TrayIconQuery(e, BuildQueryArgs()))
            {
                return;
            }

            // Checked after the tray test because that test's null-conditional already tolerates a
            // null or empty query.
            if (query == null || query.Questions.Count == 0)
            {
                return;
            }

            var question = query.Questions[0];
            var name = question.Name.ToString().CleanDomainEnd();
            // Unboxes the pinger's last choice, so the entry must hold a DnsClientType.
            var dnsType = (DnsClientType)LocalHostManager.HostInfo[EDns0LocalOptionType.AvailableDnsClientType];
            LocalHostManager.LocalClients.TryGetValue(protocol, out var localClient);
            LocalHostManager.LocalDomainsManagers.TryGetValue(protocol, out var localDomainsManager);

            var localDomainClients = localDomainsManager?.GetLocalDomainClients(name);
            if (localDomainClients != null)
            {
                _logger.Debug($"[{query.TransactionID}] Request belongs to a local domain, forcing query against " +
                              $"{(localDomainClients.Fake ? "Dashboard" : "interface original")} DNS servers ({localDomainClients.Servers})");
                localClient = localDomainClients.Client;
                dnsType = DnsClientType.Local;
            }
            else if (!name.Contains(".") && localClient != null)
            {
                _logger.Debug($"[{query.TransactionID}] Non-FQDN request, forcing query against interface original DNS servers");
                dnsType = DnsClientType.Local;
            }

            var upstream = dnsType == DnsClientType.Udp || dnsType == DnsClientType.Tcp || dnsType == DnsClientType.DnsOverTls;
            // Options are built for the route actually taken: the upstream transport, or Local for
            // the original servers.
            var options = _edns0OptionsProvider.GetEdns0Options(e, upstream ? dnsType : DnsClientType.Local, BuildEdns0Info(), false);
            DnsMessage result = null;

            if (upstream && DnsServersPinger.Clients.TryGetValue(dnsType, out var clients))
            {
                // Only servers marked reachable by the last ping are tried, in list order, and the
                // loop stops at the first answer.
                foreach (var client in clients.Where(o => o.Reachable))
                {
                    result = await client.Client.ResolveAsync(question.Name, question.RecordType, question.RecordClass, options);
                    if (result != null)
                    {
                        break;
                    }
                }
            }
            else if (localClient != null)
            {
                result = await localClient.ResolveAsync(question.Name, question.RecordType, question.RecordClass, options);
            }

            // A null result leaves e.Response unset and counts toward the resolve-failure limit.
            if (result == null)
            {
                _logger.Debug($"[{query.TransactionID}] Can not resolve query, returning");
                OnResolveFailure();
                return;
            }

            // The reply reuses the client's query and the upstream result, with empty EDNS0
            // options stripped from its additional records.
            e.Response = _queryProcessor.BuildQueryResponse(query, result, _edns0OptionsProvider.RemoveEmptyEdns0OptionsFromRecords(result.AdditionalRecords));
        }

        /// <summary>
        /// After ResolveFailuresLimit unanswered queries the upstreams are probed again off the query
        /// thread, and the adapters are checked when none answers.
        /// </summary>
        private void OnResolveFailure()
        {
            // With a limit of 5, the fifth failure returns count 5. Subtracting count instead of
            // zeroing keeps any increments other threads made meanwhile, so a sixth failure
            // arriving in between leaves the counter at 1. A limit of 1 or less triggers on every
            // failure.
            var count = Interlocked.Increment(ref _failuresCount);
            if (count < _configuration.ResolveFailuresLimit)
            {
                return;
            }

            Interlocked.Add(ref _failuresCount, -count);
            // Queued to the thread pool so the handler returns without waiting on the ping lock
            // and the probes. The host info is refreshed only when the local host manager then
            // reports no DNS server reachable, and that check runs even when fail-open skipped the
            // ping.
            ThreadPool.QueueUserWorkItem(o =>
            {
                PingDnsServersForced();
                if (!LocalHostManager.IsDnsServerReachable)
                {
                    LocalHostManager.UpdateHostInfo(null, null);
                }
            });
        }

        private Edns0Info BuildEdns0Info()
        {
            return new Edns0Info
            {
                HostInfo = LocalHostManager.HostInfo,
                LocalIpAddresses = LocalHostManager.LocalIpAddresses,
                BackupData = LocalHostManager.BackupData
            };
        }

        /// <summary>
        /// Tray status is assembled only for TXT queries. The LastApiSync and client-type entries
        /// are unboxed, so they must hold a DateTime and a DnsClientType. When there are no
        /// dashboard domains this gives null rather than an empty dictionary.
        /// </summary>
        private QueryArgs BuildQueryArgs()
        {
            LocalHostManager.LocalDomainsManagers.TryGetValue(InterfaceProtocolType.Ipv4, out var ipv4Manager);
            LocalHostManager.LocalDomainsManagers.TryGetValue(InterfaceProtocolType.Ipv6, out var ipv6Manager);
            var dashboardDomains = LocalHostManager.LocalDomains.Domains;

            return new QueryArgs
            {
                LocalDomainsManagerIpv4 = ipv4Manager,
                LocalDomainsManagerIpv6 = ipv6Manager,
                Ipv6Enabled = Ipv6Enabled,
                TrayIconStatus = _queryProcessor.BuildTrayIconStatus(
                    _windowsRegistry.GetKeyValue(WindowsRegistryKey.Hostname),
                    _windowsRegistry.GetKeyValue(WindowsRegistryKey.Username),
                    (DateTime)LocalHostManager.HostInfo[EDns0LocalOptionType.LastApiSync],
                    (DnsClientType)LocalHostManager.HostInfo[EDns0LocalOptionType.AvailableDnsClientType]),
                LocalDomains = dashboardDomains.IsNotEmpty()
                    ? new Dictionary<string, IEnumerable<string>> { [DashboardLocalDomainsName] = dashboardDomains }
                    : null
            };
        }

        private Task OnExceptionThrown(object sender, ExceptionEventArgs e)
        {
            // Cancellation and disposal exceptions are expected while the listener stops, so only
            // socket errors and other exceptions reach error level.
            if (e.Exception is OperationCanceledException || e.Exception is ObjectDisposedException)
            {
                _logger.Debug("Query cancelled due to proxy termination");
            }
            else if (e.Exception is SocketException)
            {
                _logger.Error($"Query interrupted: {e.Exception.Message}");
            }
            else
            {
                _logger.Error(e.Exception);
            }

            return Task.CompletedTask;
        }

        public void Dispose()
        {
            // Guarded so that repeated Dispose calls stop the listeners only once.
            if (!_disposed)
            {
                Stop();
                _disposed = true;
            }
        }
    }
}
