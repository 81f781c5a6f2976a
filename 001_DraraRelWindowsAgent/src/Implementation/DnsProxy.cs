/*
 * Runs a local DNS forwarder on the machine and keeps the network adapters pointed at it.
 * StartProxyAsync binds the IPv4 and IPv6 listeners, ValidateAgent confirms the registration, and
 * StartMonitor starts two timers. One timer probes the upstream resolvers and records the working
 * protocol in hostInfo. The other rescans default-route adapters, saves their original DNS
 * settings in backupData and writes the proxy address into them. Each incoming query is routed by
 * that recorded protocol, by local-domain matches or to fallback servers built from the adapters'
 * own settings, with agent details attached as EDNS0 options; Stop and Dispose restore every
 * adapter from backupData.
 */
using ARSoft.Tools.Net;
using ARSoft.Tools.Net.Dns;
using DraraRel.WindowsAgent.Api;
using DraraRel.WindowsAgent.TrayIcon;
using DraraRel.WindowsAgent.Utils;
using DraraRel.WindowsAgent.Windows;
using log4net;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Web.Script.Serialization;

using Timer = System.Timers.Timer;

namespace DraraRel.WindowsAgent.Implementation
{
    /// <summary>
    /// Shared state is reached from several threads: listener callbacks, two System.Timers timers,
    /// NetworkChange events and thread-pool work items. The ConcurrentDictionary fields let queries
    /// read routing data without locks, while each long operation has its own lock object taken
    /// with Monitor.TryEnter.
    /// </summary>
    internal class DnsProxy : IDisposable
    {
        #region Fields

        #region Static

        // Logger instance
        private static readonly ILog Logger;

        // Optional EDNS0 fields
        private static readonly EDns0LocalOptionType[] optionalEdns0Fields = new[]
        {
            EDns0LocalOptionType.UserId
        };

        #endregion

        #region Not static

        // Fields for locking, etc
        private readonly object locker = new object();
        /// <summary>
        /// Each lock object guards one TryEnter section: locker for UpdateHostInfo, startLocker for
        /// StartProxyAsync, stopLocker for Stop, networkEventLocker for HandleNetworkChangeEvent
        /// and pingEventLocker for the reachability probe. TryEnter does not wait, so a caller that
        /// finds its section busy skips the work instead of queuing behind it. Only
        /// PingDnsServersForced polls until it gets in.
        /// </summary>
        private readonly object startLocker = new object();
        private readonly object stopLocker = new object();
        private readonly object networkEventLocker = new object();
        /// <summary>
        /// Shared by the timer handler and PingDnsServersForced, so a timed probe and a forced
        /// probe never run PingDnsServers at the same time.
        /// </summary>
        private readonly object pingEventLocker = new object();

        // Flags for object state, etc
        private volatile bool disposed;
        /// <summary>
        /// Set by Stop and cleared by StartProxyAsync. Every retry loop in the class (bind,
        /// validation, probe, network change, interface scan) checks it together with the
        /// cancellation token, so Stop ends each loop at its next turn. It is volatile because it
        /// is read from timer and thread-pool threads.
        /// </summary>
        private volatile bool stopped;

        // Query timeout in milliseconds (after that timeout, proxy returns SERVFAIL or REFUSED in case of local rules)
        private readonly int queryTimeout = 1980;

        // List of proxying servers and DNS servers to use
        private List<Tuple<InterfaceProtocol, DnsServer>> servers;

        // Will store order of DNS servers to use, defaults to UDP, then TCP and then TcpTls
        // This one can be configurable using a registry
        private List<DnsClientType> serverOrder = new List<DnsClientType>
        {
            DnsClientType.Udp,
            DnsClientType.Tcp,
            DnsClientType.DnsOverTls
        };
        // DNS Servers will be order, and DNS clients will be created depending on their protocol
        private ConcurrentDictionary<DnsClientType, List<DnsClientWrapper>> clients;

        // Local (Fallback) clients, to use when the network doesn't have DNS servers (or use them only if primary servers didn't responded)
        // Although the proxy is a processing daemon, it's not their responsibility to do that selection,
        // the logic for that is configured in the Dns Settings section of the interface
        private ConcurrentDictionary<InterfaceProtocol, DnsClientBase> localClients;

        // Local Domains that belong to local tld or being in the DNS Suffix Search List of interfaces
        // will use the original network DNS Servers previous to proxy take the place,
        // fallback clients it's normally not used in this situations and doesn't follows client settings.
        // One for IPv4, other for IPv6 ...
        private ConcurrentDictionary<InterfaceProtocol, LocalDomainsManager> localDomainsManager;

        // Custom host information (disk, mem etc ...) being provided as EDns0
        private ConcurrentDictionary<EDns0LocalOptionType, object> hostInfo;

        // Backup data for interfaces
        private ConcurrentDictionary<int, List<DefaultRouteInterfaceInfo>> backupData;

        // List of listening local IP Addresses, if request doesn't contains local
        // IP address, then we will try to get them from this list or from another
        // source if this list is empty, without both opportunities, EDNS0 custom data will not be set.
        private ConcurrentDictionary<string, int> localIpAddresses;

        // Timer for refresh interaface information, kept as class level
        // object to be possible to disable it from service stop, etc.
        private Timer hostInfoTimer;
        /// <summary>
        /// Both timers are created by StartMonitor and set to null by Stop and Dispose. Their
        /// handlers stop the timer while they work and start it again afterwards, so a run that
        /// outlasts the interval never overlaps the next tick. StartMonitor builds a timer only
        /// when the field is null, which is why teardown nulls them.
        /// </summary>
        private Timer pingTimer;

        // Cancellation token to enable control over running tasks from other events
        private CancellationTokenSource threadCancelToken;

        // Own running values, extracted from Registry first, can be changed on the fly from interface
        private string listeningAddress;
        /// <summary>
        /// Both listening addresses stay empty until StartProxyAsync has bound the matching
        /// listener. SetProxyAsDnsServer writes them onto the adapters, so they must be set before
        /// any adapter is switched.
        /// </summary>
        private string listeningAddressIpv6;
        /// <summary>
        /// Becomes true only when the IPv6 listener started. It gates writing the proxy onto IPv6
        /// adapters, building IPv6 fallback clients and listing IPv6 global domains for the tray
        /// icon.
        /// </summary>
        private bool ipv6Enabled;

        // Port to listen on, 53 is always the best option
        private int listeningPort;

        // DNS client ID extracted from Registry
        private string clientId;

        // Resolution failures count
        private int failuresCount;

        /// <summary>
        /// Holds lower-cased substrings matched against adapter names. The list stays empty unless
        /// VPN ignoring is switched on in the constructor, and when both lists are empty
        /// UpdateHostIpAddress skips the exclusion step.
        /// </summary>
        private List<string> ignoreVpnInterfacesNames;
        /// <summary>
        /// Same rule as the names list, matched against adapter descriptions.
        /// </summary>
        private List<string> ignoreVpnInterfacesDescriptions;

        /// <summary>
        /// Counts consecutive scans in which no default-route adapter was found. It is reset to 0
        /// by any scan that finds one and by ResolveNetworkChangeIssue when it acts.
        /// </summary>
        private int _updateHostFailuresCount = 0;

        #endregion

        #endregion

        /// <summary>
        /// Wraps logger creation so that a failure surfaces as one generic exception from the type
        /// initializer. Every instance logs through this shared Logger.
        /// </summary>
        static DnsProxy()
        {
            try
            {
                // Log manager
                Logger = LogManager.GetLogger(typeof(DnsProxy));
            }
            catch (Exception)
            {
                throw new Exception("Cannot initialize logger");
            }
        }

        /// <summary>
        /// The default instance listens on port 53. The ListeningAddress properties leave out the
        /// port suffix in exactly that case.
        /// </summary>
        public DnsProxy() : this(53)
        {
        }

        // Constructor
        public DnsProxy(int port)
        {
            // Assign local values, get from registry
            listeningPort = port;

            {
                // Get listening addresses
                listeningAddress = Net.GetListeningAddress(listeningPort);
                // These lookups only prove that a bind is possible. A missing IPv4 address aborts
                // construction, while a missing IPv6 address below is only logged.
                if (string.IsNullOrEmpty(listeningAddress))
                {
                    throw new
                        Exception(
                            $"Can't bind to any local IPv4 address in both TCP and UDP for port {listeningPort} (or in " +
                            $"use by 0.0.0.0)");
                }

                // An empty IPv6 result does not stop construction; StartProxyAsync still tries
                // IPv6 later on supported systems.
                listeningAddressIpv6 = Net.GetListeningAddressIpv6(listeningPort);
                if (string.IsNullOrEmpty(listeningAddressIpv6))
                {
                    Logger.Info(
                        $"Can't bind to any local IPv6 address in both TCP and UDP for port {listeningPort} (or in " +
                        $"use by ::0), IPv6 support disabled");
                }

                // Reset
                listeningAddress = string.Empty;
                // Both addresses are cleared again because StartProxyAsync treats a non-empty
                // listeningAddress as "already running" and returns. Keeping the value probed here
                // would stop the proxy from ever starting.
                listeningAddressIpv6 = string.Empty;

                // First failures count
                failuresCount = 0;

                // Connection reuse
                var normalTcpReuse = false;
                // Both reuse flags stay false, so reuse is disabled on every TCP and TLS client
                // built below.
                var tlsTcpReuse = false;

                // Check if custom server order was set
                var upstreamOrder = WindowsRegistry.UpstreamOrder;
                // UpstreamOrder is a comma-separated registry list. For example, "tcp-tls,udp"
                // becomes [DnsOverTls, Udp], so PingDnsServers tries TLS first, then UDP, and
                // never TCP. Tokens must match exactly, with no trimming or case folding, so "
                // udp" or "UDP" is dropped. If every token is dropped, the default Udp, Tcp,
                // DnsOverTls order stays.
                if (!string.IsNullOrEmpty(upstreamOrder))
                {
                    Logger.Debug($"Custom UpstreamOrder found in registry, processing value(s): {upstreamOrder}");

                    // Split by comma
                    var servers = upstreamOrder.Split(',');
                    var serverList = new List<DnsClientType>();

                    // Proccess server values, verify if valid
                    foreach (var server in servers)
                    {
                        switch (server)
                        {
                            // Secure connection
                            case "tcp-tls":
                                serverList.Add(DnsClientType.DnsOverTls);
                                break;

                            // Non-secure UDP and TCP (potentially very slow)
                            case "udp":
                                serverList.Add(DnsClientType.Udp);
                                break;

                            case "tcp":
                                serverList.Add(DnsClientType.Tcp);
                                break;
                        }
                    }

                    // Save if data is valid
                    if (serverList.Count > 0)
                    {
                        serverOrder = serverList;
                    }
                }

                // Setup list for VPNs to ignore
                ignoreVpnInterfacesNames = new List<string>(0);
                ignoreVpnInterfacesDescriptions = new List<string>(0);

                // Two sources decide whether VPN adapters are ignored: the value ValidateAgent
                // assigns to WindowsRegistry.IgnoreVpnInterfacesServerValue, and the local
                // IgnoreVpnInterfaces setting. A parseable local value always wins, so local
                // "false" with server "true" leaves ignoring off. When the local value is missing
                // or unparseable, a server "true" switches ignoring on. If neither parses, it
                // stays off. The values are read only here, so a later change applies to a later
                // DnsProxy instance.
                var regexHasParsedValueFromServer = 
                    bool.TryParse(WindowsRegistry.IgnoreVpnInterfacesServerValue, out var 
                    ignoreFromServerValue);
                
                var regexHasParsedValueFromRegistry = 
                    bool.TryParse(WindowsRegistry.IgnoreVpnInterfaces, out var ignoreFromRegistry);

                // If setting doesn't exists in registry, use value from server if accesible
                // It's separate from the API request result to guarantee connection is valid
                var ignoreFromRegistryValue = 
                    ignoreFromServerValue && !regexHasParsedValueFromRegistry;

                // If ignore values were specified in registry or received from the server
                if ((regexHasParsedValueFromRegistry || regexHasParsedValueFromServer) &&
                    (ignoreFromRegistry || ignoreFromRegistryValue))
                {
                    // Names and descriptions are comma-separated, and empty or whitespace-only
                    // entries are dropped; for example "vpn,,tun" gives ["vpn", "tun"].
                    var ignoreVpnInterfacesNamesValue = WindowsRegistry.IgnoreVpnInterfacesNames;
                    if (!string.IsNullOrWhiteSpace(ignoreVpnInterfacesNamesValue))
                    {
                        var names = ignoreVpnInterfacesNamesValue.Split(',').ToList();
                        ignoreVpnInterfacesNames = names.Where(i => !string.IsNullOrWhiteSpace(i)).ToList();
                    }

                    var ignoreVpnInterfacesDescriptionsValue = WindowsRegistry.IgnoreVpnInterfacesDescriptions;
                    if (!string.IsNullOrWhiteSpace(ignoreVpnInterfacesDescriptionsValue))
                    {
                        var descriptions = ignoreVpnInterfacesDescriptionsValue.Split(',').ToList();
                        ignoreVpnInterfacesDescriptions = descriptions.Where(i =>
                            !string.IsNullOrWhiteSpace(i)).ToList();
                    }

                    // If nothing work, use defaults
                    if (ignoreVpnInterfacesNames == null || ignoreVpnInterfacesNames.Count == 0)
                    {
                        // When ignoring is on but the registry gives no usable list, Config's
                        // built-in lists are used. Switching the setting on is therefore enough to
                        // exclude the default set.
                        ignoreVpnInterfacesNames = Config.IgnorableVpnInterfacesNames;
                    }

                    if (ignoreVpnInterfacesDescriptions == null || ignoreVpnInterfacesDescriptions.Count == 0)
                    {
                        ignoreVpnInterfacesDescriptions = Config.IgnorableVpnInterfacesDescriptions;
                    }

                    // Make sure everything is lower cased
                    ignoreVpnInterfacesNames = ignoreVpnInterfacesNames.Select(i => i.ToLowerInvariant()).ToList();
                    // Lower-casing here pairs with the ToLowerInvariant on adapter names and
                    // descriptions in UpdateHostIpAddress, which makes the substring match
                    // case-insensitive.
                    ignoreVpnInterfacesDescriptions =
                        ignoreVpnInterfacesDescriptions.Select(i => i.ToLowerInvariant()).ToList();
                }

                // Resume white using normal DNS server (if any)
                var udpClients = new List<DnsClientWrapper>(Config.NormalDnsServers.Count);
                // Each upstream client gets an equal share of the 1980 ms queryTimeout. With two
                // normal servers each gets 990 ms, so OnQueryReceived trying both in turn stays
                // near the overall budget. One client is built per server rather than one client
                // for all of them, so PingDnsServers can mark each server reachable or not on its
                // own.
                Config.NormalDnsServers.ForEach(s =>
                    udpClients.Add(
                        new DnsClientWrapper(new DnsClient(s, queryTimeout / Config.NormalDnsServers.Count, 53)
                        {
                            IsUdpEnabled = true,
                            IsTcpEnabled = false,
                            IsReuseTcpEnabled = false
                        })
                        {
                            // Server is the text PingDnsServers writes into its log lines for this
                            // client.
                            Server = s.ToString()
                        }));

                // The TCP list targets the same servers as the UDP list, so choosing Tcp in
                // serverOrder changes only the transport, not the destination.
                var tcpClients = new List<DnsClientWrapper>(Config.NormalDnsServers.Count);
                Config.NormalDnsServers.ForEach(s =>
                    tcpClients.Add(
                        new DnsClientWrapper(new DnsClient(s, queryTimeout / Config.NormalDnsServers.Count, 53)
                        {
                            IsUdpEnabled = false,
                            IsTcpEnabled = true,
                            IsReuseTcpEnabled = normalTcpReuse
                        })
                        {
                            Server = s.ToString()
                        }));

                // TCP-TLS
                var tcpTlsClients = new List<DnsClientWrapper>(Config.TlsDnsServers.Count);
                // DNS-over-TLS clients use port 853 and the separate Config.TlsDnsServers list.
                // The timeout is split the same way, so three TLS servers would get 660 ms each.
                Config.TlsDnsServers.ForEach(s =>
                    tcpTlsClients.Add(
                        new DnsClientWrapper(new DnsOverTlsClient(s, queryTimeout / Config.TlsDnsServers.Count, 853)
                        {
                            IsReuseTcpEnabled = tlsTcpReuse
                        })
                        {
                            Server = s.IPAddress.ToString()
                        }));

                // This dictionary is never rebuilt after construction. Only each wrapper's
                // Reachable flag changes, and OnQueryReceived checks that flag before using a
                // server.
                clients = new ConcurrentDictionary<DnsClientType, List<DnsClientWrapper>>
                {
                    [DnsClientType.DnsOverTls] = tcpTlsClients,
                    [DnsClientType.Udp] = udpClients,
                    [DnsClientType.Tcp] = tcpClients
                };
            }

            // Objects
            localClients = new ConcurrentDictionary<InterfaceProtocol, DnsClientBase>();
            // These maps start empty and are filled by UpdateCurrentWorkingObjects after the first
            // interface scan that switches or drops adapters. Until then, queries get no
            // local-domain routing and no fallback client.
            localDomainsManager = new ConcurrentDictionary<InterfaceProtocol, LocalDomainsManager>();
            // backupData maps an adapter index to its IPv4 and IPv6 entries as they were before
            // the proxy was written into them. An entry exists only while that adapter is
            // switched, and RestoreNetworkConfig removes it when reverting.
            backupData = new ConcurrentDictionary<int, List<DefaultRouteInterfaceInfo>>();
            // localIpAddresses maps an adapter's own IP address text to its index.
            // SetProxyAsDnsServer fills it so that GetRequesterLocalAddresses can tell which
            // adapter a query came from.
            localIpAddresses = new ConcurrentDictionary<string, int>();

            // Setup for EDNS0
            InitHostInfoMap();
        }

