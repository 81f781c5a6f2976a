/*
 * Keeps one client list per upstream transport and decides which transport the proxy should use.
 * InitializeClients fills Clients from the configured servers. PingDnsServersReachability, run by
 * the timer and by forced calls from DnsProxy, probes the transports in order, updates each
 * wrapper's Reachable flag and writes the chosen type into the shared HostInfo that DnsProxy reads
 * per query. WindowsAgent and LocalHostManager are assigned from outside and must be set before
 * the first ping, and InitializeClients must run before any transport can be found reachable.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ARSoft.Tools.Net;
using ARSoft.Tools.Net.Dns;
using DraraRel.WindowsAgent.Clients;
using DraraRel.WindowsAgent.Common.Dns;
using DraraRel.WindowsAgent.Common.Extensions;
using DraraRel.WindowsAgent.Common.WindowsRegistries;
using DraraRel.WindowsAgent.Configurations;
using DraraRel.WindowsAgent.Dns.Edns0;
using DraraRel.WindowsAgent.Extensions;
using log4net;
using Timer = System.Timers.Timer;

namespace DraraRel.WindowsAgent.Dns
{
    /// <summary>
    /// Probes the upstream resolvers with a TXT query for the ping name carrying the agent's EDNS0
    /// options. A server is reachable when its reply echoes the options and holds a TXT that starts
    /// with "client_id" and ends with this client's id. Transports are tried in the registry's
    /// UpstreamOrder (default UDP, TCP, DNS over TLS); the first with a reachable server becomes
    /// the available client type; with none reachable the agent resolves through the original
    /// servers (Local), and with no upstream configured at all there is no available server.
    /// </summary>
    public class DnsServersPinger : IDnsServersPinger
    {
        /// <summary>
        /// Used when the registry's UpstreamOrder is missing or yields no valid type.
        /// </summary>
        private static readonly DnsClientType[] DefaultOrder = { DnsClientType.Udp, DnsClientType.Tcp, DnsClientType.DnsOverTls };

        private readonly ILog _logger;
        private readonly IConfiguration _configuration;
        private readonly IWindowsRegistry _windowsRegistry;
        private readonly IDnsClientFactory _dnsClientFactory;
        private readonly IEdns0OptionsProvider _edns0OptionsProvider;
        private readonly IInconclusiveDNSResolutionStrategy _inconclusiveDNSResolutionStrategy;
        private readonly IFailOpenManager _failOpenManager;
        /// <summary>
        /// Serialises timer pings and forced pings: a second caller waits for the running cycle
        /// instead of skipping it.
        /// </summary>
        private readonly object _pingLocker = new object();
        private Timer _pingTimer;
        private bool _disposed;

        public DnsServersPinger(ILog logger, IConfiguration configuration, IWindowsRegistry windowsRegistry, IDnsClientFactory dnsClientFactory,
            IEdns0OptionsProvider edns0OptionsProvider, IInconclusiveDNSResolutionStrategy inconclusiveDNSResolutionStrategy,
            IFailOpenManager failOpenManager)
        {
            _logger = logger;
            _configuration = configuration;
            _windowsRegistry = windowsRegistry;
            _dnsClientFactory = dnsClientFactory;
            _edns0OptionsProvider = edns0OptionsProvider;
            _inconclusiveDNSResolutionStrategy = inconclusiveDNSResolutionStrategy;
            _failOpenManager = failOpenManager;
            // PingDnsServersInterval is in seconds, so 60 gives 60,000 ms; a zero setting makes
            // the Timer constructor throw.
            _pingTimer = new Timer(_configuration.PingDnsServersInterval * 1000);
            _pingTimer.Elapsed += (sender, e) => PingDnsServersReachability(true, true);
        }

        public event PingDnsServersFailedEventHandler PingDnsServersFailed;

        public IWindowsAgent WindowsAgent { get; set; }
        public ILocalHostManager LocalHostManager { get; set; }
        public CancellationTokenSource ThreadCancelToken { get; set; }
        /// <summary>
        /// InitializeClients replaces each transport's list whole. DnsProxy iterates these lists
        /// and their Reachable flags while pinging updates them.
        /// </summary>
        public ConcurrentDictionary<DnsClientType, List<DnsClientWrapper>> Clients { get; } = new ConcurrentDictionary<DnsClientType, List<DnsClientWrapper>>();

        public void InitializeClients(string ipVersion)
        {
            // Missing server settings become empty lists, which the ping cycle skips as
            // unconfigured.
            var servers = (_configuration.NormalDnsServers(ipVersion) ?? Enumerable.Empty<System.Net.IPAddress>()).ToList();
            var tlsServers = (_configuration.TlsDnsServers(ipVersion) ?? Enumerable.Empty<TlsUpstreamServer>()).ToList();
            var ignore = _inconclusiveDNSResolutionStrategy.Ignore;
            // Integer division splits the query timeout across servers: 3000 ms over 3 servers
            // gives 1000 each, and over 7 gives 428. Math.Max keeps zero servers from dividing by
            // zero.
            var timeout = _configuration.DnsQueryTimeout / Math.Max(1, servers.Count);
            var tlsTimeout = _configuration.DnsQueryTimeout / Math.Max(1, tlsServers.Count);

            _logger.Info($"Initializing {ipVersion} upstream clients: {string.Join(", ", servers)}; TLS: {string.Join(", ", tlsServers)}");
            // The same addresses yield one UDP client and one TCP client each, differing only in
            // the flags passed to the factory.
            Clients[DnsClientType.Udp] = servers.Select(o => new DnsClientWrapper(_dnsClientFactory.Create(o, timeout, true, false, false, ignore), o.ToString())).ToList();
            Clients[DnsClientType.Tcp] = servers.Select(o => new DnsClientWrapper(_dnsClientFactory.Create(o, timeout, false, true, false, ignore), o.ToString())).ToList();
            Clients[DnsClientType.DnsOverTls] = tlsServers.Select(o => new DnsClientWrapper(_dnsClientFactory.CreateOverTls(o, tlsTimeout, false, ignore), o.ToString())).ToList();
        }

        public void Start()
        {
            _pingTimer?.Start();
        }

        public void Stop()
        {
            _pingTimer?.Stop();
        }

        /// <summary>
        /// A ping cycle also records the chosen transport in HostInfo, and with none reachable sets
        /// NoAvailableServer, counts a failure for fail-open and raises PingDnsServersFailed. Returns
        /// whether any server answered.
        /// </summary>
        public bool PingDnsServersReachability(bool pingCycle, bool checkCancellation)
        {
            lock (_pingLocker)
            {
                // Before validation nothing is probed, and neither HostInfo nor the fail-open
                // counter changes.
                if (!WindowsAgent.Validated)
                {
                    _logger.Debug("Agent is not validated still, DNS servers not pinged");
                    return false;
                }

                var edns0Info = new Edns0Info
                {
                    HostInfo = LocalHostManager.HostInfo,
                    LocalIpAddresses = LocalHostManager.LocalIpAddresses,
                    BackupData = LocalHostManager.BackupData
                };
                var options = _edns0OptionsProvider.GetEdns0Options(DnsClientType.Udp, edns0Info, true);
                // Counts the agent's own EDNS0 options, which arrive as UnknownOption, and a reply
                // must echo at least this many. For example, 3 sent options require at least 3
                // echoed options and 4 answer records.
                var sentOptions = options.EDnsOptions.Options.Count(o => o is UnknownOption);
                var question = DomainName.Parse(_configuration.PingDnsRequest);

                foreach (var type in GetOrder())
                {
                    // Checked once per transport, so cancellation takes effect between transports,
                    // not during a transport's pings.
                    if (checkCancellation && ThreadCancelToken?.IsCancellationRequested == true)
                    {
                        return false;
                    }

                    if (!Clients.TryGetValue(type, out var clients) || clients.IsEmpty())
                    {
                        continue;
                    }

                    _logger.Debug($"Pinging DNS servers using {type.ToFriendlyString()} protocol ...");
                    // All servers of one transport are probed in parallel, and the lock is held
                    // until every probe finishes. PingAsync catches resolve errors, so they do not
                    // fault WaitAll.
                    Task.WaitAll(clients.Select(o => PingAsync(o, type, question, options, sentOptions)).ToArray());

                    if (clients.Any(o => o.Reachable))
                    {
                        // A call that is not a ping cycle only reports reachability and leaves
                        // HostInfo and the fail-open counters untouched.
                        if (pingCycle)
                        {
                            SetAvailableDnsClientType(type);
                            _failOpenManager.ResetDnsPingFailures();
                        }
                        return true;
                    }

                    _logger.Info($"Failed to query any DNS servers using {type.ToFriendlyString()} protocol");
                }

                if (pingCycle)
                {
                    // Local when some transport has servers but none answered; NoAvailableServer
                    // when every list is empty.
                    SetAvailableDnsClientType(Clients.Values.Any(o => o.IsNotEmpty()) ? DnsClientType.Local : DnsClientType.NoAvailableServer);
                    _failOpenManager.DnsPingFailed();
                    PingDnsServersFailed?.Invoke(this, EventArgs.Empty);
                }

                return false;
            }
        }

        private IEnumerable<DnsClientType> GetOrder()
        {
            var upstreamOrder = _windowsRegistry.GetKeyValue(WindowsRegistryKey.UpstreamOrder);
            // The registry value is split on commas, trimmed and converted; when it is empty or
            // nothing valid remains, the default order applies.
            var order = upstreamOrder.IsNotEmpty() ? upstreamOrder.ToList(',').Select(o => o.Trim()).ToValidDnsClientTypes().ToList() : null;
            return order.IsNotEmpty() ? order : DefaultOrder;
        }

        private void SetAvailableDnsClientType(DnsClientType type)
        {
            var current = LocalHostManager.HostInfo[Edns0.EDns0LocalOptionType.AvailableDnsClientType];
            // Written and logged only on change; Equals on the enum also handles a null current
            // entry.
            if (!type.Equals(current))
            {
                LocalHostManager.HostInfo[Edns0.EDns0LocalOptionType.AvailableDnsClientType] = type;
                _logger.Info($"Proxy DNS client set to use {type.ToFriendlyString()}");
            }
        }

        private async Task PingAsync(DnsClientWrapper client, DnsClientType type, DomainName question, DnsQueryOptions options, int sentOptions)
        {
            try
            {
                var result = await client.Client.ResolveAsync(question, RecordType.Txt, RecordClass.INet, options);
                // A reply counts only when it is EDNS-enabled and echoes the sent options. It must
                // also have at least one more answer record than options sent, and one TXT record
                // that starts with client_id and ends with this client's id.
                client.Reachable = result != null &&
                                   result.AnswerRecords.Count >= sentOptions + 1 &&
                                   result.IsEDnsEnabled &&
                                   result.EDnsOptions.Options.Count(o => o is UnknownOption) >= sentOptions &&
                                   result.AnswerRecords.OfType<TxtRecord>().Any(o => o.TextData.StartsWith("client_id") && o.TextData.EndsWith(LocalHostManager.ClientId));
            }
            catch (Exception e)
            {
                _logger.Debug($"Error while pinging {client.Server} using {type.ToFriendlyString()}", e);
                // A thrown error marks the server unreachable instead of failing the whole cycle.
                client.Reachable = false;
            }

            if (!client.Reachable)
            {
                _logger.Info($"Failed to query {client.Server} DNS server using {type.ToFriendlyString()} protocol");
            }
        }

        public void Dispose()
        {
            // Repeat calls are no-ops, and afterwards Start and Stop do nothing because the timer
            // is null.
            if (_disposed)
            {
                return;
            }

            Stop();
            _pingTimer?.Dispose();
            _pingTimer = null;
            _disposed = true;
        }
    }
}
