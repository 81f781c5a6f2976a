/*
 * Keeps the host's default-route network interfaces pointed at the local DNS proxy, and puts their
 * original DNS servers back when interfaces change, vanish or the object is disposed. A timer
 * calls UpdateHostInfo, which takes a non-blocking lock and runs one pass of UpdateHostIpAddress.
 * That pass reads the default routes, drops configured VPN adapters and groups entries by
 * interface index. It then rebuilds the per-protocol fallback DNS clients and local-domain
 * managers, restores original servers, pings upstream DNS, points the changed interfaces at the
 * proxy and persists the result. BackupData (index to pre-proxy route data) and HostInfo (EDNS0
 * option values, including AvailableDnsClientType) are the shared state. InitializeHostInfo must
 * run before any update, and Start before timer ticks arrive.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using ARSoft.Tools.Net.Dns;
using DraraRel.WindowsAgent.Common.Dns;
using DraraRel.WindowsAgent.Common.Extensions;
using DraraRel.WindowsAgent.Common.Windows;
using DraraRel.WindowsAgent.Common.WindowsRegistries;
using DraraRel.WindowsAgent.Configurations;
using DraraRel.WindowsAgent.Dns;
using DraraRel.WindowsAgent.Dns.Edns0;
using DraraRel.WindowsAgent.Exceptions;
using DraraRel.WindowsAgent.Extensions;
using DraraRel.WindowsAgent.LocalDomains;
using DraraRel.WindowsAgent.Networks.Adapters;
using DraraRel.WindowsAgent.Networks.Interfaces;
using DraraRel.WindowsAgent.Networks.Routes;
using DraraRel.WindowsAgent.Routes;
using DraraRel.WindowsAgent.Windows;
using log4net;
using Timer = System.Timers.Timer;

namespace DraraRel.WindowsAgent.Clients
{
    /// <summary>
    /// Disposal stops the timer and restores every interface still held in BackupData, so the host
    /// is not left resolving through the proxy.
    /// </summary>
    public class LocalHostManager : ILocalHostManager, IThreadCancelable, IDisposable
    {
        private readonly ILog _logger;
        private readonly IConfiguration _configuration;
        private readonly IWindowsRegistry _windowsRegistry;
        private readonly IDnsClientFactory _dnsClientFactory;
        private readonly IClient _client;
        private readonly IRouteInterfaceInfoStorage _routeInterfaceInfoStorage;
        private readonly IDnsServersManager _dnsServersManager;
        private readonly ILocalDomainsManagerFactory _localDomainsManagerFactory;
        private readonly IUserAccountProvider _userAccountProvider;
        private readonly INetworkRoutesProvider _networkRoutesProvider;
        private readonly ILocalResolverValidator _localResolverValidator;
        private readonly IInconclusiveDNSResolutionStrategy _inconclusiveDNSResolutionStrategy;
        private readonly INetworkAdapterProvider _networkAdapterProvider;
        /// <summary>
        /// Created in the constructor but only ticks after Start; each update pass stops it and
        /// starts it again, and disposal sets it to null, hence the null-conditional calls.
        /// </summary>
        private Timer _hostInfoTimer;
        private bool _disposed;
        /// <summary>
        /// Lowercased name and description fragments of adapters to drop from the default routes;
        /// filled only when the registry enables VPN exclusion.
        /// </summary>
        private VpnInterfaces _ignoreVpnInterfaces;
        /// <summary>
        /// Counts consecutive passes that found no usable default route; it resets to zero on a
        /// good pass and when it reaches the configured threshold in ResolveNetworkChangeIssue.
        /// </summary>
        private int _updateHostFailuresCount;
        /// <summary>
        /// Taken with Monitor.TryEnter, so an overlapping tick skips its pass instead of queueing
        /// behind the running one.
        /// </summary>
        private readonly object _updateInfolocker = new object();

        public LocalHostManager(
            ILog logger, IConfiguration configuration, IWindowsRegistry windowsRegistry,
            IDnsClientFactory dnsClientFactory, IClient client, IRouteInterfaceInfoStorage routeInterfaceInfoStorage,
            IDnsServersManager dnsServersManager, ILocalDomainsManagerFactory localDomainsManagerFactory,
            IUserAccountProvider userAccountProvider, INetworkRoutesProvider networkRoutesProvider,
            ILocalResolverValidator localResolverValidator,
            IInconclusiveDNSResolutionStrategy inconclusiveDNSResolutionStrategy,
            INetworkAdapterProvider networkAdapterProvider)
        {
            _logger = logger;
            _configuration = configuration;
            _windowsRegistry = windowsRegistry;
            _dnsClientFactory = dnsClientFactory;
            _client = client;
            _routeInterfaceInfoStorage = routeInterfaceInfoStorage;
            _dnsServersManager = dnsServersManager;
            _localDomainsManagerFactory = localDomainsManagerFactory;
            _userAccountProvider = userAccountProvider;
            _networkRoutesProvider = networkRoutesProvider;
            _localResolverValidator = localResolverValidator;
            _inconclusiveDNSResolutionStrategy = inconclusiveDNSResolutionStrategy;
            _networkAdapterProvider = networkAdapterProvider;
            // BackupData maps an interface index to the route entries captured just before the
            // proxy was set on it; RestoreNetworkConfig removes an entry as it restores it, so
            // each backup is applied once.
            BackupData = new ConcurrentDictionary<int, IEnumerable<DefaultRouteInterfaceInfo>>();
            LocalDomainsManagers = new ConcurrentDictionary<InterfaceProtocolType, ILocalDomainsManager>();
            LocalDomains = new DashboardLocalDomains();
            LocalClients = new ConcurrentDictionary<InterfaceProtocolType, IDnsClientBase>();
            // Maps an interface's own IPv4 or IPv6 address string to its interface index; entries
            // are added when the proxy is set and removed when that index is restored.
            LocalIpAddresses = new ConcurrentDictionary<string, int>();
            // HostInfo is still null at this point, so InitializeHostInfo must run before
            // IsDnsServerReachable or any update pass reads it.
            InitializeUpdateInfoTimer();
            InitializeIgnoreVpnInterfaces();
        }

        public IWindowsAgent WindowsAgent { get; set; }
        public IDnsProxy DnsProxy { get; set; }
        public string ClientId { get; set; }
        public CancellationTokenSource ThreadCancelToken { get; set; }
        public ConcurrentDictionary<EDns0LocalOptionType, object> HostInfo { get; private set; }
        public ConcurrentDictionary<int, IEnumerable<DefaultRouteInterfaceInfo>> BackupData { get; private set; }
        public ConcurrentDictionary<InterfaceProtocolType, ILocalDomainsManager> LocalDomainsManagers { get; private set; }
        public DashboardLocalDomains LocalDomains { get; private set; }
        public ConcurrentDictionary<InterfaceProtocolType, IDnsClientBase> LocalClients { get; private set; }
        public ConcurrentDictionary<string, int> LocalIpAddresses { get; }

        /// <summary>
        /// True only when the last recorded client type is neither NoAvailableServer nor Local;
        /// every restore path in this class writes Local, which makes this read as unreachable
        /// until a later ping updates it.
        /// </summary>
        public bool IsDnsServerReachable
        {
            get
            {
                var clientType = (DnsClientType) HostInfo[EDns0LocalOptionType.AvailableDnsClientType];
                return clientType != DnsClientType.NoAvailableServer && clientType != DnsClientType.Local;
            }
        }

        private void InitializeUpdateInfoTimer()
        {
            // InterfaceChangeInterval is in seconds and the timer takes milliseconds, so a value
            // of 30 gives 30000; System.Timers.Timer repeats by default, so ticks keep coming
            // until Stop.
            _hostInfoTimer = new Timer(_configuration.InterfaceChangeInterval*1000);
            _hostInfoTimer.Elapsed += UpdateHostInfo;
        }

        public void InitializeHostInfo()
        {
            // Throws before ClientId and HostInfo are touched, so a failed call leaves both as
            // they were.
            if (!_client.IsClientValid)
            {
                throw new ClientException("Registered client is invalid, please verify settings.");
            }

            ClientId = _client.ClientId;
            // AvailableDnsClientType starts as Local, so IsDnsServerReachable is false until a
            // ping records a server. Guid.Parse throws FormatException unless ClientId is GUID
            // text, and the option holds its 16-byte form.
            HostInfo = new ConcurrentDictionary<EDns0LocalOptionType, object>
            {
                [EDns0LocalOptionType.AvailableDnsClientType] = DnsClientType.Local,
                [EDns0LocalOptionType.IpV4Address] = null,
                [EDns0LocalOptionType.IpV6Address] = null,
                [EDns0LocalOptionType.LastApiSync] = DateTime.Now,
                [EDns0LocalOptionType.UserId] = null,
                [EDns0LocalOptionType.ClientId] = Guid.Parse(ClientId).ToByteArray(),
                [EDns0LocalOptionType.Guid] = null
            };
        }

        /// <summary>
        /// Exclusion is on when IgnoreVpnInterfaces parses as true, or when it is absent or
        /// unparseable and IgnoreVpnInterfacesServerValue parses as true. An explicit
        /// IgnoreVpnInterfaces of False therefore wins: with IgnoreVpnInterfaces=False and the
        /// server value True, the check below returns early.
        /// </summary>
        private void InitializeIgnoreVpnInterfaces()
        {
            _ignoreVpnInterfaces = new VpnInterfaces();
            var ignoreVpnInterfacesServerValueSet = bool.TryParse(
                _windowsRegistry.GetKeyValue("IgnoreVpnInterfacesServerValue"), out var ignoreVpnInterfacesServerValue);
            var ignoreVpnInterfacesValueSet = bool.TryParse(_windowsRegistry.GetKeyValue("IgnoreVpnInterfaces"),
                out var ignoreVpnInterfaces);
            var registryValueIsActionable = ignoreVpnInterfacesServerValue && !ignoreVpnInterfacesValueSet;
            if (!((ignoreVpnInterfacesValueSet || ignoreVpnInterfacesServerValueSet) &&
                  (ignoreVpnInterfaces || registryValueIsActionable)))
            {
                return;
            }

            // Registry lists are comma separated with empty entries dropped; an empty registry
            // list falls back to the configuration list.
            _ignoreVpnInterfaces.Names = _windowsRegistry.GetKeyValue("IgnoreVpnInterfacesNames").ToList(',')
                .Where(o => o.IsNotEmpty());
            _ignoreVpnInterfaces.Descriptions = _windowsRegistry.GetKeyValue("IgnoreVpnInterfacesDescriptions")
                .ToList(',').Where(o => o.IsNotEmpty());
            _ignoreVpnInterfaces.Names = _ignoreVpnInterfaces.Names.IsEmpty()
                ? _configuration.IgnoreVpnInterfacesNames
                : _ignoreVpnInterfaces.Names;
            _ignoreVpnInterfaces.Descriptions = _ignoreVpnInterfaces.Descriptions.IsEmpty()
                ? _configuration.IgnoreVpnInterfacesDescriptions
                : _ignoreVpnInterfaces.Descriptions;
            // Lowercasing here matches the lowercased names and descriptions compared in
            // ExcludeVpnInterfaces, which makes the match case-insensitive.
            _ignoreVpnInterfaces.Names = _ignoreVpnInterfaces.Names.Select(o => o.ToLowerInvariant());
            _ignoreVpnInterfaces.Descriptions = _ignoreVpnInterfaces.Descriptions.Select(o => o.ToLowerInvariant());
        }

        /// <summary>
        /// The null check covers a call after Dispose, which sets the timer to null.
        /// </summary>
        public void Start()
        {
            _hostInfoTimer?.Start();
        }

        public void Stop()
        {
            _hostInfoTimer?.Stop();
        }

        /// <summary>
        /// Blocking form used at startup. It repeats a full pass until upstream DNS is reachable or
        /// cancellation is requested, waiting UpdateHostInfoRetriesInterval seconds on the token's
        /// wait handle so a cancel wakes it early. It ends by throwing OperationCanceledException
        /// if cancelled. Unlike the timer handler, it dereferences ThreadCancelToken without a null
        /// check.
        /// </summary>
        public void UpdateHostInfo()
        {
            while (!ThreadCancelToken.IsCancellationRequested && !IsDnsServerReachable)
            {
                UpdateHostInfo(null, null);
                ThreadCancelToken.Token.WaitHandle.WaitOne(_configuration.UpdateHostInfoRetriesInterval*1000);
            }

            ThreadCancelToken.Token.ThrowIfCancellationRequested();
        }

        /// <summary>
        /// Timer handler, also called directly by the loop above. TryEnter with no timeout returns
        /// at once, so at most one pass runs at a time and a concurrent tick is only logged.
        /// </summary>
        public void UpdateHostInfo(object sender, ElapsedEventArgs eventArgs)
        {
            var lockTaken = false;
            try
            {
                _logger.Debug("Acquiring update host info lock ...");
                lockTaken = Monitor.TryEnter(_updateInfolocker);
                if (lockTaken)
                {
                    _logger.Debug("Update host info lock acquired");
                    // Until ThreadCancelToken is assigned, the lock is taken and released but no
                    // pass runs.
                    if (ThreadCancelToken != null)
                    {
                        // A cancellation exception is raised here before the timer is stopped and
                        // is caught and logged below, so cancellation leaves the timer state
                        // unchanged.
                        ThreadCancelToken.Token.ThrowIfCancellationRequested();
                        // The timer is stopped for the length of the pass so a slow pass does not
                        // collect further ticks; UpdateHostIpAddress catches its own exceptions,
                        // so the restart below is reached.
                        _hostInfoTimer?.Stop();
                        UpdateHostIpAddress();
                        _hostInfoTimer?.Start();
                    }
                }
                else
                {
                    _logger.Debug("Unable to acquire update host info lock, another process acquired it first");
                }
            }
            catch (Exception exception)
            {
                _logger.Debug("Failed on update host info", exception);
            }

            // Release sits in its own block after the catch so the lock is freed even when the
            // pass failed; it is gated on lockTaken because Monitor.Exit on an unheld lock throws
            // SynchronizationLockException.
            try
            {
                if (lockTaken)
                {
                    _logger.Debug("Releasing update host info lock ...");
                    Monitor.Exit(_updateInfolocker);
                    _logger.Debug("Update host info lock released");
                }
            }
            catch (Exception exception)
            {
                _logger.Debug("Unable to release host info lock", exception);
            }
        }

        /// <summary>
        /// Order matters: backups are read before being replaced, originals are restored before DNS
        /// is pinged, and the proxy is set before the registry is written. Every exception is
        /// logged here rather than passed to the timer handler.
        /// </summary>
        private void UpdateHostIpAddress()
        {
            try
            {
                _logger.Info("Getting default route interfaces ...");
                var interfaceInfos = GetRouteInterfaces();
                // GetRouteInterfaces has already restored all interfaces and set the client type
                // to Local in this case.
                if (interfaceInfos.IsEmpty())
                {
                    return;
                }

                // One interface can have an IPv4 and an IPv6 route entry under the same Index, so
                // indexes are de-duplicated.
                var newInterfaces = interfaceInfos.Select(o => o.Index).Distinct();

                // For example, an IPv4 and an IPv6 entry both on index 12 become {12: [v4, v6]};
                // each value is a lazy filter over interfaceInfos.
                var interfaceGroups =
                    newInterfaces
                        .Select(o => new
                        {
                            Key = o, Value = interfaceInfos.Where(x => x.Index == o)
                        })
                        .ToDictionary(o => o.Key, o => o.Value);

                // Decides which indexes differ from their backup, and immediately restores those
                // whose DNS still points at the proxy.
                var interfacesForUpdate = GetInterfacesForUpdate(interfaceGroups);
                // Indexes left unchanged relative to their backup are checked here for a hand-made
                // DNS change and pointed back at the proxy if needed.
                CheckForManualChange(interfaceGroups, newInterfaces, interfacesForUpdate);

                // Fails when any interface, after backup substitution, still lists a proxy
                // listening address first; that path restores everything before returning.
                var workingData = GetNewInterfaceWorkingData(interfaceInfos, newInterfaces);
                if (!workingData.Success)
                {
                    return;
                }

                // The fallback clients and domain managers are replaced on every successful pass,
                // even when no interface needs an update.
                UpdateCurrentWorkingObjects(workingData);

                // Short-circuit order: when nothing needs an update, RestoreInvalidInterfaces
                // restores dropped indexes and stops the pass; otherwise the pass continues only
                // if some changed index was not already force-restored.
                if (!RestoreInvalidInterfaces(interfacesForUpdate, newInterfaces) ||
                    !IsInterfacesUpdateRequired(interfacesForUpdate))
                {
                    return;
                }

                PrintNetworkChanges(interfacesForUpdate, interfaceGroups);
                // After this restore the changed interfaces use their own DNS servers again while
                // PingDnsServersForced runs.
                RestoreOriginalInterfaces(interfacesForUpdate);

                var networkReady = PingDnsServersOnRouteChange();

                // The proxy is set on changed interfaces whether or not the ping succeeded; only
                // the registry write below depends on it.
                SetProxyAsDnsServer(interfacesForUpdate, interfaceGroups);

                if (!networkReady)
                {
                    return;
                }
                UpdateWindowsRegistryInterfaces(interfacesForUpdate, newInterfaces, interfaceGroups);
            }
            catch (Exception exception)
            {
                _logger.Error("Error while getting host default routes information or setting host DNS servers",
                    exception);
            }
        }

        /// <summary>
        /// In Gdpr mode no account lookup is made: a user is built from the Guid already in
        /// HostInfo, and only when a Username registry value exists. Otherwise the account comes
        /// from the given session or from the provider's default. The login step runs only for a
        /// non-empty SID, and any failure is logged at debug level and swallowed.
        /// </summary>
        public void UpdateUserInfo(int? sessionId)
        {
            try
            {
                Win32UserAccount userInfo = null;
                if (WindowsAgent.Gdpr)
                {
                    if (_windowsRegistry.GetKeyValue("Username").IsNotEmpty())
                    {
                        userInfo = new Win32UserAccount
                        {
                            SID = HostInfo[EDns0LocalOptionType.Guid] as string,
                            Caption = ""
                        };
                    }
                    
                } else
                {
                    userInfo = sessionId.HasValue
                    ? _userAccountProvider.GetUserInfo(sessionId.Value)
                    : _userAccountProvider.GetUserInfo();
                }
                
                if (userInfo?.SID.IsNotEmpty() == true)
                {
                    UpdateUserInfo(userInfo);
                }
            }
            catch (Exception exception)
            {
                _logger.Debug("Failed on update user info", exception);
            }
        }

        /// <summary>
        /// Blocks on the async login through Task.Run(...).Result, so a failure there surfaces as
        /// an AggregateException that reaches the catch in the public overload. The remote user id
        /// is set on the proxy only when the login returned one.
        /// </summary>
        private void UpdateUserInfo(Win32UserAccount userInfo)
        {
            HostInfo[EDns0LocalOptionType.Guid] = userInfo.SID;

            // A null caption is stored as an empty string, so the Gdpr branch of the public
            // overload still sees a Username key afterwards.
            _windowsRegistry.SetKeyValue("Username", userInfo.Caption ?? "");

            var userId = Task.Run(async () => await _client.SendApiLoginSync(userInfo)).Result;

            if (userId.HasValue)
            {
                DnsProxy.SetUserRemoteId(userId);
            }
        }

        /// <summary>
        /// Besides reading routes, an empty result raises the failure count, restores every
        /// interface, may restart or renew, and marks the client type Local. SetProxyAsDnsServer
        /// calls this once per route entry, so these effects can also occur there.
        /// </summary>
        private IEnumerable<DefaultRouteInterfaceInfo> GetRouteInterfaces()
        {
            var interfaceInfos = _networkRoutesProvider.GetNetDefaultRoutes();
            if (interfaceInfos.IsNotEmpty() && (_ignoreVpnInterfaces.Names.IsNotEmpty() || _ignoreVpnInterfaces.Descriptions.IsNotEmpty()))
            {
                interfaceInfos = ExcludeVpnInterfaces(interfaceInfos);
            }

            if (interfaceInfos.IsEmpty())
            {
                _logger.Info(
                    "Unable to determine default route interfaces after excluding VPNs, waiting for next iteration");
                _updateHostFailuresCount++;
                RestoreAllNetworkConfig();
                ResolveNetworkChangeIssue();
                HostInfo[EDns0LocalOptionType.AvailableDnsClientType] = DnsClientType.Local;
            }
            else
            {
                _updateHostFailuresCount = 0;
            }
            return interfaceInfos;
        }

        /// <summary>
        /// Compares each index's current entries with its backup, which is null for an index never
        /// backed up. An index flagged for forced IPv4 or IPv6 restore is restored at once, falling
        /// back to stored values, and recorded in AlreadyRestored. That makes AlreadyRestored
        /// always a subset of NeedUpdate.
        /// </summary>
        private InterfacesForUpdate GetInterfacesForUpdate(Dictionary<int, IEnumerable<DefaultRouteInterfaceInfo>> groups)
        {
            var interfacesForUpdate = new InterfacesForUpdate
            {
                NeedUpdate = new List<int>(),
                AlreadyRestored = new List<int>()
            };

            foreach (var interfaceGroup in groups)
            {
                IEnumerable<DefaultRouteInterfaceInfo> oldInterfaceInfo;
                BackupData.TryGetValue(interfaceGroup.Key, out oldInterfaceInfo);
                var networkUpdateInfo = _networkRoutesProvider.IsNetworkUpdateRequire(interfaceGroup.Value, oldInterfaceInfo);
                if (networkUpdateInfo.IsUpdateRequired)
                {
                    interfacesForUpdate.NeedUpdate.Add(interfaceGroup.Key);
                    if (networkUpdateInfo.ForceIpv4Restore)
                    {
                        _logger.Info(
                            $"Default route interface {interfaceGroup.Value.First().Name} (#{interfaceGroup.Value.First().Index}) changed but IPv4 DNS servers for interface is still proxy address, restoring interface data and waiting for next iteration");
                    }

                    if (networkUpdateInfo.ForceIpv6Restore)
                    {
                        _logger.Info(
                            $"Default route interface {interfaceGroup.Value.First().Name} (#{interfaceGroup.Value.First().Index}) changed but IPv6 DNS servers for interface is still proxy address, restoring interface data and waiting for next iteration");
                    }

                    if (networkUpdateInfo.ForceIpv4Restore || networkUpdateInfo.ForceIpv6Restore)
                    {
                        RestoreNetworkConfig(interfaceGroup.Key, true);
                        interfacesForUpdate.AlreadyRestored.Add(interfaceGroup.Key);
                    }
                }
            }

            return interfacesForUpdate;
        }

        /// <summary>
        /// Indexes absent from NeedUpdate match their backup, so a DNS list there without the proxy
        /// address was changed outside this class. It is reset only while something listens on the
        /// default DNS port.
        /// </summary>
        private void CheckForManualChange(Dictionary<int, IEnumerable<DefaultRouteInterfaceInfo>> groups,
            IEnumerable<int> newInterfaces, InterfacesForUpdate interfacesForUpdate)
        {
            var hasManualChanges = newInterfaces.Except(interfacesForUpdate.NeedUpdate);

            if (hasManualChanges.IsNotEmpty())
            {
                foreach (var interfaceIndex in hasManualChanges)
                {
                    if (!NetworkHasProxyAddress(groups[interfaceIndex]) && _networkAdapterProvider.GetListeningAddress((int)DnsPort.Default).IsNotEmpty())
                    {
                        _logger.Info(
                            $"DNS Servers of interface {groups[interfaceIndex].First().Name} (#{groups[interfaceIndex].First().Index}) changed manually and do not contain the proxy address, resetting DNS servers to the proxy address");
                        SetProxyAsDnsServer(interfaceIndex, groups[interfaceIndex]);
                    }
                }
            }
        }

        /// <summary>
        /// Builds the new fallback clients and domain managers; on failure it leaves them untouched
        /// and returns Success false so the caller ends the pass.
        /// </summary>
        private DefaultRoutesWorkingData GetNewInterfaceWorkingData(IEnumerable<DefaultRouteInterfaceInfo> routeInterfaces,
            IEnumerable<int> newInterfaces)
        {
            var workingData = BuildNewInterfacesData(
                routeInterfaces.Where(o => newInterfaces.Contains(o.Index)));
            if (!workingData.Success)
            {
                _logger.Info(
                    "Default route interfaces list changed but DNS servers of one of them is still proxy address, restoring all interfaces data and waiting for next iteration");
                // Restoring all backups here empties BackupData, so the next pass treats every
                // interface as new.
                RestoreAllNetworkConfig();          
                HostInfo[EDns0LocalOptionType.AvailableDnsClientType] = DnsClientType.Local;
            }
            return workingData;
        }

        /// <summary>
        /// Returns false to end the pass when no index changed; dropped interfaces still get
        /// restored on that path. True means the caller must go on updating.
        /// </summary>
        private bool RestoreInvalidInterfaces(InterfacesForUpdate interfacesForUpdate, IEnumerable<int> newInterfaces)
        {
            if (interfacesForUpdate.NeedUpdate.IsEmpty())
            {
                // The called overload's result reports the indexes that were restored, which
                // selects the log message.
                if (RestoreInvalidInterfaces(newInterfaces).IsEmpty())
                {
                    _logger.Info("Default route interfaces data is still the same, no action required");
                }
                else
                {
                    _logger.Info("Some interfaces are no longer valid, invalid interfaces restored");
                }

                return false;
            }

            return true;
        }

        /// <summary>
        /// Stops when every changed index was already force-restored: NeedUpdate [5, 7] with
        /// AlreadyRestored [5, 7] gives 2 == 2, sets Local and returns false; with only 5 restored,
        /// 1 != 2 and the pass goes on. Comparing counts is enough because AlreadyRestored is a
        /// subset of NeedUpdate.
        /// </summary>
        private bool IsInterfacesUpdateRequired(InterfacesForUpdate interfacesForUpdate)
        {
            if (interfacesForUpdate.AlreadyRestored.Count == interfacesForUpdate.NeedUpdate.Count)
            {
                HostInfo[EDns0LocalOptionType.AvailableDnsClientType] = DnsClientType.Local;
                return false;
            }

            return true;
        }

        private void PrintNetworkChanges(InterfacesForUpdate interfacesForUpdate, Dictionary<int, IEnumerable<DefaultRouteInterfaceInfo>> groups)
        {
            foreach (var interfaceForUpdate in interfacesForUpdate.NeedUpdate)
            {
                IEnumerable<DefaultRouteInterfaceInfo> backupInterfaceInfo;
                BackupData.TryGetValue(interfaceForUpdate, out backupInterfaceInfo);
                _networkRoutesProvider.PrintNetworkChanges(groups[interfaceForUpdate], backupInterfaceInfo);
            }
        }

        /// <summary>
        /// Passes false for fallback, so only indexes with an entry in BackupData are restored and
        /// new interfaces are skipped.
        /// </summary>
        private void RestoreOriginalInterfaces(InterfacesForUpdate interfacesForUpdate)
        {
            _logger.Info("=> Restoring original data on interfaces (if any)");

            foreach (var interfaceForUpdate in interfacesForUpdate.NeedUpdate)
            {
                RestoreNetworkConfig(interfaceForUpdate, false);
            }
        }

        /// <summary>
        /// Returns true as soon as the forced ping makes upstream DNS reachable. With
        /// PingDnsServersRetries set to 3 it pings up to four times with three waits, since the
        /// limit test runs after each ping and uses &gt;. Cancellation is checked before each ping
        /// and also ends the wait early.
        /// </summary>
        private bool PingDnsServersOnRouteChange()
        {
            var pingRetriesCount = 0;

            while (true)
            {
                if (ThreadCancelToken.IsCancellationRequested)
                {
                    return false;
                }

                pingRetriesCount++;
                DnsProxy.PingDnsServersForced();
                if (IsDnsServerReachable)
                {
                    return true;
                }

                if (pingRetriesCount > _configuration.PingDnsServersRetries)
                {
                    _logger.Info(
                        "Default route interfaces changed but proxy is unable to reach DNS servers, waiting for next iteration");
                    return false;
                }

                ThreadCancelToken.Token.WaitHandle.WaitOne(_configuration.PingDnsServersRetriesInterval*1000);
            }
        }

        private void UpdateCurrentWorkingObjects(DefaultRoutesWorkingData workingData)
        {
            UpdateCurrentWorkingObjectsIpv4(workingData);
            UpdateCurrentWorkingObjectsIpv6(workingData);
        }

        /// <summary>
        /// When the working data has no IPv4 servers, the client is cleared; the domains manager is
        /// copied as is, which is null whenever PopulateWorkingData returned before filling it.
        /// </summary>
        private void UpdateCurrentWorkingObjectsIpv4(DefaultRoutesWorkingData workingData)
        {
            LocalClients[InterfaceProtocolType.Ipv4] = workingData.Ipv4LocalServers.IsNotEmpty()
                ? workingData.Ipv4LocalClient
                : null;

            _logger.Info(workingData.Ipv4LocalServers.IsNotEmpty()
                ? "Setting IPv4 fallback DNS Servers to " + workingData.Ipv4LocalServers
                : "Setting IPv4 fallback DNS Servers to NULL (no DNS Servers information for interfaces)");

            LocalDomainsManagers[InterfaceProtocolType.Ipv4] = workingData.Ipv4LocalDomainsManager;
            if (workingData.Ipv4LocalDomains.IsNotEmpty())
            {
                _logger.Info("Adding IPv4 DNS Suffixes to LocalDomains list: " + workingData.Ipv4LocalDomains);
            }
        }

        /// <summary>
        /// Unlike IPv4, both the IPv6 client and the domains manager are cleared when there are no
        /// IPv6 servers.
        /// </summary>
        private void UpdateCurrentWorkingObjectsIpv6(DefaultRoutesWorkingData workingData)
        {
            LocalClients[InterfaceProtocolType.Ipv6] = workingData.Ipv6LocalServers.IsNotEmpty()
                ? workingData.Ipv6LocalClient
                : null;
            LocalDomainsManagers[InterfaceProtocolType.Ipv6] = workingData.Ipv6LocalServers.IsNotEmpty()
                ? workingData.Ipv6LocalDomainsManager
                : null;
            if (workingData.Ipv6LocalServers.IsNotEmpty())
            {
                _logger.Info("Setting IPv6 fallback DNS Servers to " + workingData.Ipv6LocalServers);
                if (workingData.Ipv6LocalDomains.IsNotEmpty())
                {
                    _logger.Info("Adding IPv6 DNS Suffixes to LocalDomains list: " + workingData.Ipv6LocalDomains);
                }
            }
        }

        /// <summary>
        /// The backup is written before the proxy is set, from this pass's route data, and replaces
        /// any earlier backup for that index.
        /// </summary>
        private void SetProxyAsDnsServer(InterfacesForUpdate interfacesForUpdate, Dictionary<int, IEnumerable<DefaultRouteInterfaceInfo>> groups)
        {
            foreach (var interfaceForUpdate in interfacesForUpdate.NeedUpdate)
            {
                BackupData[interfaceForUpdate] = groups[interfaceForUpdate];
                SetProxyAsDnsServer(interfaceForUpdate, groups[interfaceForUpdate]);
            }
        }

        /// <summary>
        /// Uses this pass's route data for changed indexes and the backup for unchanged ones. The
        /// result is a lazy sequence, so it is evaluated again by each of the two storage calls.
        /// </summary>
        private void UpdateWindowsRegistryInterfaces(InterfacesForUpdate interfacesForUpdate,
            IEnumerable<int> newInterfaces, IDictionary<int, IEnumerable<DefaultRouteInterfaceInfo>> groups)
        {
            var allInterfaces = newInterfaces.SelectMany(o =>
            {
                if (interfacesForUpdate.NeedUpdate.Contains(o))
                {
                    return groups[o];
                }

                IEnumerable<DefaultRouteInterfaceInfo> oldInterfaceInfo;

                return BackupData.TryGetValue(o, out oldInterfaceInfo) && oldInterfaceInfo.IsNotEmpty()
                    ? oldInterfaceInfo
                    : null;
            });

            _routeInterfaceInfoStorage.WriteRegistryValues(allInterfaces);

            var interfacesToStore = GetInterfacesToStore(allInterfaces);

            _routeInterfaceInfoStorage.StoreInterfaceInfo(interfacesToStore);
        }

        /// <summary>
        /// Since &amp;&amp; binds tighter than ||, an entry is kept when it has no DNS servers, or
        /// when its first server is not an IPv4 or IPv6 listening address and not a loopback. Empty
        /// input gives null.
        /// </summary>
        private IEnumerable<DefaultRouteInterfaceInfo> GetInterfacesToStore(IEnumerable<DefaultRouteInterfaceInfo> interfaces)
        {
            var listeningAddressesIpv4 = _configuration.ListeningAddresses(InterfaceProtocolType.Ipv4);
            var listeningAddressesIpv6 = _configuration.ListeningAddresses(InterfaceProtocolType.Ipv6);

            return interfaces.IsNotEmpty()
                ? interfaces.Where(o => o.DnsServers.IsEmpty()
                                        || (!listeningAddressesIpv4.Contains(o.DnsServers.First()))
                                        && (!listeningAddressesIpv6.Contains(o.DnsServers.First()))
                                        && !_networkAdapterProvider.IsLoopbackIp(o.DnsServers.First()))
                : null;
        }

        /// <summary>
        /// Drops entries whose lowercased name or description contains any configured fragment; for
        /// instance the fragment vpn matches a description containing VPN. Except works as a set
        /// operation, so duplicate entries are also removed from the result.
        /// </summary>
        private IEnumerable<DefaultRouteInterfaceInfo> ExcludeVpnInterfaces(
            IEnumerable<DefaultRouteInterfaceInfo> routeInterfaces)
        {
            _logger.Info("Excluding VPN interfaces if any ...");

            var interfacesToExclude = routeInterfaces.Where(o =>
                _ignoreVpnInterfaces.Names.Any(x => (o.Name ?? string.Empty).ToLowerInvariant().Contains(x)) ||
                _ignoreVpnInterfaces.Descriptions.Any(x =>
                    (o.Description ?? string.Empty).ToLowerInvariant().Contains(x)));

            foreach (var interfaceInfo in interfacesToExclude)
            {
                _logger.Info(
                    $"=> Excluding {interfaceInfo.Name} (#{interfaceInfo.Index} - {interfaceInfo.InterfaceProtocol.ToIpString()}) [{interfaceInfo.Description}]");
            }

            return routeInterfaces.Except(interfacesToExclude);
        }

        /// <summary>
        /// Uses an equality test against the counter raised just before in GetRouteInterfaces: with
        /// a threshold of 5, the fifth consecutive empty pass acts and resets the count. A service
        /// restart takes precedence over renewing interface DNS.
        /// </summary>
        private void ResolveNetworkChangeIssue()
        {
            if (_updateHostFailuresCount == _configuration.UpdateHostFailuresCount)
            {
                _updateHostFailuresCount = 0;
                if (_configuration.RestartOnUpdateHostFailure)
                {
                    WindowsAgent.RestartService();
                }
                else if (_configuration.RenewOnUpdateHostFailure)
                {
                    _networkRoutesProvider.RenewInterfacesDns();
                }
            }
        }

        /// <summary>
        /// ConcurrentDictionary.Keys returns a snapshot, so RestoreNetworkConfig removing entries
        /// does not disturb this loop.
        /// </summary>
        private void RestoreAllNetworkConfig()
        {
            foreach (var interfaceIndex in BackupData.Keys)
            {
                RestoreNetworkConfig(interfaceIndex, false);
            }
        }

        /// <summary>
        /// Removes the backup before restoring, so a second call for the same index finds none.
        /// With fallback requested and no backup, it uses the last values saved through the route
        /// interface storage instead. With neither, it only logs.
        /// </summary>
        private void RestoreNetworkConfig(int index, bool useFallbackSettings)
        {
            IEnumerable<DefaultRouteInterfaceInfo> interfaceInfos;
            BackupData.TryRemove(index, out interfaceInfos);

            if (interfaceInfos.IsNotEmpty())
            {
                // The interface's own addresses are dropped only when a backup existed;
                // ConcurrentDictionary allows removal while it is being enumerated.
                foreach (var address in LocalIpAddresses.Where(o => o.Value == index))
                {
                    int interfaceIndex;
                    LocalIpAddresses.TryRemove(address.Key, out interfaceIndex);
                }
            }
            else if (useFallbackSettings)
            {
                _logger.Debug(
                    $"No backup data found for interface #{index}, looking for last-known backup values ...");
                interfaceInfos = _routeInterfaceInfoStorage.GetStoredInterfaceInfos(index);
            }

            if (interfaceInfos.IsNotEmpty())
            {
                RestoreDnsServers(interfaceInfos);
            }
            else
            {
                _logger.Debug(
                    $"Skipping restoration of DNS servers for interface #{index}, no backup data found");
            }
        }

        /// <summary>
        /// Requires the first DNS server of each entry to be a proxy listening address or a
        /// loopback, and an entry with no servers counts as not proxied. A protocol with no entry
        /// stays true, and a later entry of the same protocol overwrites an earlier result.
        /// </summary>
        private bool NetworkHasProxyAddress(IEnumerable<DefaultRouteInterfaceInfo> interfaceInfos)
        {
            /*
                By default, we expect everything to be configured for the proxy.
                
                If the interfaces have IPv6 disabled, everything is bound to IPv4, and vice-versa.
            */
            var isProxyV4 = true;
            var isProxyV6 = true;
            foreach (var interfaceInfo in interfaceInfos)
            {
                var listeningAddresses = _configuration.ListeningAddresses(interfaceInfo.InterfaceProtocol);
                if (interfaceInfo.InterfaceProtocol == InterfaceProtocolType.Ipv6)
                {
                    isProxyV6 = interfaceInfo.DnsServers.IsNotEmpty() && (
                                  listeningAddresses.Contains(interfaceInfo.DnsServers.First()) ||
                                  interfaceInfo.DnsServers.First() == LoopbackIp.Ipv6Short ||
                                  interfaceInfo.DnsServers.First() == LoopbackIp.Ipv6Long);
                }
                else
                {
                    isProxyV4 = interfaceInfo.DnsServers.IsNotEmpty() && (
                                  listeningAddresses.Contains(interfaceInfo.DnsServers.First()) ||
                                  interfaceInfo.DnsServers.First() == LoopbackIp.Ipv4);
                }
            }

            return isProxyV4 && isProxyV6;
        }

        /// <summary>
        /// Returns true if at least one SetDnsServers call succeeded. Each entry's own address is
        /// recorded in LocalIpAddresses under the index passed in, so RestoreNetworkConfig can
        /// later drop it.
        /// </summary>
        private bool SetProxyAsDnsServer(int index, IEnumerable<DefaultRouteInterfaceInfo> interfaceInfos)
        {
            var dnsServersSet = false;

            foreach (var interfaceInfo in interfaceInfos)
            {
                // Empty when the proxy has no listener for this protocol, in which case the log
                // shows the loopback form instead.
                var address = GetListeningAddress(interfaceInfo);
                var loopback = (interfaceInfo.InterfaceProtocol == InterfaceProtocolType.Ipv4 ? LoopbackIp.Ipv4 : LoopbackIp.Ipv6Short);
                _logger.Info(
                    $"Setting {interfaceInfo.InterfaceProtocol.ToIpString()} DNS servers to {(address.IsNotEmpty() ? address : loopback)} for interface {interfaceInfo.Name} (#{interfaceInfo.Index}) ...");

                // Called only to count the current default-route entries, but its failure
                // handling, counter and restore side effects apply here as well.
                var routeInterfaces = GetRouteInterfaces();

                // For IPv4 without a proxy listener, a null server list is sent when there is a
                // single route entry or the upstream IP version is exactly ipv4. The registry
                // value overrides the configured one. In other cases an array holding the empty
                // address is passed.
                if (address == String.Empty 
                    && interfaceInfo.InterfaceProtocol == InterfaceProtocolType.Ipv4
                    && routeInterfaces.IsNotEmpty()
                    )
                {
                    var upstreamIpVersion = _windowsRegistry.GetKeyValue("UpstreamIpVersion");
                    upstreamIpVersion = upstreamIpVersion.IsEmpty() ? _configuration.UpstreamIpVersion : upstreamIpVersion;
                    
                    if (routeInterfaces.Count() == 1 || upstreamIpVersion == "ipv4")
                    {
                        address = null;
                        _logger.Info(
                        $"Setting {interfaceInfo.InterfaceProtocol.ToIpString()} DNS servers to NULL for interface {interfaceInfo.Name} (#{interfaceInfo.Index}) ...");
                    }
                }

                var resultSet = _dnsServersManager.SetDnsServers(interfaceInfo.Index, interfaceInfo.InterfaceProtocol, address != null ? new[] {address} : null);
                dnsServersSet |= resultSet;

                if (interfaceInfo.InterfaceProtocol == InterfaceProtocolType.Ipv6 &&
                    interfaceInfo.IpV6Address.IsNotEmpty())
                {
                        LocalIpAddresses[interfaceInfo.IpV6Address] = index;

                } else if (interfaceInfo.InterfaceProtocol == InterfaceProtocolType.Ipv4 &&
                    interfaceInfo.IpV4Address.IsNotEmpty())
                {
                    LocalIpAddresses[interfaceInfo.IpV4Address] = index;

                }

                _logger.Info(
                    $"{interfaceInfo.InterfaceProtocol.ToIpString()} DNS servers set for interface {interfaceInfo.Name} (#{interfaceInfo.Index})");
            }

            return dnsServersSet;
        }

        /// <summary>
        /// Success requires that no entry still lists a proxy listening address first.
        /// GetValidInterfaceInfos swaps in backups for indexes already handled, so those are judged
        /// by their original servers rather than by the proxy address.
        /// </summary>
        private DefaultRoutesWorkingData BuildNewInterfacesData(IEnumerable<DefaultRouteInterfaceInfo> interfaceInfos)
        {
            var result = new DefaultRoutesWorkingData {Success = false};

            var validInterfaceInfos = GetValidInterfaceInfos(interfaceInfos);

            if (validInterfaceInfos.All(o => o.DnsServers.IsEmpty() ||
                                             !_configuration.ListeningAddresses(o.InterfaceProtocol)
                                                 .Contains(o.DnsServers.First())))
            {
                PopulateWorkingData(result, InterfaceProtocolType.Ipv4, validInterfaceInfos, LocalDomains.ResolversIpV4);
                PopulateWorkingData(result, InterfaceProtocolType.Ipv6, validInterfaceInfos, LocalDomains.ResolversIpV6);
                result.Success = true;
            }

            return result;
        }

        /// <summary>
        /// Keys is snapshotted when Except is called, so enumerating the result later still lists
        /// the restored indexes even though their backups are gone; the caller's emptiness check
        /// relies on this.
        /// </summary>
        private IEnumerable<int> RestoreInvalidInterfaces(IEnumerable<int> newInterfaces)
        {
            var invalidInterfaces = BackupData.Keys.Except(newInterfaces);

            if (invalidInterfaces.IsNotEmpty())
            {
                _logger.Info(
                    "List of default route interfaces changed, restoring data for no-longer valid ones ...");
                foreach (var interfaceIndex in invalidInterfaces)
                {
                    RestoreNetworkConfig(interfaceIndex, false);
                }
            }

            return invalidInterfaces;
        }

        /// <summary>
        /// Logs DHCP when no original servers remain after filtering with the listening addresses,
        /// and passes the entry's DhcpNetworkHint along to SetDnsServers.
        /// </summary>
        private void RestoreDnsServers(IEnumerable<DefaultRouteInterfaceInfo> interfaceInfos)
        {
            foreach (var interfaceInfo in interfaceInfos)
            {
                var listeningAddresses = _configuration.ListeningAddresses(interfaceInfo.InterfaceProtocol);
                var originalDnsServers = interfaceInfo.OriginalDnsServers(listeningAddresses);
                var dnsServers = originalDnsServers.IsNotEmpty()
                    ? string.Join(", ", originalDnsServers)
                    : "DHCP";

                _logger.Info(
                    $"Restoring previous {interfaceInfo.InterfaceProtocol.ToIpString()} DNS servers for interface {interfaceInfo.Name} (#{interfaceInfo.Index}) [{dnsServers}] ...");
                _dnsServersManager.SetDnsServers(interfaceInfo.Index, interfaceInfo.InterfaceProtocol, originalDnsServers, interfaceInfo.DhcpNetworkHint);
                _logger.Info(
                    $"{interfaceInfo.InterfaceProtocol.ToIpString()} DNS servers restored for interface {interfaceInfo.Name} (#{interfaceInfo.Index})");
            }
        }

        /// <summary>
        /// An empty string means the proxy has no listener for that protocol: IPv6 is disabled, or
        /// no IPv4 endpoint exists.
        /// </summary>
        private string GetListeningAddress(DefaultRouteInterfaceInfo interfaceInfo)
        {
            if (interfaceInfo.InterfaceProtocol == InterfaceProtocolType.Ipv6)
            {
                return DnsProxy.Ipv6Enabled
                    ? DnsProxy.ListeningDnsServerIpv6.Address.ToString()
                    : string.Empty;
            }

            return DnsProxy.ListeningDnsServerIpv4 != null
                ? DnsProxy.ListeningDnsServerIpv4.Address.ToString()
                : string.Empty;

        }

        /// <summary>
        /// Input is returned unchanged when no index has a backup; otherwise indexes with a backup
        /// are replaced by their backed-up entries.
        /// </summary>
        private IEnumerable<DefaultRouteInterfaceInfo> GetValidInterfaceInfos(
            IEnumerable<DefaultRouteInterfaceInfo> interfaceInfos)
        {
            var newInterfaces = interfaceInfos.Select(o => o.Index).Distinct();
            if (!newInterfaces.IsIntersect(BackupData.Keys))
            {
                return interfaceInfos;
            }

            return RestoreValidInterfaceInfosFromBackup(interfaceInfos, newInterfaces);
        }

        /// <summary>
        /// Collects the distinct, non-empty DNS servers of one protocol and keeps only those that
        /// parse as IP addresses. It builds a fallback DNS client and a local-domains manager from
        /// them. It returns without touching the working data when there are no usable servers, or
        /// for IPv6 when the proxy has IPv6 disabled.
        /// </summary>
        private void PopulateWorkingData(DefaultRoutesWorkingData workingData, InterfaceProtocolType protocol,
            IEnumerable<DefaultRouteInterfaceInfo> validInterfaceInfos, IEnumerable<string> localResolvers)
        {
            var localServersArray = validInterfaceInfos
                .Where(o => o.InterfaceProtocol == protocol && o.DnsServers.IsNotEmpty())
                .SelectMany(o => o.DnsServers)
                .Where(o => o.IsNotEmpty())
                .Distinct();

            if (localServersArray.IsEmpty() ||
                protocol == InterfaceProtocolType.Ipv6 && !DnsProxy.Ipv6Enabled)
            {
                return;
            }

            var resolvers = localServersArray
                .Select(o =>
                {
                    IPAddress address;
                    return !IPAddress.TryParse(o, out address) ? null : address;
                })
                .Where(o => o != null);

            if (resolvers.IsEmpty())
            {
                return;
            }


            var resolversArray =
                string.Join(" - ", resolvers.Select(o => o.ToString()));
            // The configured timeout is split by integer division across resolvers: 3000 with two
            // resolvers gives 1500 each, with three gives 1000. resolvers is lazy, so each
            // enumeration parses the strings again.
            var localClient = _dnsClientFactory.Create(resolvers, _configuration.DnsQueryTimeout/resolvers.Count(),
                true, true, false, _inconclusiveDNSResolutionStrategy.Ignore);
            var localDomainsManager = _localDomainsManagerFactory.Create(protocol);
            var localDomainsArray = validInterfaceInfos
                .Where(o => o.InterfaceProtocol == protocol && o.DnsSuffixes.IsNotEmpty())
                .SelectMany(o => o.DnsSuffixes)
                .Where(o => o.IsNotEmpty()).Distinct();
            var localDomainsSuffixes = string.Join(", ", localDomainsArray);
           
            foreach (var validInterfaceInfo in validInterfaceInfos.Where(o => o.InterfaceProtocol == protocol))
            {
                localDomainsManager.AddInterface(validInterfaceInfo);
            }

            // Dashboard-supplied domains become one extra synthetic interface. Its servers are the
            // validated dashboard resolvers followed by this interface's servers, plus the last
            // configured normal DNS server for IPv4 only.
            if (LocalDomains.HasLocalDomains && localResolvers.IsNotEmpty())
            {
                localResolvers = _localResolverValidator.Validate(localResolvers);
                var localResolverFilteredAddressFiltered = protocol == InterfaceProtocolType.Ipv4 ? localResolvers.Concat(localServersArray).Concat(new[]{_configuration.NormalDnsServers.Last().ToString()}) : localResolvers.Concat(localServersArray);
                var localDomainInterfaceInfo = BuildFakeInterfaceInfo(protocol, LocalDomains.Domains, localResolverFilteredAddressFiltered);
                localDomainsManager.AddInterface(localDomainInterfaceInfo);
            }

            PopulateWorkingData(workingData, protocol, resolversArray, localClient, localDomainsSuffixes,
                localDomainsManager);
        }

        /// <summary>
        /// Builds the synthetic entry for dashboard local domains: the domains go in
        /// UniqueDnsSuffixes, DnsSuffixes stays null, Fake is set, and Index keeps its default
        /// value.
        /// </summary>
        public DefaultRouteInterfaceInfo BuildFakeInterfaceInfo(InterfaceProtocolType protocol, IEnumerable<string> localDomains,
            IEnumerable<string> dnsServers)
        {
            return new DefaultRouteInterfaceInfo
            {
                InterfaceProtocol = protocol,
                Name = "Dashboard Local Domains",
                DnsServers = dnsServers,
                DnsSuffixes = null,
                UniqueDnsSuffixes = localDomains,
                Fake = true
            };
        }

        /// <summary>
        /// Any protocol other than IPv4 fills the IPv6 fields.
        /// </summary>
        private void PopulateWorkingData(DefaultRoutesWorkingData workingData, InterfaceProtocolType protocol,
            string localServers, IDnsClientBase localClient, string localDomains,
            ILocalDomainsManager localDomainsManager)
        {
            if (protocol == InterfaceProtocolType.Ipv4)
            {
                workingData.Ipv4LocalServers = localServers;
                workingData.Ipv4LocalClient = localClient;
                workingData.Ipv4LocalDomains = localDomains;
                workingData.Ipv4LocalDomainsManager = localDomainsManager;
            }
            else
            {
                workingData.Ipv6LocalServers = localServers;
                workingData.Ipv6LocalClient = localClient;
                workingData.Ipv6LocalDomains = localDomains;
                workingData.Ipv6LocalDomainsManager = localDomainsManager;
            }
        }

        /// <summary>
        /// Entries of indexes without a backup are kept first, then each backed-up index adds its
        /// backup, or its current entries when the backup is empty. For example, current entries on
        /// indexes 3 and 5 with a backup for 5 only give 3's current entries followed by 5's
        /// backed-up ones.
        /// </summary>
        private IEnumerable<DefaultRouteInterfaceInfo> RestoreValidInterfaceInfosFromBackup(
            IEnumerable<DefaultRouteInterfaceInfo> interfaceInfos, IEnumerable<int> validInterfaceIndexes)
        {
            var result = new List<DefaultRouteInterfaceInfo>();
            result.AddRange(interfaceInfos.Where(o => !BackupData.Keys.Contains(o.Index)));

            foreach (var index in validInterfaceIndexes.Intersect(BackupData.Keys))
            {
                var backupApplied = false;
                IEnumerable<DefaultRouteInterfaceInfo> backupDataArray;
                if (BackupData.TryGetValue(index, out backupDataArray))
                {
                    backupApplied = backupDataArray.IsNotEmpty();
                    if (backupApplied)
                    {
                        result.AddRange(backupDataArray);
                    }
                }

                if (!backupApplied)
                {
                    result.AddRange(interfaceInfos.Where(o => o.Index == index));
                }
            }

            return result;
        }

        /// <summary>
        /// Null lists are logged as empty rather than failing string.Join.
        /// </summary>
        public void LogLocalDomains()
        {
            if (this.LocalDomains.HasLocalDomains)
            {
                _logger.Info("Received settings for local domains and resolvers, this will have the highest priority");
                _logger.Info("=> DNS Suffixes: " + string.Join(", ",
                                 LocalDomains.Domains ?? Enumerable.Empty<string>()));
                _logger.Info("=> DNS servers (IPv4): " + string.Join(" - ",
                                 LocalDomains.ResolversIpV4 ?? Enumerable.Empty<string>()));
                _logger.Info("=> DNS servers (IPv6): " + string.Join(" - ",
                                 LocalDomains.ResolversIpV6 ?? Enumerable.Empty<string>()));
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// A second call returns at once. With disposing false, only the flag is set. With true,
        /// the timer is stopped and released before every backup is restored and the client type is
        /// set to Local, and the HostInfo check covers disposal before InitializeHostInfo ran.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }

            if (disposing)
            {
                DisposeUpdateInfoTimer();
                RestoreAllNetworkConfig();
                if (HostInfo != null)
                {
                    HostInfo[EDns0LocalOptionType.AvailableDnsClientType] = DnsClientType.Local;
                }
            }

            _disposed = true;
        }

        /// <summary>
        /// Setting the field to null lets Start, Stop and the update handler skip the disposed
        /// timer through their null-conditional calls.
        /// </summary>
        private void DisposeUpdateInfoTimer()
        {
            _hostInfoTimer?.Stop();
            _hostInfoTimer?.Dispose();
            _hostInfoTimer = null;
        }
    }
}