        public string ListeningAddress
        {
            // The port is appended only when it is not 53; an address A on port 5353 gives
            // "A:5353". The value is empty, or just ":port", while nothing is listening.
            get { return $"{listeningAddress}{(listeningPort != 53 ? ":" + listeningPort : "")}"; }
        }
        public string ListeningAddressIpv6
        {
            // Same rule for the IPv6 listener; the colon is appended without brackets.
            get { return $"{listeningAddressIpv6}{(listeningPort != 53 ? ":" + listeningPort : "")}"; }
        }

        public DateTime LastApiSync
        {
            set
            {
                // The value is kept in hostInfo for the tray status and written to the registry as
                // "yyyy-MM-dd HH:mm:ss". GetStatusForTrayIcon uses the same format, so both show
                // identical text.
                hostInfo[EDns0LocalOptionType.LastApiSync] = value;
                WindowsRegistry.LastApiSync = value.ToString("yyyy-MM-dd HH:mm:ss");
            }
        }

        #region Public methods

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public void Start()
        {
            // Returns at once. Binding, agent validation and monitor setup all run on thread-pool
            // threads, so the proxy may not be listening yet when this returns.
            ThreadPool.QueueUserWorkItem(o => StartProxyAsync());
        }

        /// <summary>
        /// registryAddressStatus is written to WindowsRegistry.Address at the end. It replaces the
        /// listening address that StartProxyAsync stored there.
        /// </summary>
        public void Stop(string registryAddressStatus = "")
        {
            var stopLockTaken = false;
            try
            {
                Logger.Debug("Acquiring stop lock ...");
                // TryEnter does not wait: a second concurrent Stop returns immediately and does
                // nothing, while the first one completes the teardown.
                stopLockTaken = Monitor.TryEnter(stopLocker);
                if (stopLockTaken)
                {
                    Logger.Debug("Stop lock acquired");

                    // Stop the proxy
                    stopped = true;

                    // Cancel tasks
                    if (threadCancelToken != null)
                    {
                        try
                        {
                            // Cancelling signals the token's wait handle, which wakes every
                            // WaitOne pause in the retry loops so they end at once instead of
                            // after their delay. After Dispose, reading the source's Token throws
                            // ObjectDisposedException, and those loops treat that as shutdown too.
                            threadCancelToken.Cancel();
                            threadCancelToken.Dispose();
                        }
                        catch (Exception)
                        {
                            // ignored
                        }
                    }

                    // Remove events
                    NetworkChange.NetworkAddressChanged -= NetworkAddressChanged;
                    // The handlers are removed before the adapters are restored, so no new
                    // network-change loop starts during teardown.
                    NetworkChange.NetworkAvailabilityChanged -= NetworkAvailabilityChanged;

                    // Stop host info timer
                    if (hostInfoTimer != null)
                    {
                        // Timers are stopped and dropped before RestoreAllNetworkConfig runs, so a
                        // timed scan cannot write the proxy back onto an adapter that was just
                        // restored.
                        hostInfoTimer.Stop();
                        hostInfoTimer.Elapsed -= UpdateHostInfo;
                        hostInfoTimer.AutoReset = false;
                        hostInfoTimer.Enabled = false;
                        hostInfoTimer = null;
                    }

                    // Stop ping dns timer
                    if (pingTimer != null)
                    {
                        pingTimer.Stop();
                        pingTimer.Elapsed -= PingDnsServersTimerHandler;
                        pingTimer.AutoReset = false;
                        pingTimer.Enabled = false;
                        pingTimer = null;
                    }

                    // Stop proxys
                    if (servers != null)
                    {
                        try
                        {
                            foreach (var server in servers)
                            {
                                // Each listener is stopped and unhooked from the handler
                                // StartProxyAsync gave it: IPv6 listeners from
                                // OnQueryReceivedIpv6, all others from OnQueryReceivedIpv4.
                                server.Item2.Stop();
                                server.Item2.ExceptionThrown -= OnExceptionThrown;
                                if (server.Item1 == InterfaceProtocol.Ipv6)
                                {
                                    server.Item2.QueryReceived -= OnQueryReceivedIpv6;
                                }
                                else
                                {
                                    server.Item2.QueryReceived -= OnQueryReceivedIpv4;
                                }
                            }

                            // Clearing the list lets the next StartProxyAsync build a fresh one
                            // instead of appending to stopped servers.
                            servers = null;
                        }
                        catch (Exception)
                        {
                            // ignored
                        }
                    }

                    // Revert interface configuration
                    RestoreAllNetworkConfig();

                    // Update object
                    hostInfo[EDns0LocalOptionType.CurrentClient] = DnsClientType.Local;

                    // Reset
                    listeningAddress = string.Empty;
                    // Clearing listeningAddress is what lets a later Start get past the "already
                    // running" check in StartProxyAsync.
                    listeningAddressIpv6 = string.Empty;

                    // Update registry
                    WindowsRegistry.Address = registryAddressStatus;
                }
                else
                {
                    Logger.Debug("Unable to acquire stop lock, another process acquired if first");
                }
            }
            finally
            {
                if (stopLockTaken)
                {
                    Logger.Debug("Releasing stop lock ...");
                    try
                    {
                        Monitor.Exit(stopLocker);
                        Logger.Debug("Stop lock released");
                    }
                    catch (Exception e)
                    {
                        Logger.Debug("Unable to release stop lock", e);
                    }
                }
            }
        }

        public void SetUserSessionId(int? id)
        {
            // UpdateUserInfo reads this back as int? to look up the logged-on user, and null means
            // no session.
            hostInfo[EDns0LocalOptionType.CurrentUserSession] = id;
        }

        public void SetUserRemoteId(int? id = null)
        {
            byte[] value = null;
            if (id.HasValue)
            {
                Logger.Debug($"Remote user ID found, setting it to '{id.Value}'");

                // The id travels as a 4-byte big-endian EDNS0 option: on little-endian hosts the
                // bytes are reversed, so 258 becomes 00 00 01 02. Passing null stores null, which
                // GetEdns0Options skips and which lets UpdateUserInfo send its login sync again.
                value = BitConverter.GetBytes(id.Value);
                if (BitConverter.IsLittleEndian)
                {
                    Array.Reverse(value);
                }
            }

            hostInfo[EDns0LocalOptionType.UserId] = value;
        }

        #endregion

        #region Protected methods

        /// <summary>
        /// Runs the same teardown as Stop, but without the stop lock and without updating
        /// WindowsRegistry.Address. Here the adapters are restored before the listeners are
        /// stopped. The disposed flag turns repeat calls into no-ops.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposed)
            {
                return;
            }

            if (disposing)
            {
                // Cancel tasks
                if (threadCancelToken != null)
                {
                    try
                    {
                        threadCancelToken.Cancel();
                        threadCancelToken.Dispose();
                    }
                    catch (Exception)
                    {
                        // ignored
                    }
                }

                // Remove events
                NetworkChange.NetworkAddressChanged -= NetworkAddressChanged;
                NetworkChange.NetworkAvailabilityChanged -= NetworkAvailabilityChanged;

                // Stop host info timer
                if (hostInfoTimer != null)
                {
                    hostInfoTimer.Stop();
                    hostInfoTimer.Elapsed -= UpdateHostInfo;
                    hostInfoTimer.AutoReset = false;
                    hostInfoTimer.Enabled = false;
                    hostInfoTimer = null;
                }

                // Stop ping dns timer
                if (pingTimer != null)
                {
                    pingTimer.Stop();
                    pingTimer.Elapsed -= PingDnsServersTimerHandler;
                    pingTimer.AutoReset = false;
                    pingTimer.Enabled = false;
                    pingTimer = null;
                }

                // Revert interface configuration
                RestoreAllNetworkConfig();

                // Update object
                hostInfo[EDns0LocalOptionType.CurrentClient] = DnsClientType.Local;

                // Reset
                listeningAddress = string.Empty;
                listeningAddressIpv6 = string.Empty;

                // Stop proxys
                try
                {
                    foreach (var server in servers)
                    {
                        server.Item2.Stop();
                        server.Item2.ExceptionThrown -= OnExceptionThrown;
                        if (server.Item1 == InterfaceProtocol.Ipv6)
                        {
                            server.Item2.QueryReceived -= OnQueryReceivedIpv6;
                        }
                        else
                        {
                            server.Item2.QueryReceived -= OnQueryReceivedIpv4;
                        }
                    }

                    servers = null;
                }
                catch (Exception)
                {
                    // ignored
                }
            }

            disposed = true;
        }

        #endregion

        #region Private methods

        // Network availability changed handling
        private void NetworkAvailabilityChanged(object sender, NetworkAvailabilityEventArgs e)
        {
            // Both NetworkChange events feed one handler guarded by networkEventLocker, so a burst
            // of events runs the recovery loop only once.
            Logger.Info("New network availability event registered, updating proxy information ...");
            HandleNetworkChangeEvent(sender, e);
        }

        // Network address changed handling
        private void NetworkAddressChanged(object sender, EventArgs e)
        {
            Logger.Info("New network address change event registered, updating proxy information ...");
            HandleNetworkChangeEvent(sender, e);
        }

        // Common handling for that events
        private void HandleNetworkChangeEvent(object sender, EventArgs e)
        {
            var networkEventLockTaken = false;
            
            try
            {
                Logger.Debug("Acquiring network change event lock ...");
                // If another event is already running the loop, this one is dropped rather than
                // queued. That loop keeps scanning until an upstream answers, so the later change
                // is still covered by its next UpdateHostInfo call.
                networkEventLockTaken = Monitor.TryEnter(networkEventLocker);
                if (networkEventLockTaken)
                {
                    Logger.Debug("Network change lock acquired");

                    Logger.Debug("Forcing host info updates more often to restore service quicker");
                    threadCancelToken.Token.ThrowIfCancellationRequested();

                    // Every 2 seconds the loop rescans the adapters and stops as soon as
                    // CurrentClient is no longer Local, that is, once a probe found a working
                    // upstream. With no upstream reachable, it runs until Stop or cancellation.
                    var sleepTimeSeconds = TimeSpan.FromSeconds(2);

                    while (true)
                    {
                        // Break if cancell request received
                        if (stopped || threadCancelToken.IsCancellationRequested)
                        {
                            break;
                        }

                        try
                        {
                            // UpdateHostInfo takes its own lock with TryEnter. If the host-info
                            // timer is mid-scan, this call does nothing, and the loop checks
                            // reachability again after the pause.
                            UpdateHostInfo(null, null);
                        }
                        catch (Exception)
                        {
                            // ignored
                        }

                        // This checks the state PingDnsServers last left in hostInfo, not a fresh
                        // probe. UpdateHostIpAddress runs forced probes when it switches adapters.
                        if (IsDnsServerReachable())
                        {
                            break;
                        }

                        // WaitOne on the token's handle returns early when Stop cancels, so
                        // shutdown does not wait out the 2-second pause.
                        threadCancelToken.Token.WaitHandle.WaitOne(sleepTimeSeconds);
                    }
                }
                else
                {
                    Logger.Debug("Unable to acquire network change lock, another event acquired if first, ignoring");
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                if (networkEventLockTaken)
                {
                    Logger.Debug("Releasing network change lock ...");
                    try
                    {
                        Monitor.Exit(networkEventLocker);
                        Logger.Debug("Network change lock released");
                    }
                    catch (Exception ex)
                    {
                        Logger.Debug("Unable to release network change lock", ex);
                    }
                }
            }
        }

        private void InitHostInfoMap()
        {
            // Keys that other code reads with the indexer are seeded here so those reads do not
            // throw. CurrentClient starts at Local, so queries use fallback servers until the
            // first successful probe. CurrentDomain, CurrentUser and AgentMac are not seeded;
            // UpdateUserInfo adds the first two.
            hostInfo = new ConcurrentDictionary<EDns0LocalOptionType, object>
            {
                [EDns0LocalOptionType.CurrentClient] = DnsClientType.Local,
                [EDns0LocalOptionType.CurrentUserSession] = null,
                [EDns0LocalOptionType.AgentIpv4] = null,
                [EDns0LocalOptionType.AgentIpv6] = null,
                [EDns0LocalOptionType.LastApiSync] = DateTime.Now,
                [EDns0LocalOptionType.UserId] = null
            };

            // Read client data from registry
            var registryClientId = WindowsRegistry.ClientId;

            // Verify if it's valid
            if (!Guid.TryParse(registryClientId, out var clientId))
            {
                // Construction fails when the registry client id is not a GUID, so no proxy
                // instance exists without one.
                throw new ClientException("Registered client is invalid, please verify settings.");
            }


            // The GUID is kept in two forms. Its 16-byte array is sent as the ClientId EDNS0
            // option. Its default string form (lowercase and hyphenated) is what PingDnsServers
            // expects at the end of the resolver's TXT answer.
            hostInfo[EDns0LocalOptionType.ClientId] = clientId.ToByteArray();
            this.clientId = clientId.ToString();
        }

        // Query received, overrided from base proxy object, here we forward query to the servers
        private async Task OnQueryReceivedIpv4(object sender, QueryReceivedEventArgs e)
        {
            // Both entry points only tag the query with the listener's protocol. That tag picks
            // the matching fallback client and local-domain manager in OnQueryReceived.
            await OnQueryReceived(InterfaceProtocol.Ipv4, sender, e);
        }

        // Query received, overrided from base proxy object, here we forward query to the servers
        private async Task OnQueryReceivedIpv6(object sender, QueryReceivedEventArgs e)
        {
            await OnQueryReceived(InterfaceProtocol.Ipv6, sender, e);
        }

        /// <summary>
        /// Any path that returns without setting e.Response leaves the reply to the server library,
        /// and every unresolved query ends that way.
        /// </summary>
        private async Task OnQueryReceived(InterfaceProtocol protocol, object sender, QueryReceivedEventArgs e)
        {
            // Handle information displayed on tray icon
            if (TrayIconQuery(e))
            {
                return;
            }

            // Toss it around
            var query = e.Query as DnsMessage;

            // If query is empty, return
            if (query == null)
            {
                return;
            }

            var protocolType = protocol.ToIpFriendlyString();

            // Print debug information
            Logger.Debug($"[{query.TransactionID}] [{protocolType}] - Query with ID {query.TransactionID} received ...");

            // If query is empty return base value
            if (query.Questions.Count == 0)
            {
                Logger.Debug(
                    $"[{query.TransactionID}] [{protocolType}] - Query with ID {query.TransactionID} has no questions, returning");
                return;
            }

            // Debug
            Logger.Debug(
                $"[{query.TransactionID}] [{protocolType}] - Question name: {query.Questions[0].Name}, " +
                $"Question type: {query.Questions[0].RecordType}, Class: {query.Questions[0].RecordClass}");

            // Which client will resolve the query
            var dnsType = (DnsClientType) hostInfo[EDns0LocalOptionType.CurrentClient];

            // Lower cased domain name
            var name = query.Questions[0].Name.ToString().ToLowerInvariant().TrimEnd('.');

            // Always get latest object
            this.localClients.TryGetValue(protocol, out var localClients);
            // Both maps are read once per query, so a swap made by UpdateCurrentWorkingObjects
            // applies to the next query without locking. Either value may be null before the first
            // scan, or when the protocol has no servers.
            this.localDomainsManager.TryGetValue(protocol, out var localDomainsManager);

            // Verify if search domains will belong to local tlds, if in search suffix list, etc.
            if (localDomainsManager != null && localDomainsManager.IsLocalDomain(name, out var originalClient))
            {
                // Should be not null, don't think it will be possible but anyway
                if (originalClient != null)
                {
                    // A local-domain match overrides the upstream choice. The query goes to the
                    // servers the manager holds for that domain: the adapter's originals, or the
                    // dashboard resolvers when the match came from the Fake entry. dnsType becomes
                    // Local, so no agent details are attached.
                    var log = originalClient.Fake
                        ? $"[{query.TransactionID}] [{protocolType}] - Request belongs to a local domain, " +
                          $"forcing query against Dashboard DNS servers ({originalClient.Servers})"
                        : $"[{query.TransactionID}] [{protocolType}] - Request belongs to a local domain, " +
                          $"forcing query against interface original DNS servers ({originalClient.Servers})";
                    Logger.Debug(log);

                    // localClients is reused to hold the chosen client, so the Local branch below
                    // resolves through it.
                    localClients = originalClient.Client;
                    dnsType = DnsClientType.Local;
                }
                else
                {
                    Logger.Debug(
                        $"[{query.TransactionID}] [{protocolType}] - Request belongs to a local domain, " +
                        "but can't determine interface original DNS servers");
                }
            }

            // This is here for non-FQDN requests, now by default in Windows it will try to resolve search domains,
            // in case of x.x or anything in ".", consider it as local request, returning to normal DNS servers ...
            // Since when not using fallback, it stays empty, always will be false without fallback servers.
            else if (query.Questions[0].Name.ToString().EndsWith(".")
                     && !name.Contains(".") && localClients != null)
            {
                // A single-label name sent as absolute, such as "printer.", trims to "printer",
                // which has no dot, so it goes to the fallback servers. A name without the
                // trailing dot, or with any inner dot, keeps the upstream choice, as does any name
                // when no fallback client exists.
                Logger.Debug(
                    $"[{query.TransactionID}] [{protocolType}] - Non-FQDN request, forcing query against interface original DNS servers");
                dnsType = DnsClientType.Local;
            }

            // Get EDNS0 OPT data
            var options = GetEdns0Options(e, dnsType, protocol);

            // Result variable
            DnsMessage result = null;

            // Resolving
            Logger.Debug(
                $"[{query.TransactionID}] [{protocolType}] - Resolving query using " +
                $"{dnsType.ToFriendlyString()} servers ...");

            // Which client to use
            if (dnsType != DnsClientType.Local)
            {
                // Servers of the chosen protocol are tried in list order, skipping those the last
                // probe marked unreachable, and the first non-null reply ends the loop. If none
                // answers, result stays null and the failure path below runs.
                foreach (var client in clients[dnsType])
                {
                    if (client.Reachable)
                    {
                        // Not need to check if servers are local servers and the like,
                        // the client has been chosen and will only exists in that list
                        // if server is reachable and is foreign, as well as the right protocol
                        switch (dnsType)
                        {
                            case DnsClientType.DnsOverTls:
                                result = await
                                    ((DnsOverTlsClient)client.Client).ResolveAsync(query.Questions[0].Name, query.Questions[0].RecordType,
                                        query.Questions[0].RecordClass, options);
                                break;

                            case DnsClientType.Udp:
                            case DnsClientType.Tcp:
                                result = await
                                    ((DnsClient)client.Client).ResolveAsync(query.Questions[0].Name, query.Questions[0].RecordType,
                                        query.Questions[0].RecordClass, options);
                                break;
                        }

                        // Go no further if result was received
                        if (result != null)
                        {
                            break;
                        }
                    }
                }
            }
            else if (localClients != null)
            {
                // Fallback resolution uses whichever client the local-domain match or the
                // interface scan supplied. When that client is null, the query counts as a
                // failure.
                result =
                    await ((DnsClient)localClients).ResolveAsync(query.Questions[0].Name, query.Questions[0].RecordType,
                        query.Questions[0].RecordClass, options);
            }

            if (result == null)
            {
                Logger.Debug($"[{query.TransactionID}] [{protocolType}] - Can not resolve query with ID {query.TransactionID}, returning");

                // failuresCount is shared by concurrent queries, hence Interlocked. On reaching
                // Config.TooManyResolveFailuresLimit, the count this thread observed is subtracted
                // rather than the field being zeroed. With a limit of 10, the tenth failure
                // subtracts 10 and keeps any failures other threads added in between.
                var count = Interlocked.Increment(ref failuresCount);
                if (count >= Config.TooManyResolveFailuresLimit)
                {
                    Interlocked.Add(ref failuresCount, count * -1);

                    ThreadPool.QueueUserWorkItem(o =>
                    {
                        // Recovery runs off the query thread. A forced probe rechecks the
                        // upstreams, and only if none answers does it enter the network-change
                        // loop, which keeps rescanning until one does.
                        PingDnsServersForced();

                        if (IsDnsServerReachable() == false)
                        {
                            HandleNetworkChangeEvent(null, null);
                        }
                    });
                }

                return;
            }

            // Build return data ...
            var response = query.CreateResponseInstance();
            // The reply is built from the client's own query, then takes its answer, authority and
            // additional records, flags and return code from the upstream result. OPT records with
            // no options are dropped from the additional section.
            response.AnswerRecords.AddRange(result.AnswerRecords);
            response.AdditionalRecords.AddRange(RemoveEmptyEdns0OptionsFromRecords(result.AdditionalRecords));
            response.AuthorityRecords.AddRange(result.AuthorityRecords);
            response.IsAuthoritiveAnswer = result.IsAuthoritiveAnswer;
            response.IsTruncated = result.IsTruncated;
            response.ReturnCode = result.ReturnCode;
            e.Response = response;
            Logger.Debug($"[{query.TransactionID}] [{protocolType}] - Query with ID {query.TransactionID} resolved");
        }

        // Exception when in proxying, we don't care
        private async Task OnExceptionThrown(object sender, ExceptionEventArgs e)
        {
            // Cancellation and disposal exceptions come from listeners shutting down in Stop or
            // Dispose, so they are logged at debug level only.
            if (e.Exception is OperationCanceledException ||
                e.Exception is ObjectDisposedException ||
                e.Exception is TaskCanceledException)
            {
                Logger.Debug("Query cancelled due to proxy termination");
                return;
            }

            // A connection reset by the peer is logged as a one-line error without the stack
            // trace. Any other exception is logged in full.
            if (e.Exception is SocketException && e.Exception.Message.Contains("forcibly closed by the remote host"))
            {
                Logger.Error($"Query interrupted, connection was forcibly closed by the remote host");
                return;
            }

            Logger.Error(e.Exception);
        }

        private DnsQueryOptions GetEdns0Options(QueryReceivedEventArgs args, DnsClientType clientType, bool fakeIpv4 = false)
        {
            // Passes InterfaceProtocol.Ipv4 and the requester endpoint on to the full overload.
            return GetEdns0Options(args.Query as DnsMessage, clientType, InterfaceProtocol.Ipv4, args.RemoteEndpoint, fakeIpv4);
        }

        private DnsQueryOptions GetEdns0Options(DnsClientType clientType, bool fakeIpv4 = false)
        {
            // Used by PingDnsServers. It builds a blank recursive query with no requester, so the
            // agent addresses come from the first adapter found in backupData.
            return GetEdns0Options(new DnsMessage {IsRecursionDesired = true}, clientType,
                InterfaceProtocol.Ipv4, null, fakeIpv4);
        }

        private DnsQueryOptions GetEdns0Options(QueryReceivedEventArgs args, DnsClientType clientType,
            InterfaceProtocol protocol, bool fakeIpv4 = false)
        {
            return GetEdns0Options(args.Query as DnsMessage, clientType, protocol,args.RemoteEndpoint, fakeIpv4);
        }

        private DnsQueryOptions GetEdns0Options(DnsMessage query, DnsClientType clientType, InterfaceProtocol protocol,
            IPEndPoint requester, bool fakeIpv4 = false)
        {
            if (query == null)
            {
                return null;
            }

            // Local resolution never carries agent details. A query without EDNS is sent with null
            // options, and one with EDNS forwards the client's own EDNS options with its recursion
            // and checking flags.
            if (clientType == DnsClientType.Local)
            {
                if (!query.IsEDnsEnabled)
                {
                    return null;
                }

                return new DnsQueryOptions
                {
                    IsRecursionDesired = query.IsRecursionDesired,
                    IsCheckingDisabled = query.IsCheckingDisabled,
                    EDnsOptions = query.EDnsOptions,
                    IsEDnsEnabled = true
                };
            }

            // Upstream queries always have EDNS on. They start from the client's own EDNS options,
            // and the agent options are appended to that collection.
            var options =  new DnsQueryOptions
            {
                IsRecursionDesired = query.IsRecursionDesired,
                IsCheckingDisabled = query.IsCheckingDisabled,
                EDnsOptions = query.EDnsOptions,
                IsEDnsEnabled = true
            };

            // This storage will allow us to get client that was using GPO/Proxy, etc, since we
            // just have the hostname stored on the server on previous releases, check if the agent
            // is reporting in an IP address in case of duplicated hostnames
            GetRequesterLocalAddresses(requester, out var ipv4, out var ipv6, out var mac);

            if (clientType == DnsClientType.Udp ||
                clientType == DnsClientType.Tcp ||
                clientType == DnsClientType.DnsOverTls)
            {
                // Agent ID, LAN IP, IPv6, MAC
                options.EDnsOptions.Options.Add(new UnknownOption((EDnsOptionType)EDns0LocalOptionType.ClientId,
                    hostInfo[EDns0LocalOptionType.ClientId] as byte[]));

                // Flag for IPv4 fake
                var fakeIpv4Used = false;
                // Options go in this order: ClientId, AgentIpv4, AgentIpv6, AgentMac, then each
                // non-null optional field. Addresses that were not found are left out.
                if (ipv4 != null)
                {
                    options.EDnsOptions.Options.Add(new UnknownOption((EDnsOptionType)EDns0LocalOptionType.AgentIpv4, ipv4));
                    fakeIpv4Used = true;
                }
                if (ipv6 != null)
                {
                    options.EDnsOptions.Options.Add(new UnknownOption((EDnsOptionType)EDns0LocalOptionType.AgentIpv6, ipv6));
                }
                if (mac != null)
                {
                    options.EDnsOptions.Options.Add(new UnknownOption((EDnsOptionType)EDns0LocalOptionType.AgentMac, mac));
                }

                // Optional EDNS0 information
                for (var i = 0; i < optionalEdns0Fields.Length; i++)
                {
                    // Verify if field is not null before sending
                    if (hostInfo[optionalEdns0Fields[i]] != null)
                    {
                        // Only byte[] and string values are sent, strings as UTF-8; a value of any
                        // other type is skipped. UserId, the only optional field, is either byte[]
                        // or null, as SetUserRemoteId stores it.
                        var data = hostInfo[optionalEdns0Fields[i]];
                        if (data is byte[])
                        {
                            options.EDnsOptions.Options.Add(new UnknownOption((EDnsOptionType)optionalEdns0Fields[i],
                                data as byte[]));
                        }
                        else if (data is string)
                        {
                            options.EDnsOptions.Options.Add(new UnknownOption((EDnsOptionType)optionalEdns0Fields[i],
                                Encoding.UTF8.GetBytes(data as string)));
                        }
                    }
                }

                // If no ipv4 was retrieved, add one just to trick client to send the real source ip (last option)
                if (fakeIpv4 && !fakeIpv4Used)
                {
                    // When the caller passes fakeIpv4 and no adapter address was found, a fixed
                    // four-byte AgentIpv4 option is appended last. A request built for
                    // PingDnsServers therefore always carries an AgentIpv4 option.
                    options.EDnsOptions.Options.Add(new UnknownOption((EDnsOptionType)EDns0LocalOptionType.AgentIpv4,
                        new[]
                        {
                            (byte)192,
                            (byte)168,
                            (byte)0,
                            (byte)120
                        }));
                }
            }

            return options;
        }

        private void GetRequesterLocalAddresses(IPEndPoint requester, out byte[] ipv4, out byte[] ipv6, out byte[] mac)
        {
            // All three outputs start null, so callers send no address options while backupData is
            // empty.
            ipv4 = null;
            ipv6 = null;
            mac = null;

            // Get our data from backup data ...
            var requesterIpAddress = requester != null ? requester.Address.ToString() : string.Empty;
            DefaultRouteInterfaceInfo current = null;

            // Try to get interface address from local network that requested query
            if (localIpAddresses.TryGetValue(requesterIpAddress, out var index) &&
                backupData.TryGetValue(index, out var interfaces))
            {
                // The first choice is the adapter that owns the requester's source address, using
                // the first backup entry stored for that adapter's index.
                if (interfaces != null && interfaces.Count > 0)
                {
                    current = interfaces[0];
                }
            }


            // Or get from other interface ...
            if (current == null)
            {
                // Otherwise the first key backupData enumerates is used. With several adapters,
                // which one that is follows ConcurrentDictionary's enumeration order, which is
                // unspecified.
                var indexes = backupData.Keys.ToList();

                // Get first matching interface
                if (indexes.Count > 0 &&
                    backupData.TryGetValue(indexes[0], out interfaces))
                {
                    if (interfaces != null && interfaces.Count > 0)
                    {
                        current = interfaces[0];
                    }
                }
            }

            // All three values come from the same entry, so IPv4, IPv6 and MAC always describe one
            // adapter record.
            ipv4 = current?.IpV4AddressBytes;
            ipv6 = current?.IpV6AddressBytes;
            mac = current?.MacAddressBytes;
        }

        private List<DnsRecordBase> RemoveEmptyEdns0OptionsFromRecords(List<DnsRecordBase> records)
        {
            // Null or empty input gives an empty list, so AddRange on the response never receives
            // null.
            if (records == null || records.Count == 0)
            {
                return new List<DnsRecordBase>();
            }

            var result = new List<DnsRecordBase>(records.Count);

            // Non-OPT records always pass. An OPT record passes only if it carries at least one
            // option, so an upstream OPT with zero options is removed.
            foreach (var record in records)
            {
                // If not OPT record, add it
                if (record.RecordType != RecordType.Opt)
                {
                    result.Add(record);
                }
                // If OPT record, remove only if there's no custom options
                else if ((record as OptRecord).Options.Count != 0)
                {
                    result.Add(record);
                }
            }

            return result;
        }

        // Update host information sort of timer handler
        private void UpdateHostInfo(object sender, ElapsedEventArgs e)
        {
            // Called by the host-info timer, once by StartMonitor at start-up and by the
            // network-change loop. TryEnter on locker makes any overlapping call return at once.
            var updateHostLockTaken = false;

            try
            {
                Logger.Debug("Acquiring update host info lock ...");
                updateHostLockTaken = Monitor.TryEnter(locker);
                if (updateHostLockTaken)
                {
                    Logger.Debug("Update host info lock acquired");

                    // This throws once Stop has cancelled, and the outer catch swallows it, so a
                    // tick arriving during teardown does nothing.
                    threadCancelToken.Token.ThrowIfCancellationRequested();

                    // The timer is paused for the whole scan, which can take several seconds while
                    // it waits for probes, so ticks do not pile up behind the lock. The inner
                    // catch makes sure the timer is started again even when the scan throws.
                    hostInfoTimer?.Stop();
                    try
                    {
                        // If ip address was changed and host information would be updated we
                        // will check username and update it too ...
                        if (UpdateHostIpAddress())
                        {
                            // User details are refreshed only after a scan that switched adapters
                            // to the proxy, that is, when UpdateHostIpAddress returned true.
                            UpdateUserInfo();
                        }
                    }
                    catch (Exception)
                    {
                        // ignored
                    }

                    hostInfoTimer?.Start();
                }
                else
                {
                    Logger.Debug("Unable to acquire update host info lock, another process acquired if first");
                }
            }
            catch (Exception)
            {
                // ignored
            }
            finally
            {
                if (updateHostLockTaken)
                {
                    Logger.Debug("Releasing update host info lock ...");
                    try
                    {
                        Monitor.Exit(locker);
                        Logger.Debug("Update host info lock released");
                    }
                    catch (Exception ex)
                    {
                        Logger.Debug("Unable to release host info lock", ex);
                    }
                }
            }
        }

        /// <summary>
        /// Returns true only when at least one adapter was newly switched to the proxy with its
        /// original settings saved. Every path that keeps or puts adapters on their own servers
        /// returns false.
        /// </summary>
        private bool UpdateHostIpAddress()
        {
            try
            {
                Logger.Info("Getting default route interfaces ...");

                // Get current route info
                var defaultRouteInterfaces = Wmi.GetDefaultRouteInterface();

                // Check if some valid data was returned
                if (defaultRouteInterfaces == null || defaultRouteInterfaces.Count == 0)
                {
                    // With no default route, the failure is counted for ResolveNetworkChangeIssue,
                    // every adapter goes back to its own servers, and queries switch to the
                    // fallback servers.
                    Logger.Info("Unable to determine default route interfaces, waiting for next iteration");

                    _updateHostFailuresCount++;

                    ResolveNetworkChangeIssue();

                    RestoreAllNetworkConfig();

                    // Update object
                    hostInfo[EDns0LocalOptionType.CurrentClient] = DnsClientType.Local;
                    return false;
                }

                // Reset
                _updateHostFailuresCount = 0;

                // Exclude VPN interfaces if required
                if (ignoreVpnInterfacesNames.Count > 0 || ignoreVpnInterfacesDescriptions.Count > 0)
                {
                    Logger.Info("Excluding VPN interfaces if any ...");

                    // An adapter is excluded if its lower-cased name contains any name entry, or
                    // its lower-cased description contains any description entry. For example, the
                    // entry "vpn" excludes an adapter described as "Corp VPN Adapter".
                    var exclude = defaultRouteInterfaces.Where(r =>
                        ignoreVpnInterfacesNames.Any(i => (r.Name ?? "").ToLowerInvariant().Contains(i)) ||
                        ignoreVpnInterfacesDescriptions.Any(i => (r.Description ?? "").ToLowerInvariant().Contains(i))).ToList();

                    if (exclude.Count > 0)
                    {
                        foreach (var item in exclude)
                        {
                            Logger.Info($"=> Excluding {item.Name} (#{item.Index} - {item.InterfaceProtocol.ToIpFriendlyString()}) [{item.Description}]");
                        }
                    }

                    defaultRouteInterfaces = defaultRouteInterfaces.Except(exclude).ToList();

                    // If every default route is excluded, adapters are restored and fallback is
                    // used, as when no route exists, but the failure counter is not raised.
                    if (defaultRouteInterfaces.Count == 0)
                    {
                        Logger.Info("Unable to determine default route interfaces after excluding VPNs, waiting for next iteration");

                        RestoreAllNetworkConfig();

                        // Update object
                        hostInfo[EDns0LocalOptionType.CurrentClient] = DnsClientType.Local;

                        // Done!
                        return false;
                    }
                }

                // Get list of indexes and update generic stats for the agent
                var currentInterfaces = backupData.Keys.ToList();
                // One adapter can contribute both an IPv4 and an IPv6 entry with the same index.
                // Indexes are therefore deduplicated here, and the entries are regrouped per index
                // below.
                var newInterfaces = defaultRouteInterfaces.Select(r => r.Index).Distinct().ToList();

                // If there's interfaces in the to be removed list first restore them
                var removeNetworks = currentInterfaces.Except(newInterfaces).ToList();
                // Adapters that dropped out of the default routes go back to their original
                // servers first; RestoreNetworkConfig also removes their backupData entry.
                if (removeNetworks.Count > 0)
                {
                    Logger.Info("List of default route interfaces changed, restoring data for no-longer valid ones ...");
                    foreach (var removeNetwork in removeNetworks)
                    {
                        RestoreNetworkConfig(removeNetwork);
                    }
                }

                // Set backup information for new interfaces
                var newIfBackupData = new Dictionary<int, List<DefaultRouteInterfaceInfo>>();
                foreach (var index in newInterfaces)
                {
                    newIfBackupData[index] = defaultRouteInterfaces.Where(r => r.Index == index).ToList();
                }

                // Iterate for updates needed (DNS Servers of interface changed or some previous updates manually)

                // But first store if ipv4/6 interfaces will need to be restore from previous memory information
                // Do this to avoid error if network changed to another and the memory data is not restored (still valid)
                var restoredIndexes = new List<int>(newIfBackupData.Count);

                // updatedIndexes collects adapters that are new, or whose entry count or first
                // entry's IPv4 or IPv6 address changed. restoredIndexes is the subset that still
                // lists the proxy as first DNS server, so their current settings cannot be saved
                // as originals.
                var updatedIndexes = new List<int>(newIfBackupData.Count);
                foreach (var info in newIfBackupData)
                {
                    // Check if interfaces needs to be updated ...
                    var needUpdate = IsNetworkUpdateNeeded(info.Key, info.Value, out bool forceIpv4Restore,
                        out bool forceIpv6Restore);

                    if (needUpdate)
                    {
                        updatedIndexes.Add(info.Key);

                        if (forceIpv4Restore)
                        {
                            Logger.Info($"Default route interface {info.Value.First().Name} " +
                                $"(#{info.Value.First().Index}) changed but IPv4 DNS servers for interface is still " +
                                "proxy address, restoring interface data and waiting for next iteration");
                        }

                        if (forceIpv6Restore)
                        {
                            Logger.Info(
                                $"Default route interface {info.Value.First().Name} " +
                                $"(#{info.Value.First().Index}) changed but IPv6 DNS servers for interface is still " +
                                "proxy address, restoring interface data and waiting for next iteration");
                        }

                        // First restore original data (SOME DNS servers may be hardcoded to bypass proxy)
                        if (forceIpv4Restore || forceIpv6Restore)
                        {
                            // force makes RestoreNetworkConfig fall back to
                            // Proxy.GetStoredInterfaceInfo when backupData has no entry but the
                            // adapter still lists the proxy. Saving the adapter's current settings
                            // as a backup here would record the proxy itself as the original
                            // server.
                            RestoreNetworkConfig(info.Key, true);
                            restoredIndexes.Add(info.Key);
                        }
                    }
                }


                // Verify if there's any changes that were manually done on default interfaces while proxy is running
                // Like setting DHCP on ipv4/6, etc, verify if addresses are Ok, and then update DNS settings
                var unchangedIndexes = newInterfaces.Except(updatedIndexes).ToList();
                if (unchangedIndexes.Count > 0)
                {
                    foreach (var key in unchangedIndexes)
                    {
                        // Adapters judged unchanged are checked again. If either protocol's first
                        // DNS server is no longer a proxy address, for example after switching to
                        // DHCP, the proxy is written back onto all entries, and the stored backup
                        // is kept as is.
                        if (!NetworkHasProxyAddress(newIfBackupData[key], out var ipv4Ok, out var ipv6Ok))
                        {
                            Logger.Info($"DNS Servers of interface {newIfBackupData[key][0].Name} " +
                                        $"(#{newIfBackupData[key][0].Index}) changed manually, but don't contains " +
                                        "proxy address, forcing DNS servers to proxy address");
                            SetProxyAsDnsServer(key, newIfBackupData[key]);
                        }
                    }
                }


                // Verify if server static IP was setted manually, etc.
                var newWorkingData = BuildNewInterfacesData(defaultRouteInterfaces.Where(i => newInterfaces.Contains(i.Index)).ToList());
                // BuildNewInterfacesData fails when any adapter's effective DNS list still begins
                // with a proxy address. The fallback client would then query the proxy itself, so
                // everything is restored and the scan ends.
                if (!newWorkingData.Success)
                {
                    Logger.Info("Default route interfaces list changed but DNS servers of one of them is still " +
                                "proxy address, restoring all interfaces data and waiting for next iteration");
                    RestoreAllNetworkConfig();

                    // Update object
                    hostInfo[EDns0LocalOptionType.CurrentClient] = DnsClientType.Local;
                    return false;
                }

                // No changes in the interfaces, just run proxy check, and update working objects ... default

                if (updatedIndexes.Count == 0)
                {
                    // Nothing new to switch. Fallback clients and domain lists are rebuilt only
                    // when adapters were removed. Returning false keeps user info from being
                    // refreshed.
                    if (removeNetworks.Count > 0)
                    {
                        Logger.Info(
                            "Some interfaces are no longer valid, updating working data");
                        UpdateCurrentWorkingObjects(newWorkingData);
                    }
                    else
                    {
                        Logger.Info(
                            "Default route interfaces data is still the same, no action required");
                    }

                    return false;
                }
                // Some interfaces were setted manually and we just restored, so OK to leave it as that
                else if (restoredIndexes.Count == updatedIndexes.Count)
                {
                    // Update object
                    hostInfo[EDns0LocalOptionType.CurrentClient] = DnsClientType.Local;

                    // Don't need to hard-restart proxy for this ...
                    return false;
                }

                // At this point we have new interfaces to handle, so we will print which one
                // and store original data from it so we can restore later.

                // Print data about new information
                foreach (var index in updatedIndexes)
                {
                    // Print chanegs
                    PrintNetworkChanges(index, newIfBackupData[index]);
                }

                // Restore data on interfaces that were updated first, to make sure we client will use
                // them and ping DNS server to guarantee it works ...

                Logger.Info("=> Restoring original data on interfaces (if any)");
                // This point is reached only when some changed adapter can be switched; if every
                // changed adapter was force-restored, the scan already returned with CurrentClient
                // set to Local. Changed adapters go back to their own servers before the probe. If
                // the upstreams stay unreachable, those adapters are left on their own settings,
                // and since their backupData entry was removed, the next scan sees them as changed
                // and tries again.
                foreach (var index in updatedIndexes)
                {
                    RestoreNetworkConfig(index);
                }

                var sleepTimeSec = TimeSpan.FromSeconds(2);
                var tries = 0;

                // Up to five forced probes run, 2 seconds apart; tries > 4 fires after the fifth
                // failure, giving about 8 seconds of waiting plus probe time. Success means some
                // upstream answered with this agent's client_id, since only then is CurrentClient
                // not Local.
                while (true)
                {
                    // Break if cancel request received
                    if (stopped || threadCancelToken.IsCancellationRequested)
                    {
                        return false;
                    }

                    // Ping DNS and try 5 times with a 2 seconds interval ...
                    tries++;

                    // Force as we're changing the interfaces and it's probably due to network change
                    PingDnsServersForced();

                    if (IsDnsServerReachable())
                    {
                        break;
                    }

                    if (tries > 4)
                    {
                        Logger.Info("Default route interfaces changed but proxy is unable to reach DNS servers, " +
                                    "waiting for next iteration");
                        return false;
                    }

                    threadCancelToken.Token.WaitHandle.WaitOne(sleepTimeSec);
                }


                // Update objects ...
                UpdateCurrentWorkingObjects(newWorkingData);

                // Update local storages ...
                foreach (var index in updatedIndexes)
                {
                    // The backup is stored before the proxy is written, so it holds the adapter's
                    // pre-proxy DNS servers, which RestoreNetworkConfig will put back.
                    backupData[index] = newIfBackupData[index];
                    SetProxyAsDnsServer(index, newIfBackupData[index]);
                }


                // Update client registry information with valid network info
                var saveList = new List<DefaultRouteInterfaceInfo>(newInterfaces.Count);

                // The saved list combines fresh entries for switched adapters with stored backups
                // for the others, so it describes pre-proxy settings for every current
                // default-route adapter. An unchanged adapter with no backup entry is left out.
                foreach (var index in newInterfaces)
                {
                    // This interfaces was updated so use new values
                    if (updatedIndexes.Contains(index))
                    {
                        saveList.AddRange(newIfBackupData[index]);
                    }
                    // Same interface as before, probably because we only had to
                    // remove one or more networks, so we read the same information
                    // or we had to restore data from they, so we also read the same info
                    else
                    {
                        if (backupData.TryGetValue(index, out var list) && list?.Count > 0)
                        {
                            saveList.AddRange(list);
                        }
                    }
                }

                // Save current data to registry
                Proxy.WriteRegistryValues(saveList);
                Proxy.StoreInterfaceInfo(saveList);

                return true;
            }
            catch (Exception e)
            {
                // Any exception ends the scan with false, and the next tick scans again starting
                // from whatever backupData then holds.
                Logger.Error($"Error while getting host default routes information or setting host DNS servers", e);
                return false;
            }
        }

        /// <summary>
        /// Acts only when the consecutive-failure count equals Config.UpdateHostFailuresCount, and
        /// then resets it to 0. With a limit of 3, the third, sixth and ninth failures in a row
        /// trigger it. A service restart takes precedence over ipconfig /renew; if neither setting
        /// is on, only the counter resets.
        /// </summary>
        private void ResolveNetworkChangeIssue()
        {
            if (_updateHostFailuresCount == Config.UpdateHostFailuresCount)
            {
                _updateHostFailuresCount = 0;

                if (Config.RestartOnUpdateHostFailure)
                {
                    Logger.Info("Restarting Windows service ...");
                    WindowsAgent.RestartService();
                }
                else if (Config.RenewOnUpdateHostFailure)
                {
                    try
                    {
                        Logger.Info("Renewing IP configuration ...");

                        var info = new ProcessStartInfo
                        {
                            FileName = "ipconfig.exe",
                            CreateNoWindow = true,
                            UseShellExecute = false,
                            RedirectStandardOutput = true,
                            Arguments = "/renew"
                        };

                        // ipconfig /renew is started without waiting for it to finish, so the scan
                        // continues at once, and any error starting it is ignored. Only the handle
                        // is released.
                        using var proccess = Process.Start(info);
                        Logger.Info("Renewed IP configuration ...");
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Refreshes the logged-on user's details after a switching scan. With GDPR mode on,
        /// nothing is read or sent.
        /// </summary>
        private void UpdateUserInfo()
        {
            // This will be used to add more information to DNS requests
            // so authenticated users will be tracked

            // Don't update if GDPR compliance is enabled as we don't use and don't store
            // usernames or sessions data ...

            if (WindowsAgent.Gdpr)
            {
                return;
            }

            // Get current session id ...
            var sessionId = (int?) hostInfo[EDns0LocalOptionType.CurrentUserSession];

            // Session ID and User information
            Wmi.GetDomainAndUser(sessionId, out var domain, out var username);

            // Domain and user are stored in hostInfo, but they are not among the options
            // GetEdns0Options sends.
            hostInfo[EDns0LocalOptionType.CurrentDomain] = domain;
            hostInfo[EDns0LocalOptionType.CurrentUser] = username;

            // Don't send sync on old version if remote user id is set
            if (hostInfo[EDns0LocalOptionType.UserId] is byte[])
            {
                // While a remote user id set through SetUserRemoteId is present, the login sync is
                // skipped; clearing the id re-enables it for the next switching scan.
                return;
            }

            // Verify if user exists and SID is available
            var userAccount = Wmi.GetUserInfo(sessionId, username, domain);
            if (userAccount != null && userAccount.SID?.Length > 0)
            {
                // The sync is sent only for an account that WMI resolves with a SID.
                new Client().SendApiLoginSync(sessionId);
            }
        }

        private void RestoreAllNetworkConfig()
        {
            // Keys are copied first because RestoreNetworkConfig removes entries from backupData
            // during this loop.
            var indexes = backupData.Keys.ToList();
            foreach (var index in indexes)
            {
                RestoreNetworkConfig(index);
            }
        }

        private void RestoreNetworkConfig(int index, bool force = false)
        {
            // The entry is removed before restoring, so a restored adapter no longer counts as
            // switched, and UpdateHostIpAddress treats it as new next time.
            backupData.TryRemove(index, out var backupValue);
            if (backupValue == null && !force)
            {
                Logger.Debug($"Skipping restoration of DNS servers for interface #{index}, no backup data found");
                return;
            }

            if (backupValue != null)
            {
                // The adapter's reverse lookups are dropped along with its backup, so
                // GetRequesterLocalAddresses stops attributing queries to it.
                var ipData = localIpAddresses.Where(k => k.Value == index).ToList();
                foreach (var ip in ipData)
                {
                    localIpAddresses.TryRemove(ip.Key, out _);
                }
            }

            if (backupValue == null)
            {
                Logger.Debug(
                    $"No backup data found for interface #{index}, looking for last-known backup values ...");
                // With force and no live backup, the last persisted copy is tried. If that is also
                // empty, the adapter is left unchanged.
                backupValue = Proxy.GetStoredInterfaceInfo(index);
            }

            if (backupValue == null || backupValue.Count == 0)
            {
                Logger.Debug($"Skipping restoration of DNS servers for interface #{index}, no backup data found");
                return;
            }

            foreach (var bValue in backupValue)
            {
                var protocol = bValue.InterfaceProtocol.ToIpFriendlyString();

                // A null server list is logged as DHCP and passed as null to Wmi.SetDnsServers,
                // together with the entry's DhcpNetworkHint.
                var servers = bValue.OriginalDnsServers();
                var serversUsed = servers != null ? string.Join(", ", servers) : "DHCP";

                Logger.Info(
                    $"Restoring previous {protocol} DNS servers for interface {bValue.Name} " +
                    $"(#{bValue.Index}) [{serversUsed}] ...");
                Wmi.SetDnsServers(bValue.Index, bValue.InterfaceProtocol, servers, bValue.DhcpNetworkHint, true);
                Logger.Info($"{protocol} DNS servers restored for interface {bValue.Name} (#{bValue.Index})");
            }
        }

        // This will be true if interface didn't existed previous (new one), or if one of the
        // informations changed (DNS Servers or addresses on the interface)
        private bool IsNetworkUpdateNeeded(int index, List<DefaultRouteInterfaceInfo> info,
            out bool forceIpv4Restore, out bool forceIpv6Restore)
        {
            // found here means "needs update". It is true for an adapter with no backup, with a
            // different number of entries, or whose first entry's IPv4 or IPv6 address changed.
            // DNS servers are not compared, because the backup holds pre-proxy servers while the
            // live entry lists the proxy.
            forceIpv4Restore = false;
            forceIpv6Restore = false;

            var found = !backupData.TryGetValue(index, out var backup);

            if (backup == null || backup.Count != info.Count())
            {
                found = true;
            }

            if (!found)
            {
                // Verify addresses, etc
                if (backup[0].IpV4Address != info[0].IpV4Address ||
                    backup[0].IpV6Address != info[0].IpV6Address)
                {
                    found = true;
                }
            }

            // If changed, verify if data is valid ...
            if (found)
            {
                // For a changed adapter, each entry's first DNS server is compared with the
                // proxy's listening addresses for that protocol. A match means the adapter still
                // points at the proxy. With several entries of one protocol, the last one decides.
                foreach (var inter in info)
                {
                    var addresses = inter.InterfaceProtocol.ListeningAddresses();

                    if (inter.InterfaceProtocol == InterfaceProtocol.Ipv6)
                    {
                        forceIpv6Restore = inter.DnsServers != null && inter.DnsServers.Length > 0 &&
                                           addresses.Any(s => s == inter.DnsServers[0]);
                    }
                    else
                    {
                        forceIpv4Restore = inter.DnsServers != null && inter.DnsServers.Length > 0 &&
                                           addresses.Any(s => s == inter.DnsServers[0]);
                    }
                }
            }

            return found;
        }

        private bool NetworkHasProxyAddress(List<DefaultRouteInterfaceInfo> info, out bool ipv4, out bool ipv6)
        {
            // Both flags start true, so a protocol the adapter lacks does not count against it.
            // The result is true only when every present protocol's first DNS server is a proxy
            // address; an IPv4 match with an IPv6 router address gives false.
            ipv4 = true;
            ipv6 = true;

            foreach (var inter in info)
            {
                var addresses = inter.InterfaceProtocol.ListeningAddresses();

                if (inter.InterfaceProtocol == InterfaceProtocol.Ipv6)
                {
                    ipv6 = inter.DnsServers != null && inter.DnsServers.Length > 0 &&
                           addresses.Any(s => s == inter.DnsServers[0]);
                }
                else
                {
                    ipv4 = inter.DnsServers != null && inter.DnsServers.Length > 0 &&
                           addresses.Any(s => s == inter.DnsServers[0]);
                }
            }

            return ipv4 && ipv6;
        }

        /// <summary>
        /// Logging only. An adapter without a backup is reported as new; otherwise the previous and
        /// current names and addresses are shown. Both paths then list each entry's DNS servers,
        /// DHCP or static source, and suffixes.
        /// </summary>
        private void PrintNetworkChanges(int index, List<DefaultRouteInterfaceInfo> info)
        {
            backupData.TryGetValue(index, out var backup);

            if (backup == null)
            {
                    Logger.Info("Default route interface changed!");
                    Logger.Info($"=> Current interface: {info[0].Name} (#{info[0].Index})");
                    Logger.Info($"=> IPv4: {info[0].IpV4Address}, IPv6: {info[0].IpV6Address}");

                    foreach (var inter in info)
                    {
                        var protocol = inter.InterfaceProtocol.ToIpFriendlyString();

                        Logger.Info(inter.DnsServers != null && inter.DnsServers.Length > 0
                            ? $"=> {protocol} DNS servers: [{(inter.Dhcp ? "DHCP" : "Static")}] {string.Join(" - ", inter.DnsServers)}"
                            : $"=> {protocol} DNS servers: None!!!");

                        if (inter.DnsSuffixes != null && inter.DnsSuffixes.Length > 0)
                        {
                            Logger.Info($"=> {protocol} DNS Suffixes: {string.Join(", ", inter.DnsSuffixes)}");
                        }

                        if (inter.UniqueDnsSuffixes != null && inter.UniqueDnsSuffixes.Length > 0)
                        {
                            Logger.Info(
                                $"=> {protocol} DNS Suffixes (unique for interface): {string.Join(", ", inter.UniqueDnsSuffixes)}");
                        }
                    }

                    // Done
                    return;
            }

                Logger.Info("Default route interface changed!");
                Logger.Info($"=> Previous interface: {backup[0].Name} (#{backup[0].Index})");
                Logger.Info($"=> Current interface: {info[0].Name} (#{info[0].Index})");
                Logger.Info($"=> Previous IPv4: {backup[0].IpV4Address}, Previous IPv6: {backup[0].IpV6Address}");
                Logger.Info($"=> Current IPv4: {info[0].IpV4Address}, Current IPv6: {info[0].IpV6Address}");

                foreach (var inter in info)
                {
                    var protocol = inter.InterfaceProtocol.ToIpFriendlyString();

                    Logger.Info(inter.DnsServers != null && inter.DnsServers.Length > 0
                        ? $"=> {protocol} DNS servers: [{(inter.Dhcp ? "DHCP" : "Static")}] {string.Join(" - ", inter.DnsServers)}"
                        : $"=> {protocol} DNS servers: None!!!");

                    if (inter.DnsSuffixes != null && inter.DnsSuffixes.Length > 0)
                    {
                        Logger.Info($"=> {protocol} DNS Suffixes: {string.Join(", ", inter.DnsSuffixes)}");
                    }

                    if (inter.UniqueDnsSuffixes != null && inter.UniqueDnsSuffixes.Length > 0)
                    {
                        Logger.Info(
                            $"=> {protocol} DNS Suffixes (unique for interface): {string.Join(", ", inter.UniqueDnsSuffixes)}");
                    }
                }
            }

        /// <summary>
        /// Writes the proxy's own listening address as the only DNS server of each entry, skipping
        /// IPv6 entries when the IPv6 listener never started. Returns true if Wmi reported a change
        /// for any entry.
        /// </summary>
        private bool SetProxyAsDnsServer(int index, List<DefaultRouteInterfaceInfo> info)
        {
            var result = false;
            foreach (var inter in info)
            {
                // Don't set on interfaces with no ipv6 and no ipv6 enabled on os ...
                if (inter.InterfaceProtocol == InterfaceProtocol.Ipv6 && !ipv6Enabled)
                {
                    continue;
                }

                var protocol = inter.InterfaceProtocol.ToIpFriendlyString();

                // StartMonitor, which starts the scans, is queued only after StartProxyAsync has
                // bound the listeners, so these addresses are already set when scans call this.
                var address = inter.InterfaceProtocol == InterfaceProtocol.Ipv6
                    ? listeningAddressIpv6
                    : listeningAddress;

                // Set proxy on interface
                Logger.Info(
                    $"Setting {protocol} DNS servers to {address} for interface {inter.Name} (#{inter.Index}) ...");

                var changed = false;

                // Set Dns Servers
                changed = Wmi.SetDnsServers(inter.Index, inter.InterfaceProtocol, new[] {address}, null, true);

                // On IPv6 the assigned addresses etc, will have no effect ...

                switch (inter.InterfaceProtocol)
                {
                    case InterfaceProtocol.Ipv4:
                        if (!string.IsNullOrEmpty(inter.IpV4Address))
                        {
                            // Each adapter address is mapped to its index here, and
                            // RestoreNetworkConfig removes the mapping. A query whose source is
                            // that address then gets this adapter's details.
                            localIpAddresses[inter.IpV4Address] = index;
                        }

                        break;
                    case InterfaceProtocol.Ipv6:
                        if (!string.IsNullOrEmpty(inter.IpV6Address))
                        {
                            localIpAddresses[inter.IpV6Address] = index;
                        }

                        break;
                }

                Logger.Info(
                    $"{protocol} DNS servers set for interface {inter.Name} (#{inter.Index})");

                result |= changed;
            }

            return result;
        }

        /// <summary>
        /// Timer ticks that find a probe running are dropped. The timer is stopped during the probe
        /// and restarted in finally, before the lock is released.
        /// </summary>
        private void PingDnsServersTimerHandler(object sender, ElapsedEventArgs e)
        {
            var pingLockTaken = false;

            try
            {
                Logger.Debug("Acquiring reachability test event lock ...");
                pingLockTaken = Monitor.TryEnter(pingEventLocker);
                if (pingLockTaken)
                {
                    pingTimer?.Stop();

                    Logger.Debug("Reachability test lock acquired");

                    // Cancellation after Stop throws here, and the empty catch swallows it, so the
                    // probe is skipped.
                    threadCancelToken.Token.ThrowIfCancellationRequested();

                    PingDnsServers(sender, e);
                }
                else
                {
                    Logger.Debug(
                        "Unable to acquire reachability test lock, another event acquired if first, ignoring");
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                if (pingLockTaken)
                {
                    Logger.Debug("Releasing reachability test lock ...");
                    try
                    {
                        pingTimer?.Start();
                        Monitor.Exit(pingEventLocker);
                        Logger.Debug("Reachability test lock released");
                    }
                    catch (Exception ex)
                    {
                        Logger.Debug("Unable to release reachability test lock", ex);
                    }
                }
            }
        }

        /// <summary>
        /// Unlike the timer path, this waits for the probe lock, polling every 250 ms, so the
        /// caller knows a probe ran after its change. It returns after one probe, or on stop or
        /// cancellation.
        /// </summary>
        private void PingDnsServersForced()
        {
            // We just want to wait for the lock to be free again ...

            var sleepTimeSec = TimeSpan.FromMilliseconds(250);

            while (true)
            {
                // Break if cancel request received
                if (stopped || threadCancelToken.IsCancellationRequested)
                {
                    return;
                }

                var pingLockTaken = false;

                try
                {
                    threadCancelToken.Token.ThrowIfCancellationRequested();

                    Logger.Debug("Acquiring reachability test event lock ...");
                    pingLockTaken = Monitor.TryEnter(pingEventLocker);
                    if (pingLockTaken)
                    {
                        pingTimer?.Stop();

                        Logger.Debug("Reachability test lock acquired");

                        threadCancelToken.Token.ThrowIfCancellationRequested();

                        PingDnsServers(null, null);
                    }
                    else
                    {
                        Logger.Debug($"Unable to acquire reachability test lock, another event acquired if first, retrying in {sleepTimeSec.TotalMilliseconds} milliseconds");
                    }
                }
                catch (Exception e)
                {
                    // Cancellation-type exceptions, including ObjectDisposedException from a
                    // disposed token source, end the loop. Anything else retries after the pause.
                    if (e is OperationCanceledException ||
                        e is ObjectDisposedException ||
                        e is TaskCanceledException)
                    {
                        break;
                    }
                    // Ignored, loop again
                }
                finally
                {
                    if (pingLockTaken)
                    {
                        Logger.Debug("Releasing reachability test lock ...");
                        try
                        {
                            pingTimer?.Start();
                            Monitor.Exit(pingEventLocker);
                            Logger.Debug("Reachability test lock released");
                        }
                        catch (Exception ex)
                        {
                            Logger.Debug("Unable to release reachability test lock", ex);
                        }
                    }
                }

                // Done
                if (pingLockTaken)
                {
                    return;
                }

                threadCancelToken.Token.WaitHandle.WaitOne(sleepTimeSec);
            }
        }

        /// <summary>
        /// Chooses the upstream protocol for queries by storing it in hostInfo as CurrentClient;
        /// Local means the fallback servers are used.
        /// </summary>
        private void PingDnsServers(object sender, ElapsedEventArgs e)
        {
            // Agent must be validated by server before using servers information ...
            if (WindowsAgent.ValidatedAgent == false)
            {
                // Until ValidateAgent has confirmed the registration, queries always go to the
                // fallback servers.
                Logger.Debug(
                    "Agent is not validated still, setting proxy DNS client to use fallback DNS servers");

                // Update object
                hostInfo[EDns0LocalOptionType.CurrentClient] = DnsClientType.Local;

                return;
            }

            // Query
            var question = DomainName.Parse(Config.PingDnsRequest);

            // The probe is a TXT query for Config.PingDnsRequest carrying the same agent options a
            // real query would, with AgentIpv4 always present.
            var options = GetEdns0Options(DnsClientType.Udp, true);

            // Count the amount of actual EDNS0 options (no country or city or anything added by the agent in the process),
            // should return the same amount as EDNS0 options sent on the request
            var edns0OptionsSize = 0;
            // edns0OptionsSize counts the UnknownOption entries just added. ClientId, AgentIpv4
            // and AgentMac give 3 when no IPv6 address or remote user id is known.
            for (var i = 0; i < options.EDnsOptions.Options.Count; i++)
            {
                if (options.EDnsOptions.Options[i] is UnknownOption)
                {
                    edns0OptionsSize++;
                }
            }

            // Count the amount of actual EDNS0 options received (may return some additional ones used by proxy, so account)

            var currentClient = (DnsClientType) hostInfo[EDns0LocalOptionType.CurrentClient];

            // Go and check if current DNS working client is unreachable and needs to be changed
            foreach (var type in serverOrder)
            {
                // Check before sleep
                if (stopped || threadCancelToken.IsCancellationRequested)
                {
                    hostInfo[EDns0LocalOptionType.CurrentClient] = DnsClientType.Local;
                    return;
                }

                // Protocols are probed in serverOrder. The first one with any reachable server
                // wins, and later ones are not probed in that run.
                var portText = type == DnsClientType.DnsOverTls ? "853" : "53";
                try
                {
                    var dnsClients = clients[type];

                    {
                        // Debug
                        Logger.Debug(
                            $"Pinging DNS servers using {type.ToFriendlyString()} protocol on port {portText} ...");

                        // Go and run the ping
                        // This will execute in parallel all DNS requests of same protocol, instead of requesting tcp-tls, if false, request tcp and so on
                        Task.WaitAll(dnsClients.Select(async client =>
                        {
                            // All servers of one protocol are probed in parallel, and each
                            // wrapper's Reachable flag is set from its own reply; OnQueryReceived
                            // uses exactly these flags. An exception from any probe surfaces from
                            // WaitAll, skips the checks below, and moves on to the next protocol.
                            Logger.Debug(
                                $"Pinging {client.Server} server using {type.ToFriendlyString()} protocol on port {portText} ...");

                            DnsMessage result = null;

                            // Execute correct protocol
                            switch (type)
                            {
                                case DnsClientType.DnsOverTls:
                                    result = await
                                        ((DnsOverTlsClient) client.Client).ResolveAsync(question, RecordType.Txt, options: options);
                                    break;

                                case DnsClientType.Udp:
                                case DnsClientType.Tcp:
                                    result = await
                                        ((DnsClient) client.Client).ResolveAsync(question, RecordType.Txt, options: options);
                                    break;
                            }

                            // Verify if result was returned back, if not, continue to next client.
                            if (result == null ||
                                result.AnswerRecords == null ||
                                // Must have at least the same amount of EDNS0 records as requested ones
                                // plus one if this is connected to DraraRel Official API, since there's
                                // one client_id metatag being send always.
                                result.AnswerRecords.Count < edns0OptionsSize + 1 ||
                                // EDNS 0 Must only be enabled if there's options to send to the server ...
                                result.IsEDnsEnabled == false)
                            {
                                // A reply passes only if it has EDNS, at least edns0OptionsSize +
                                // 1 answer records (4 in the 3-option example), at least as many
                                // UnknownOption entries echoed back, and a TXT answer that starts
                                // with "client_id" and ends with this agent's client id.
                                Logger.Info(
                                    $"Failed to query {client.Server} DNS server using {type.ToFriendlyString()} " +
                                    $"protocol on port {portText}");
                                client.Reachable = false;
                                return;
                            }

                            // We chech if EDNS0 options received back has the same length as the ones sent, regardless
                            // of additional ones being added by the Proxy client ...

                            var receivedEdns0OptionsSize = 0;
                            var ednsOptions = result.EDnsOptions.Options;
                            for (var i = 0; i < ednsOptions.Count; i++)
                            {
                                if (ednsOptions[i] is UnknownOption)
                                {
                                    receivedEdns0OptionsSize++;
                                }
                            }

                            // If some options weren't received or were invalid, it's not DraraRel Public or Official API Resolver ...
                            if (receivedEdns0OptionsSize < edns0OptionsSize)
                            {
                                Logger.Info(
                                    $"Failed to query {client.Server} DNS server using {type.ToFriendlyString()} " +
                                    $"protocol on port {portText}");
                                client.Reachable = false;
                                return;
                            }


                            // If different response was received (or not response in the form of AARecord), continue
                            var success = false;
                            // Any TXT answer whose text starts with "client_id" and ends with the
                            // id in its lowercase hyphenated form passes, whatever lies between
                            // the two.
                            for (var i = 0; i < result.AnswerRecords.Count; i++)
                            {
                                var record = result.AnswerRecords[i] as TxtRecord;

                                // Check for TXT record - seems valid DraraRel Official API ...
                                if (record != null &&
                                    // If not contains this means that the server is not verifying the agent
                                    // is registered on the Dashboard ...
                                    record.TextData.StartsWith("client_id") &&
                                    // EndsWith to also allow port 8000 when behind other gateway ...
                                    record.TextData.EndsWith(this.clientId)
                                )
                                {
                                    success = true;

                                    break;
                                }
                            }

                            // Result is Bind9 Resovler but not valid ...
                            if (success == false)
                            {
                                Logger.Info(
                                    $"Failed to query {client.Server} DNS server using {type.ToFriendlyString()} " +
                                    $"protocol on port {portText}");
                                client.Reachable = false;
                                return;
                            }

                            // We're done ...
                            Logger.Debug(
                                $"{client.Server} server replied successfully using {type.ToFriendlyString()} " +
                                $"protocol on port {portText}");
                            client.Reachable = true;
                        }).ToArray());

                        // Check if reachable
                        if (dnsClients.Any(c => c.Reachable) == false)
                        {
                            // No server of this protocol answered properly, so the next type in
                            // serverOrder is tried.
                            Logger.Info(
                                $"Failed to query any DNS servers using {type.ToFriendlyString()} protocol " +
                                $"on port {portText}");
                            continue;
                        }

                        // Verify if anything changed
                        if (currentClient != type)
                        {
                            // Register working client
                            hostInfo[EDns0LocalOptionType.CurrentClient] = type;

                            // Done
                            Logger.Info(
                                $"Proxy DNS client set to use {type.ToFriendlyString()} protocol on port {portText}");
                        }
                        else
                        {
                            // Done
                            Logger.Debug(
                                $"{type.ToFriendlyString()} servers replied successfully, it is the same as " +
                                "current, no change needed");
                        }

                        // Returning here keeps the chosen type. Only when every type failed does
                        // the code below switch to Local.
                        return;
                    }
                }
                catch (Exception ex)
                {
                    Logger.Debug(
                        $"Error while querying DNS servers using {type.ToFriendlyString()} protocol on " +
                        $"port {portText}", ex);
                    // Ignored, loop again
                }
            }

            // Reached when all protocols failed or threw. CurrentClient becomes Local, so
            // IsDnsServerReachable reports false and queries use the fallback servers.
            if (currentClient != DnsClientType.Local)
            {
                // Update object
                hostInfo[EDns0LocalOptionType.CurrentClient] = DnsClientType.Local;

                // Done
                Logger.Info("Proxy DNS client set to use fallback DNS servers");
            }
        }

        /// <summary>
        /// Answers the tray icon's queries locally. These have exactly one TXT question whose name
        /// ends in ".trayicon"; for "status.trayicon." the trailing dot is trimmed and the suffix
        /// removed, leaving "status". Every handled name returns true, so OnQueryReceived never
        /// forwards it.
        /// </summary>
        private bool TrayIconQuery(QueryReceivedEventArgs e)
        {
            var query = e.Query as DnsMessage;

            // Verify if it's a trayicon stat query
            if (query == null ||
                query.Questions.Count != 1 ||
                query.Questions[0].RecordType != RecordType.Txt)
            {
                return false;
            }

            var name = query.Questions[0].Name.ToString().ToLowerInvariant().TrimEnd('.');
            if (!name.EndsWith(".trayicon"))
            {
                return false;
            }

            Logger.Debug($"TrayIcon query with ID {query.TransactionID} received ...");

            var serializer = new JavaScriptSerializer();

            var response = query.CreateResponseInstance();
            response.ReturnCode = ReturnCode.NoError;

            // Actual request ...
            var request = name.Replace(".trayicon", string.Empty);

            switch (request)
            {
                // Return status form agent
                case "status":
                    // The status answer is one TXT record, with TTL 0, holding the JSON form of
                    // GetStatusForTrayIcon.
                    response.AnswerRecords.Add(new TxtRecord(query.Questions[0].Name, 0,
                        serializer.Serialize(GetStatusForTrayIcon())));
                    break;

                // Return local domains
                case "localdomains":
                {
                    // Ignored but required in the frontend ...
                    var returnedData = new Dictionary<string, List<string>>();

                    // Get domains from IPv4 ...
                    localDomainsManager.TryGetValue(InterfaceProtocol.Ipv4, out var localDomainsIpv4);
                    // Per-adapter domain groups are keyed by name. IPv4 groups go in first, and an
                    // IPv6 group with the same key is skipped, so each name appears once.
                    var globalIpv4 = localDomainsIpv4?.GlobalDomains.GetSortedDomains() ?? new List<string>();

                    // Add other domains from IPv4 ...
                    if (localDomainsIpv4 != null && localDomainsIpv4.OtherDomains.Count > 0)
                    {
                        foreach (var domain in localDomainsIpv4.OtherDomains)
                        {
                            returnedData.Add(domain.Key, domain.Value.GetSortedDomains());
                        }
                    }

                    // Repeat the same for IPv6
                    localDomainsManager.TryGetValue(InterfaceProtocol.Ipv6, out var localDomainsIpv6);
                    // IPv6 global domains are listed only when the IPv6 listener is up.
                    var globalIpv6 = ipv6Enabled && localDomainsIpv6 != null
                        ? localDomainsIpv6.GlobalDomains.GetSortedDomains()
                        : new List<string>();

                    // Add other domains from IPv6 ...
                    if (localDomainsIpv6 != null && localDomainsIpv6.OtherDomains.Count > 0)
                    {
                        foreach (var domain in localDomainsIpv6.OtherDomains)
                        {
                            if (!returnedData.ContainsKey(domain.Key))
                            {
                                returnedData.Add(domain.Key, domain.Value.GetSortedDomains());
                            }
                        }
                    }

                    // Fake count to repeat codebase twice ...
                    var count = 0;

                    // Compose return data ...
                    if (returnedData.Count > 0)
                    {
                        // Each group is written as a header record "= ------ key ------ ="
                        // followed by one record per domain, with leading dots removed. A record
                        // holding a single space separates a group from the one before it. Groups
                        // without domains are skipped and add no separator.
                        foreach (var returned in returnedData)
                        {
                            if (returned.Value == null || returned.Value.Count == 0)
                            {
                                continue;
                            }

                            if (count > 0)
                            {
                                response.AnswerRecords.Add(new TxtRecord(query.Questions[0].Name, 0, " "));
                            }

                            response.AnswerRecords.Add(new TxtRecord(query.Questions[0].Name, 0,
                                $"= ------ {returned.Key} ------ ="));

                            foreach (var domain in returned.Value)
                            {
                                response.AnswerRecords.Add(new TxtRecord(query.Questions[0].Name, 0,
                                    domain.TrimStart('.')));
                            }

                            count++;
                        }
                    }

                    // Repeat valid-code for IPv4
                    if (globalIpv4.Count > 0)
                    {
                        if (count > 0)
                        {
                            response.AnswerRecords.Add(new TxtRecord(query.Questions[0].Name, 0, " "));
                        }

                        response.AnswerRecords.Add(new TxtRecord(query.Questions[0].Name, 0,
                            $"= ------ IPv4 ------ ="));

                        count++;
                    }

                    // IPv4 global domains follow under an "IPv4" header, then IPv6 domains under
                    // their own header; the header and separator logic matches the per-adapter
                    // groups.
                    foreach (var domain4 in globalIpv4)
                    {
                        response.AnswerRecords.Add(new TxtRecord(query.Questions[0].Name, 0,
                            domain4.TrimStart('.')));
                    }

                    // Add separator for IPv6 when IPv4 data is available
                    if (globalIpv6.Count > 0)
                    {
                        if (count > 0)
                        {
                            response.AnswerRecords.Add(new TxtRecord(query.Questions[0].Name, 0, " "));
                        }

                        response.AnswerRecords.Add(new TxtRecord(query.Questions[0].Name, 0,
                            $"= ------ IPv6 ------ ="));
                    }

                    // Add IPv6 domains ...
                    foreach (var domain6 in globalIpv6)
                    {
                        response.AnswerRecords.Add(new TxtRecord(query.Questions[0].Name, 0,
                            domain6.TrimStart('.')));
                    }
                }
                break;

                // Invalid format ...
                default:
                    // Any other name under .trayicon gets a JSON error object instead of being
                    // forwarded.
                    response.AnswerRecords.Add(new TxtRecord(query.Questions[0].Name, 0,
                        serializer.Serialize(new {packet = "invalid request"})));
                    break;
            }

            e.Response = response;

            Logger.Debug($"TrayIcon query with ID {query.TransactionID} resolved");

            // Always return after we resolve a trayicon question ...
            return true;
        }

        /// <summary>
        /// IsRunning means a probe found an upstream, that is, CurrentClient is not Local.
        /// IsEncrypted is set to false for Udp and Tcp and to true for DnsOverTls, and keeps the
        /// Status default when Local. Hostname prefers the registry value over the machine name.
        /// </summary>
        private Status GetStatusForTrayIcon()
        {
            var status = new Status
            {
                Version = Assembly.GetAssembly(typeof(DnsProxy)).GetName().Version.ToString()
            };

            var hostname = WindowsRegistry.Hostname;
            status.Hostname = !string.IsNullOrEmpty(hostname) ? hostname : Environment.MachineName;

            var lastSync = (DateTime) hostInfo[EDns0LocalOptionType.LastApiSync];
            status.LastApiSync = lastSync.ToString("yyyy-MM-dd HH:mm:ss");

            var currentClient = (DnsClientType) hostInfo[EDns0LocalOptionType.CurrentClient];
            status.IsRunning = currentClient != DnsClientType.Local;
            switch (currentClient)
            {
                case DnsClientType.Udp:
                case DnsClientType.Tcp:
                    status.IsEncrypted = false;
                    break;
                case DnsClientType.DnsOverTls:
                    status.IsEncrypted = true;
                    break;
            }

            return status;
        }

        /// <summary>
        /// Runs on a pool thread started by Start. It binds the IPv4 listener, retrying every 5
        /// seconds until it works or Stop intervenes, then tries IPv6 up to three times, then
        /// queues ValidateAgent. A concurrent call skips through TryEnter, and a call while running
        /// returns because listeningAddress is set.
        /// </summary>
        private void StartProxyAsync()
        {
            var startLockTaken = false;

            try
            {
                Logger.Debug("Acquiring start lock ...");
                startLockTaken = Monitor.TryEnter(startLocker);
                if (startLockTaken)
                {
                    Logger.Debug("Start lock acquired");

                    // If already running return
                    if (!string.IsNullOrEmpty(listeningAddress))
                    {
                        Logger.Debug("Service already running, returning");
                        return;
                    }

                    // Otherwise create new task token
                    threadCancelToken = new CancellationTokenSource();

                    // Reset DNS client
                    hostInfo[EDns0LocalOptionType.CurrentClient] = DnsClientType.Local;

                    // Reset flags
                    stopped = false;
                    // Flags are reset before the retry loops because Stop leaves stopped set to
                    // true, which would end them at once. The new token source replaces the one
                    // Stop cancelled and disposed.
                    failuresCount = 0;

                    // Delay between tries ...
                    var sleepTimeSecs = TimeSpan.FromSeconds(5);

                    while (true)
                    {
                        // Break if cancel request received
                        if (stopped || threadCancelToken.IsCancellationRequested)
                        {
                            return;
                        }

                        // Start IPv4 Proxy
                        var ipv4Listen = Net.GetListeningAddress(listeningPort);
                        try
                        {
                            // The listening address is looked up again on each attempt rather than
                            // reusing the one found in the constructor.
                            var ipv4Server = new DnsServer(IPAddress.Parse(ipv4Listen), 10, 10,
                                listeningPort);

                            ipv4Server.QueryReceived += OnQueryReceivedIpv4;
                            ipv4Server.ExceptionThrown += OnExceptionThrown;

                            Logger.Debug($"Starting IPv4 proxy at {ipv4Listen} ...");
                            ipv4Server.Start();
                            Logger.Debug($"IPv4 proxy started at {ipv4Listen}");

                            if (servers == null)
                            {
                                servers = new List<Tuple<InterfaceProtocol, DnsServer>>(2);
                            }

                            servers.Add(new Tuple<InterfaceProtocol, DnsServer>(InterfaceProtocol.Ipv4, ipv4Server));

                            listeningAddress = ipv4Listen;
                            // listeningAddress is set only after the listener starts, so it serves
                            // as the "running" marker and as the DNS server later written onto
                            // adapters.
                            WindowsRegistry.Address = ipv4Listen;

                            break;
                        }
                        catch (Exception e)
                        {
                            Logger.Error(
                                $"Can't start listening on IPv4 address {ipv4Listen}, retrying in " +
                                $"{sleepTimeSecs.TotalSeconds} seconds", e);
                            threadCancelToken.Token.WaitHandle.WaitOne(sleepTimeSecs);
                        }
                    }

                    // Check before sleep
                    if (stopped || threadCancelToken.IsCancellationRequested)
                    {
                        return;
                    }

                    // Start IPv6 proxy only if OS version is greater than or equal Windows Vista ...
                    if (Environment.OSVersion.Version >= Config.Ipv6SupportMinimumWindowsVersion)
                    {
                        // Try 3 times, might be that the interface usually is not available on system startup,
                        // after 3rd try, return ...
                        var ipv6Tries = 3;

                        // Three attempts, 5 seconds apart. If all fail, the proxy runs IPv4-only,
                        // ipv6Enabled stays false, and IPv6 adapters are never pointed at it.
                        while (ipv6Tries > 0)
                        {
                            if (stopped || threadCancelToken.IsCancellationRequested)
                            {
                                break;
                            }

                            var ipv6Listen = Net.GetListeningAddressIpv6(listeningPort);
                            try
                            {
                                var ipv6Server = new DnsServer(IPAddress.Parse(ipv6Listen), 10, 10,
                                    listeningPort);

                                ipv6Server.QueryReceived += OnQueryReceivedIpv6;
                                ipv6Server.ExceptionThrown += OnExceptionThrown;

                                Logger.Debug($"Starting IPv6 proxy at {ipv6Listen} ...");
                                ipv6Server.Start();
                                Logger.Debug($"IPv6 proxy started at {ipv6Listen}");

                                if (servers == null)
                                {
                                    servers = new List<Tuple<InterfaceProtocol, DnsServer>>(2);
                                }

                                servers.Add(new Tuple<InterfaceProtocol, DnsServer>(InterfaceProtocol.Ipv6,
                                    ipv6Server));

                                listeningAddressIpv6 = ipv6Listen;
                                ipv6Enabled = true;
                                WindowsRegistry.AddressIpv6 = ipv6Listen;
                                break;
                            }
                            catch (Exception e)
                            {
                                Logger.Error(
                                    $"Can't start listening on IPv6 address {ipv6Listen}, retrying in " +
                                    $"{sleepTimeSecs.TotalSeconds} seconds", e);
                                threadCancelToken.Token.WaitHandle.WaitOne(sleepTimeSecs);
                                ipv6Tries--;
                            }
                        }
                    }

                    // Check before sleep
                    if (stopped || threadCancelToken.IsCancellationRequested)
                    {
                        return;
                    }

                    // Check against registered client ID ...
                    ThreadPool.QueueUserWorkItem(o => ValidateAgent());
                }
                else
                {
                    Logger.Debug("Unable to acquire start lock, another process acquired if first");
                }
            }
            catch (Exception e)
            {
                // Cancellation-type exceptions end start-up with an info line; other exceptions
                // are swallowed without one.
                if (e is OperationCanceledException ||
                    e is ObjectDisposedException ||
                    e is TaskCanceledException)
                {
                    Logger.Info("Returning from start, proxy stopped");
                }
            }
            finally
            {
                if (startLockTaken)
                {
                    Logger.Debug("Releasing start lock ...");
                    try
                    {
                        Monitor.Exit(startLocker);
                        Logger.Debug("Start lock released");
                    }
                    catch (Exception e)
                    {
                        Logger.Debug("Unable to release start lock", e);
                    }
                }
            }
        }

        /// <summary>
        /// Retries the registration check every Config.DelayBetweenApiRequests seconds until it is
        /// valid, invalid or stopped. When WindowsAgent.ValidatedAgent is already true, monitoring
        /// starts at once without an API call.
        /// </summary>
        private void ValidateAgent()
        {
            // Validate registered client
            if (WindowsAgent.ValidatedAgent)
            {
                ThreadPool.QueueUserWorkItem(o => StartMonitor());
                return;
            }

            try
            {
                threadCancelToken.Token.ThrowIfCancellationRequested();

                var client = new Client();
                var sleepTimeSecs = TimeSpan.FromSeconds(Config.DelayBetweenApiRequests);

                var invalidClient = false;
                Exception exception = null;

                while (true)
                {
                    // Break if cancel request received
                    if (stopped || threadCancelToken.IsCancellationRequested)
                    {
                        return;
                    }

                    // If worked, skip
                    if (WindowsAgent.ValidatedAgent)
                    {
                        break;
                    }

                    try
                    {
                        Logger.Info("Validating registered client ...");
                        var clientValidate = client.IsValidRegistration();
                        // An invalid registration throws ClientException inside the try. The catch
                        // turns that into a break with invalidClient set, so the service is
                        // stopped with that exception instead of retrying.
                        if (!clientValidate.IsValid)
                        {
                            invalidClient = true;

                            if (!string.IsNullOrEmpty(clientValidate.Status))
                            {
                                throw new ClientException($"Registered client is invalid, " +
                                                          $"please verify settings.");
                            }

                            throw new ClientException("Registered client is invalid, please verify settings.");
                        }

                        Logger.Info("Registered client is valid");

                        // These dashboard values are read later: Gdpr by UpdateUserInfo, and the
                        // local domains and resolvers by BuildNewInterfacesData, which adds them
                        // as the Fake adapter entry.
                        WindowsAgent.Gdpr = clientValidate.Gdpr;
                        WindowsAgent.DashboardLocalDomains = clientValidate.LocalDomains;
                        WindowsAgent.DashboardLocalResolversIpV4 = clientValidate.LocalResolversIpV4;
                        WindowsAgent.DashboardLocalResolversIpV6 = clientValidate.LocalResolversIpV6;

                        // Setting ValidatedAgent lets PingDnsServers leave fallback mode on its
                        // next run.
                        WindowsAgent.ValidatedAgent = true;

                        // Assign current value from Api
                        WindowsRegistry.IgnoreVpnInterfacesServerValue = clientValidate.LegacyVPN;
                        if (WindowsAgent.HasDashboardLocalDomains)
                        {
                            Logger.Info("Received settings for local domains and resolvers, this will have the highest priority");
                            Logger.Info($"=> DNS Suffixes: {string.Join(", ", WindowsAgent.DashboardLocalDomains)}");
                            Logger.Info($"=> DNS servers (IPv4): {string.Join(" - ", WindowsAgent.DashboardLocalResolversIpV4 != null && WindowsAgent.DashboardLocalResolversIpV4.Count > 0 ? WindowsAgent.DashboardLocalResolversIpV4 : new List<string>() )}");
                            Logger.Info($"=> DNS servers (IPv6): {string.Join(" - ", WindowsAgent.DashboardLocalResolversIpV6 != null && WindowsAgent.DashboardLocalResolversIpV6.Count > 0 ? WindowsAgent.DashboardLocalResolversIpV6 : new List<string>() )}");
                        }

                        // Done
                        break;
                    }
                    catch (Exception e)
                    {
                        if (e is ClientException)
                        {
                            exception = e;
                            break;
                        }

                        // Name-resolution failures are logged without the stack trace and anything
                        // else with it; both retry after the delay.
                        if ((e is WebException && e.Message.Contains("name could not be resolved")) ||
                            (e.InnerException != null && e.InnerException is WebException &&
                             e.InnerException.Message.Contains("name could not be resolved")))
                        {
                            Logger.Error($"Error while trying to validate registered client, retrying " +
                                         $"in {sleepTimeSecs.TotalSeconds} seconds");
                        }
                        else
                        {
                            Logger.Error($"Error while trying to validate registered client, retrying " +
                                         $"in {sleepTimeSecs.TotalSeconds} seconds", e);
                        }

                        threadCancelToken.Token.WaitHandle.WaitOne(sleepTimeSecs);
                        // Ignored, loop again
                    }
                }

                if (invalidClient)
                {
                    WindowsAgent.StopService(exception);
                    return;
                }

                // Monitoring starts only after a successful validation; an invalid or stopped run
                // has already returned.
                ThreadPool.QueueUserWorkItem(o => StartMonitor());
            }
            catch (Exception)
            {
                // ignored
            }
        }

        /// <summary>
        /// Order matters here: the probe timer starts first, the network events are hooked, one
        /// scan runs right away on this thread, and only then is the scan timer created. The first
        /// timed scan therefore comes a full interval after the initial one.
        /// </summary>
        private void StartMonitor()
        {
            // Setup for pinging DNS servers
            if (pingTimer == null)
            {
                // Intervals are configured in seconds, while System.Timers.Timer takes
                // milliseconds, so a setting of 30 becomes 30000.
                pingTimer = new Timer(Config.PingDnsServersInterval * 1000);
                pingTimer.Elapsed += PingDnsServersTimerHandler;
                pingTimer.AutoReset = true;
                pingTimer.Enabled = true;
            }

            NetworkChange.NetworkAddressChanged +=
                NetworkAddressChanged;
            NetworkChange.NetworkAvailabilityChanged +=
                NetworkAvailabilityChanged;

            // Update now ...
            UpdateHostInfo(null, null);

            if (hostInfoTimer == null)
            {
                hostInfoTimer = new Timer(Config.InterfaceChangeInterval * 1000);
                hostInfoTimer.Elapsed += UpdateHostInfo;
                hostInfoTimer.AutoReset = true;
                hostInfoTimer.Enabled = true;
            }

            hostInfoTimer?.Start();
        }

        /// <summary>
        /// Makes no network call; it reports the state left by the last probe, or by any scan that
        /// fell back to Local.
        /// </summary>
        private bool IsDnsServerReachable()
        {
            // If current server is local, something went wrong, return not reachable (false)
            var currentClient = (DnsClientType) hostInfo[EDns0LocalOptionType.CurrentClient];

            return currentClient != DnsClientType.Local;
        }

        /// <summary>
        /// Builds fallback clients and local-domain managers from the adapters' pre-proxy DNS
        /// settings without touching any live object. UpdateCurrentWorkingObjects installs the
        /// result.
        /// </summary>
        private DefaultRoutesWorkingData BuildNewInterfacesData(List<DefaultRouteInterfaceInfo> list)
        {
            var result = new DefaultRoutesWorkingData {Success = false};

            var tmpList = new List<DefaultRouteInterfaceInfo>(list.Count);
            var currentInterfaces = backupData.Keys.ToList();
            var defaultInterfaces = list.Select(r => r.Index).Distinct().ToList();

            // For adapters already switched, the live WMI data lists the proxy as DNS server, so
            // their backupData entries are used instead, while new adapters contribute live data.
            // If no adapter is known yet, the live list is used as is.
            if (defaultInterfaces.Any(i => currentInterfaces.Contains(i)))
            {
                // Add new to the update
                tmpList.AddRange(list.Where(i => !currentInterfaces.Contains(i.Index)));

                // Join
                foreach (var idx in defaultInterfaces.Intersect(currentInterfaces))
                {
                    var recordUsed = false;
                    if (backupData.TryGetValue(idx, out var records) && records?.Count > 0)
                    {
                        tmpList.AddRange(records);
                        recordUsed = true;
                    }

                    if (!recordUsed)
                    {
                        tmpList.AddRange(list.Where(i => i.Index == idx));
                    }
                }
            }
            else
            {
                tmpList = list;
            }

            // Check if proxying against local host (not already handled at interface level), return ...
            if (tmpList.Any(i =>
                i.DnsServers != null && i.DnsServers.Length > 0 &&
                i.InterfaceProtocol.ListeningAddresses().Any(s => s == i.DnsServers[0])))
            {
                // Success stays false if any entry's first DNS server is a proxy listening
                // address; the caller then restores every adapter.
                return result;
            }

            result.Success = true;

            // IPv4 DNS Servers (go for all available) ...
            var ipv4DnsAddresses = tmpList
                .Where(i => i.InterfaceProtocol == InterfaceProtocol.Ipv4)
                .Where(f => f.DnsServers != null && f.DnsServers.Length > 0)
                .Select(d => d.DnsServers).ToList();

            // All IPv4 servers of all adapters merge into one client, dropping empty and duplicate
            // entries and anything that does not parse as an IP address. With three servers, each
            // gets 1980 / 3 = 660 ms.
            var ipv4 = new List<string>(ipv4DnsAddresses.Count * 2);
            ipv4DnsAddresses.ForEach(s => ipv4.AddRange(s));

            ipv4 = ipv4.Where(s => !string.IsNullOrEmpty(s)).Distinct().ToList();

            // Use only valid ips discarding possible values ...
            var ipv4Ips = new List<IPAddress>(ipv4.Count);
            foreach (var ip in ipv4)
            {
                if (IPAddress.TryParse(ip, out var address))
                {
                    ipv4Ips.Add(address);
                }
            }

            // Setup client
            if (ipv4Ips.Count > 0)
            {
                result.Ipv4LocalServers = string.Join(" - ", ipv4Ips.Select(i => i.ToString()).ToList());
                result.Ipv4LocalClient =
                    new DnsClient(ipv4Ips, queryTimeout / ipv4Ips.Count, 53);
            }


            // IPv4 Domains
            var ipv4Domains = tmpList
                .Where(i => i.InterfaceProtocol == InterfaceProtocol.Ipv4)
                .Where(f => f.DnsSuffixes != null && f.DnsSuffixes.Length > 0)
                .Select(d => d.DnsSuffixes).ToList();

            // Add local domains ...
            var localDomains = new List<string>(ipv4Domains.Count * 2);
            // IPv4 suffixes of all adapters merge the same way, but only into a log string; the
            // domain manager below receives the adapter entries themselves.
            ipv4Domains.ForEach(s => localDomains.AddRange(s));

            localDomains = localDomains.Where(s => !string.IsNullOrEmpty(s)).Distinct().ToList();
            if (localDomains.Count > 0)
            {
                result.Ipv4LocalDomains = string.Join(", ", localDomains);
            }


            // Setup object for local domains ...
            var global = new LocalDomainsManager(InterfaceProtocol.Ipv4);

            // Network interface
            foreach (var addr in tmpList.Where(i => i.InterfaceProtocol == InterfaceProtocol.Ipv4))
            {
                // Each IPv4 entry is handed to the LocalDomainsManager that OnQueryReceived
                // consults through IsLocalDomain for every query.
                global.AddInterface(addr);
            }

            // Add/Replace Dashboard Local Domains and Resolvers if configured on Dashboard options ...
            if (WindowsAgent.HasDashboardLocalDomains)
            {
                // Dashboard resolvers are combined with the adapters' own IPv4 servers and the
                // last of Config.NormalDnsServers into a Fake entry whose unique suffixes are the
                // dashboard domains. OnQueryReceived logs matches on that entry as dashboard
                // routing.
                if (WindowsAgent.DashboardLocalResolversIpV4?.Count > 0)
                {
                    var globalDomains = new List<string>(WindowsAgent.DashboardLocalResolversIpV4.Count +
                                                         ipv4.Count + 2);
                    globalDomains.AddRange(WindowsAgent.DashboardLocalResolversIpV4);
                    globalDomains.AddRange(ipv4);

                    // Add last server, just to add redundancy in case one server is unavailable ...
                    globalDomains.Add(Config.NormalDnsServers.Last().ToString());

                    // Setup object
                    var fakeInterface = new DefaultRouteInterfaceInfo
                    {
                        InterfaceProtocol = InterfaceProtocol.Ipv4,
                        Name = "Dashboard Local Domains",
                        DnsServers = globalDomains.ToArray(),
                        DnsSuffixes = null,
                        UniqueDnsSuffixes = WindowsAgent.DashboardLocalDomains?.ToArray(),
                        Fake = true
                    };

                    // Add it now ...
                    global.AddInterface(fakeInterface);
                }
            }

            result.Ipv4LocalDomainsManager = global;


            // IPv6 DNS Servers .... IF ENABLED

            var ipv6DnsAddresses = tmpList
                .Where(i => i.InterfaceProtocol == InterfaceProtocol.Ipv6)
                .Where(f => f.DnsServers != null && f.DnsServers.Length > 0)
                .Select(d => d.DnsServers).ToList();

            // Return value if no need to do IPv6 Part ...
            if (ipv6Enabled == false || ipv6DnsAddresses.Count == 0)
            {
                // The IPv6 fields stay null when the IPv6 listener is off or no adapter has IPv6
                // DNS servers; UpdateCurrentWorkingObjects then clears both IPv6 slots.
                return result;
            }

            var ipv6 = new List<string>(ipv6DnsAddresses.Count * 2);
            ipv6DnsAddresses.ForEach(s => ipv6.AddRange(s));

            ipv6 = ipv6.Where(s => !string.IsNullOrEmpty(s)).Distinct().ToList();

            // Use only valid ips discarding possible values ...
            var ipv6Ips = new List<IPAddress>(ipv6.Count);
            foreach (var ip in ipv6)
            {
                if (IPAddress.TryParse(ip, out var address))
                {
                    ipv6Ips.Add(address);
                }
            }

            // Setup client
            if (ipv6Ips.Count > 0)
            {
                result.Ipv6LocalServers = string.Join(" - ", ipv6Ips.Select(i => i.ToString()).ToList());
                result.Ipv6LocalClient =
                    new DnsClient(ipv6Ips, queryTimeout / ipv6Ips.Count, 53);
            }


            // IPv6 Domains
            var ipv6Domains = tmpList
                .Where(i => i.InterfaceProtocol == InterfaceProtocol.Ipv6)
                .Where(f => f.DnsSuffixes != null && f.DnsSuffixes.Length > 0)
                .Select(d => d.DnsSuffixes).ToList();

            // Add local domains ...
            var ipv6LocalDomains = new List<string>(ipv6Domains.Count * 2);
            ipv6Domains.ForEach(s => ipv6LocalDomains.AddRange(s));

            ipv6LocalDomains = ipv6LocalDomains.Where(s => !string.IsNullOrEmpty(s)).Distinct().ToList();
            if (ipv6LocalDomains.Count > 0)
            {
                result.Ipv6LocalDomains = string.Join(", ", ipv6LocalDomains);
            }


            // Setup object for local domains ...
            var global6 = new LocalDomainsManager(InterfaceProtocol.Ipv6);

            // Network interface
            foreach (var addr in tmpList.Where(i => i.InterfaceProtocol == InterfaceProtocol.Ipv6))
            {
                global6.AddInterface(addr);
            }

            // Add/Replace Dashboard Local Domains and Resolvers if configured on Dashboard options ...
            if (WindowsAgent.HasDashboardLocalDomains)
            {
                // Same Fake entry for IPv6, but without the extra NormalDnsServers address.
                if (WindowsAgent.DashboardLocalResolversIpV6?.Count > 0)
                {
                    var globalDomains = new List<string>(WindowsAgent.DashboardLocalResolversIpV6.Count +
                                                         ipv6.Count + 2);
                    globalDomains.AddRange(WindowsAgent.DashboardLocalResolversIpV6);
                    globalDomains.AddRange(ipv6);

                    // Setup object
                    var fakeInterface = new DefaultRouteInterfaceInfo
                    {
                        InterfaceProtocol = InterfaceProtocol.Ipv6,
                        Name = "Dashboard Local Domains",
                        DnsServers = globalDomains.ToArray(),
                        DnsSuffixes = null,
                        UniqueDnsSuffixes = WindowsAgent.DashboardLocalDomains?.ToArray(),
                        Fake = true
                    };

                    // Add it now ...
                    global6.AddInterface(fakeInterface);
                }
            }

            result.Ipv6LocalDomainsManager = global6;


            // Done
            return result;
        }

        /// <summary>
        /// Swaps the per-protocol entries that OnQueryReceived reads on each query. The IPv4 domain
        /// manager is always replaced. The IPv6 client and manager are set only when IPv6 servers
        /// were found; otherwise both are cleared, and IPv6 queries then get no local-domain
        /// routing or fallback.
        /// </summary>
        private void UpdateCurrentWorkingObjects(DefaultRoutesWorkingData workingData)
        {
            // IPv4
            if (!string.IsNullOrEmpty(workingData.Ipv4LocalServers))
            {
                Logger.Info($"Setting IPv4 fallback DNS Servers to {workingData.Ipv4LocalServers}");
                localClients[InterfaceProtocol.Ipv4] = workingData.Ipv4LocalClient;
            }
            else
            {
                Logger.Info("Setting IPv4 fallback DNS Servers to NULL (no DNS Servers information for interfaces)");
                localClients[InterfaceProtocol.Ipv4] = null;
            }

            localDomainsManager[InterfaceProtocol.Ipv4] = workingData.Ipv4LocalDomainsManager;

            if (!string.IsNullOrEmpty(workingData.Ipv4LocalDomains))
            {
                Logger.Info($"Adding IPv4 DNS Suffixes to LocalDomains list: {workingData.Ipv4LocalDomains}");
            }


            // IPv6 (If is enabled)
            if (!string.IsNullOrEmpty(workingData.Ipv6LocalServers))
            {
                localClients[InterfaceProtocol.Ipv6] = workingData.Ipv6LocalClient;
                localDomainsManager[InterfaceProtocol.Ipv6] = workingData.Ipv6LocalDomainsManager;

                Logger.Info($"Setting IPv6 fallback DNS Servers to {workingData.Ipv6LocalServers}");
                if (!string.IsNullOrEmpty(workingData.Ipv6LocalDomains))
                {
                    Logger.Info($"Adding IPv6 DNS Suffixes to LocalDomains list: {workingData.Ipv6LocalDomains}");
                }
            }
            else
            {
                localClients[InterfaceProtocol.Ipv6] = null;
                localDomainsManager[InterfaceProtocol.Ipv6] = null;
            }
        }
        #endregion
    }
}
