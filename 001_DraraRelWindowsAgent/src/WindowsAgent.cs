/*
 * Hosts the agent as a Windows service or as a console process. OnStart checks the setup and hands
 * the rest to a background thread, which registers, validates with retries, sends the boot sync,
 * wires the components to each other and to events, then starts the proxy, pinger, host manager,
 * updater and synchronizer. Fail-open events move resolution between the upstream and the original
 * servers, and network or local-domain changes trigger a host info update. Every stop path funnels
 * into StopAgent, which runs once per start under a lock, cancels the shared token and tears
 * everything down; _stopped and _cancellation are shared by the start thread and the stop paths.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using DraraRel.WindowsAgent.Clients;
using DraraRel.WindowsAgent.Common.Extensions;
using DraraRel.WindowsAgent.Common.Windows;
using DraraRel.WindowsAgent.Common.WindowsRegistries;
using DraraRel.WindowsAgent.Configurations;
using DraraRel.WindowsAgent.Diagnostics;
using DraraRel.WindowsAgent.Dns;
using DraraRel.WindowsAgent.Dns.Edns0;
using DraraRel.WindowsAgent.Exceptions;
using DraraRel.WindowsAgent.Extensions;
using DraraRel.WindowsAgent.LocalDomains;
using DraraRel.WindowsAgent.Networks.HyperV;
using DraraRel.WindowsAgent.Networks.IpVersions;
using DraraRel.WindowsAgent.Utils;
using DraraRel.WindowsAgent.Windows;
using DraraRel.WindowsAgent.WindowsRegistries;
using log4net;

namespace DraraRel.WindowsAgent
{
    /// <summary>
    /// The service: registers and validates the client, starts the proxy, points the adapters at
    /// it and runs the background jobs; a stop undoes all of it and restores the adapters.
    /// </summary>
    public class WindowsAgent : ServiceBase, IWindowsAgent
    {
        private readonly ILog _logger;
        private readonly IConfiguration _configuration;
        private readonly IWindowsRegistry _windowsRegistry;
        private readonly IEventLogger _eventLogger;
        private readonly IEnvironmentProvider _environmentProvider;
        private readonly IUniqueMachineIdentifier _uniqueMachineIdentifier;
        private readonly IClient _client;
        private readonly IWindowsAgentRegistrator _windowsAgentRegistrator;
        private readonly ILocalHostManager _localHostManager;
        private readonly IDnsServersPinger _dnsServersPinger;
        private readonly IDnsProxy _dnsProxy;
        private readonly IIpVersionDetector _ipVersionDetector;
        private readonly IHyperVManager _hyperVManager;
        private readonly IAutoUpdateRunner _autoUpdateRunner;
        private readonly ILocalDomainsSynchronizer _localDomainsSynchronizer;
        private readonly IDiagnosticsDownloader _diagnosticsDownloader;
        /// <summary>
        /// Serializes StopAgent, which can be reached at the same moment from the service control
        /// thread, the start thread and pool threads.
        /// </summary>
        private readonly object _stopLocker = new object();
        /// <summary>
        /// Set by Enter, Ctrl+C or StopService in console mode; RunAsConsole blocks on it.
        /// </summary>
        private readonly ManualResetEvent _consoleStopped = new ManualResetEvent(false);
        /// <summary>
        /// Created anew by each OnStart, handed to components in Wire and cancelled by StopAgent,
        /// which also ends Validate's retry wait early.
        /// </summary>
        private CancellationTokenSource _cancellation;
        private string _machineId;
        private bool _console;
        /// <summary>
        /// Set by StopAgent, cleared by OnStart; the start thread checks it after each long
        /// blocking step.
        /// </summary>
        private bool _stopped;

        public WindowsAgent(ILog logger, IConfiguration configuration, IWindowsRegistry windowsRegistry, IEventLogger eventLogger,
            IEnvironmentProvider environmentProvider, IUniqueMachineIdentifier uniqueMachineIdentifier, IFailOpenManager failOpenManager,
            IClient client, IWindowsAgentRegistrator windowsAgentRegistrator, ILocalHostManager localHostManager,
            IDnsServersPinger dnsServersPinger, IDnsProxy dnsProxy, IIpVersionDetector ipVersionDetector, IHyperVManager hyperVManager,
            IAutoUpdateRunner autoUpdateRunner, ILocalDomainsSynchronizer localDomainsSynchronizer, IDiagnosticsDownloader diagnosticsDownloader)
        {
            _logger = logger;
            _configuration = configuration;
            _windowsRegistry = windowsRegistry;
            _eventLogger = eventLogger;
            _environmentProvider = environmentProvider;
            _uniqueMachineIdentifier = uniqueMachineIdentifier;
            FailOpenManager = failOpenManager;
            _client = client;
            _windowsAgentRegistrator = windowsAgentRegistrator;
            _localHostManager = localHostManager;
            _dnsServersPinger = dnsServersPinger;
            _dnsProxy = dnsProxy;
            _ipVersionDetector = ipVersionDetector;
            _hyperVManager = hyperVManager;
            _autoUpdateRunner = autoUpdateRunner;
            _localDomainsSynchronizer = localDomainsSynchronizer;
            _diagnosticsDownloader = diagnosticsDownloader;

            // ServiceBase uses this name when registering with the service control manager.
            ServiceName = configuration.ServiceName;
            CanStop = true;
            CanShutdown = true;
            // Without this flag OnSessionChange is never called.
            CanHandleSessionChangeEvent = true;
            AcceptPreshutdown();
        }

        /// <summary>
        /// Computed on first read and reused, so the WMI queries and hashing run once per instance.
        /// </summary>
        public string MachineId => _machineId ??= _uniqueMachineIdentifier.Generate();
        public bool Gdpr { get; set; }
        public bool Validated { get; set; }
        public IFailOpenManager FailOpenManager { get; }

        /// <summary>
        /// Runs the service in this console until Enter or Ctrl+C, or until the agent stops itself.
        /// </summary>
        public void RunAsConsole(string[] args)
        {
            _console = true;
            Console.CancelKeyPress += (sender, e) =>
            {
                // Cancelling the default handler keeps the process alive so OnStop can still
                // restore the adapters.
                e.Cancel = true;
                _consoleStopped.Set();
            };
            // ReadLine blocks, so it runs on a pool thread while the main thread waits on the
            // event.
            Task.Run(() =>
            {
                Console.ReadLine();
                _consoleStopped.Set();
            });

            // OnStart returns at once; the agent starts on its own thread.
            OnStart(args);
            _consoleStopped.WaitOne();
            // If StopService already stopped the agent, this call finds _stopped set and does
            // nothing.
            OnStop();
            // ExitCode keeps its default unless StopService set it from the failing exception.
            _environmentProvider.Exit(ExitCode);
        }

        protected override void OnStart(string[] args)
        {
            // Done first so the StopService call just below can already write to the event log.
            _eventLogger.Initialize(EventLog, ServiceName, "Application");
            _windowsRegistry.SetKeyValue(WindowsRegistryKey.Version, _configuration.Version.ToString());
            _logger.Info($"Starting {ServiceName} {_configuration.Version} ...");

            if (!_client.IsValidSetup)
            {
                StopService(new ClientException("Missing network key, please verify settings."));
                return;
            }

            // Cleared only after the setup check, so a restart in the console can run StopAgent
            // and then start again.
            _stopped = false;
            _cancellation = new CancellationTokenSource();
            _windowsAgentRegistrator.WindowsAgent = this;
            // A background thread lets OnStart return quickly to the service control manager and
            // does not keep the process alive on its own.
            new Thread(StartAgent) { IsBackground = true }.Start();
        }

        private void StartAgent()
        {
            try
            {
                _windowsAgentRegistrator.Register();
                // Registration can block for a long time; a stop arriving meanwhile ends the start
                // here instead of starting components.
                if (_stopped)
                {
                    return;
                }

                _localHostManager.InitializeHostInfo();
                // False means either the client was found invalid and the service is already
                // stopping, or the token was cancelled.
                if (!Validate() || _stopped)
                {
                    return;
                }

                BootSync();
                // Wire runs before any Start so each component already holds its partners and the
                // shared token when it begins.
                Wire();
                // The pinger's clients are built for the detected IP version before the proxy that
                // uses the pinger starts.
                _dnsServersPinger.InitializeClients(_ipVersionDetector.Detect());
                StartHyperVServices();
                _dnsProxy.Start();
                _dnsServersPinger.Start();
                _localHostManager.UpdateHostInfo();
                _localHostManager.Start();
                _localHostManager.UpdateUserInfo(null);
                _autoUpdateRunner.Start();
                _localDomainsSynchronizer.Start();
                if (_windowsRegistry.GetKeyValue(WindowsRegistryKey.RemoteDiagnosticsEnabled).TryTo<bool>())
                {
                    // Not awaited: the start carries on while the diagnostics file downloads.
                    Task.Run(() => _diagnosticsDownloader.DownloadDiagnosticsFileAsync());
                }
                _logger.Info($"{ServiceName} started");
            }
            catch (OperationCanceledException)
            {
                _logger.Info("Returning from start, agent stopped");
            }
            catch (Exception exception)
            {
                StopService(exception);
            }
        }

        /// <summary>
        /// Retries while the API can't be reached; an answer that the client is invalid stops the agent.
        /// </summary>
        private bool Validate()
        {
            // Loops until a definite answer or until StopAgent cancels the token.
            while (!_cancellation.IsCancellationRequested)
            {
                try
                {
                    _logger.Info("Validating registered client ...");
                    var response = Task.Run(async () => await _client.ValidateRegistrationAsync()).Result;
                    if (!response.IsValid)
                    {
                        // Thrown here so the ClientException branch below stops the service
                        // instead of retrying.
                        throw new ClientException("Registered client is invalid, please verify settings.");
                    }

                    _logger.Info("Registered client is valid");
                    Gdpr = response.Gdpr;
                    // These lists are the baseline that LocalDomainsSynchronizer later compares
                    // with each API answer; a null from the API stays null.
                    _localHostManager.LocalDomains.Domains = response.LocalDomains?.ToList();
                    _localHostManager.LocalDomains.ResolversIpV4 = response.LocalResolversIpV4?.ToList();
                    _localHostManager.LocalDomains.ResolversIpV6 = response.LocalResolversIpV6?.ToList();
                    if (response.LegacyVPN.IsNotEmpty())
                    {
                        // Written only when present, so an earlier stored value survives an answer
                        // without one.
                        _windowsRegistry.SetKeyValue(WindowsRegistryKey.IgnoreVpnInterfacesServerValue, response.LegacyVPN);
                    }
                    // The booleans are stored as text, and RemoteDiagnosticsEnabled is read back
                    // with TryTo<bool> in StartAgent.
                    _windowsRegistry.SetKeyValue(WindowsRegistryKey.DiagnosticsSharingEnabled, response.DiagnosticsSharingEnabled.ToString());
                    _windowsRegistry.SetKeyValue(WindowsRegistryKey.RemoteDiagnosticsEnabled, response.RemoteDiagnosticsEnabled.ToString());
                    // OnSessionChange ignores logons and unlocks until this is set.
                    Validated = true;
                    _localHostManager.LogLocalDomains();
                    return true;
                }
                catch (ClientException exception)
                {
                    // Only a ClientException raised in this method reaches here; exceptions from
                    // inside the awaited call surface through Result wrapped in AggregateException
                    // and take the retry branch.
                    StopService(exception);
                    return false;
                }
                catch (Exception exception)
                {
                    _logger.Error($"Error while trying to validate registered client, retrying in {_configuration.DelayBetweenApiRequests} seconds", exception);
                    // The wait is in seconds, so 30 becomes 30000 ms; it returns early when the
                    // token is cancelled, and the loop then exits with false.
                    _cancellation.Token.WaitHandle.WaitOne(_configuration.DelayBetweenApiRequests * 1000);
                }
            }

            return false;
        }

        private void BootSync()
        {
            var gdpr = Task.Run(async () => await _client.SendApiBootSync(Gdpr, MachineId)).Result;
            // With no value from the API, Gdpr and the last-sync time are left as they were.
            if (!gdpr.HasValue)
            {
                return;
            }

            Gdpr = gdpr.Value;
            // The same local time goes into HostInfo and, formatted as "yyyy-MM-dd HH:mm:ss", into
            // the registry.
            var now = DateTime.Now;
            _localHostManager.HostInfo[EDns0LocalOptionType.LastApiSync] = now;
            _windowsRegistry.SetKeyValue(WindowsRegistryKey.LastApiSync, now.ToString("yyyy-MM-dd HH:mm:ss"));
        }

        private void Wire()
        {
            // All three components share one source, so a single Cancel in StopAgent reaches them
            // all.
            _localHostManager.ThreadCancelToken = _cancellation;
            _dnsServersPinger.ThreadCancelToken = _cancellation;
            _dnsProxy.ThreadCancelToken = _cancellation;
            _localHostManager.WindowsAgent = this;
            _localHostManager.DnsProxy = _dnsProxy;
            _dnsServersPinger.WindowsAgent = this;
            _dnsServersPinger.LocalHostManager = _localHostManager;
            _dnsProxy.LocalHostManager = _localHostManager;
            _dnsProxy.DnsServersPinger = _dnsServersPinger;
            _dnsProxy.FailOpenManager = FailOpenManager;
            FailOpenManager.DnsServersPinger = _dnsServersPinger;
            _localDomainsSynchronizer.LocalHostManager = _localHostManager;

            // Unwire removes exactly these handlers; because Wire runs on each start and Unwire on
            // each stop, a restart does not add them twice.
            FailOpenManager.FailOpenSessionRequired += OnFailOpenSessionRequired;
            FailOpenManager.FailOpenSessionExpired += OnFailOpenSessionExpired;
            _dnsServersPinger.PingDnsServersFailed += OnPingDnsServersFailed;
            _localDomainsSynchronizer.ConfigurationChanged += OnHostChanged;
            // NetworkChange events are static, so without Unwire they would keep calling into a
            // stopped agent.
            NetworkChange.NetworkAddressChanged += OnHostChanged;
            NetworkChange.NetworkAvailabilityChanged += OnHostChanged;
        }

        private void Unwire()
        {
            FailOpenManager.FailOpenSessionRequired -= OnFailOpenSessionRequired;
            FailOpenManager.FailOpenSessionExpired -= OnFailOpenSessionExpired;
            _dnsServersPinger.PingDnsServersFailed -= OnPingDnsServersFailed;
            _localDomainsSynchronizer.ConfigurationChanged -= OnHostChanged;
            NetworkChange.NetworkAddressChanged -= OnHostChanged;
            NetworkChange.NetworkAvailabilityChanged -= OnHostChanged;
        }

        private void StartHyperVServices()
        {
            // Started only when the registry enables Hyper-V support and the service is not
            // already active.
            if (_windowsRegistry.GetKeyValue(WindowsRegistryKey.EnableHyperVSupport).TryTo<bool>() && !_hyperVManager.IsServiceActive)
            {
                _hyperVManager.StartService();
            }
        }

        /// <summary>
        /// Too many API or probe failures: resolve through the original servers until the fail-open
        /// manager sees both answer again.
        /// </summary>
        private void OnFailOpenSessionRequired(object sender, EventArgs e)
        {
            _logger.Info("Fail open session started, resolving through the original DNS servers");
            // The pinger is stopped so it does not switch back to upstream servers while the
            // session lasts.
            _dnsServersPinger.Stop();
            _localHostManager.HostInfo[EDns0LocalOptionType.AvailableDnsClientType] = DnsClientType.Local;
            // The fail-open manager now watches for recovery and raises FailOpenSessionExpired.
            FailOpenManager.Start();
        }

        private void OnFailOpenSessionExpired(object sender, EventArgs e)
        {
            _logger.Info("Fail open session expired, resolving through the upstream DNS servers");
            FailOpenManager.Stop();
            // Failures are reset so the next fail-open session needs a new run of failures.
            FailOpenManager.ResetFailures();
            // A forced ping before the pinger restarts gives the proxy fresh server state right
            // away.
            _dnsProxy.PingDnsServersForced();
            _dnsServersPinger.Start();
        }

        private void OnPingDnsServersFailed(object sender, EventArgs e)
        {
            // Only logged; this handler changes no state.
            _logger.Info("No upstream DNS server answered, resolving through the original DNS servers");
        }

        /// <summary>
        /// Changed local domains or a network change: the adapters and local-domain routing are
        /// worked out again.
        /// </summary>
        private void OnHostChanged(object sender, EventArgs e)
        {
            // Runs on a pool thread so the NetworkChange callback or the synchronizer's timer is
            // not blocked; changes in quick succession each start an update.
            Task.Run(() => _localHostManager.UpdateHostInfo(null, null));
        }

        /// <summary>
        /// Logs the cause, records it in the event log, the exit code and the registry Address, and
        /// stops the service (in a console, the process).
        /// </summary>
        public void StopService(Exception exception)
        {
            _logger.Error("Stopping service", exception);
            // A failure to write the event log is logged and does not prevent the stop.
            try
            {
                _eventLogger.WriteEntry(exception.ToMessage(), EventLogEntryType.Error, (int)EventId.Error);
            }
            catch (Exception e)
            {
                _logger.Debug("Failed to write the event log entry", e);
            }

            // Set before stopping, because the service control manager and the console's Exit both
            // read ExitCode afterwards.
            ExitCode = exception.ToExitCode();
            StopAgent(exception.ToAddressStatus());
            if (_console)
            {
                _consoleStopped.Set();
            }
            else
            {
                // Stop runs on a pool thread so the caller, which may be OnStart or the start
                // thread, can return first.
                Task.Run(() => Stop());
            }
        }

        public void RestartService()
        {
            _logger.Info("Restarting service ...");
            if (_console)
            {
                // Adapters are kept pointed at the proxy because OnStart brings the agent back up
                // in this same process.
                StopAgent(AddressStatus.ProcessStopped, false);
                OnStart(new string[0]);
                return;
            }

            // As a service, the whole service stops and is started again through the service
            // control manager; if the wait times out it throws and Start is never reached.
            Task.Run(() =>
            {
                using var service = new ServiceController(ServiceName);
                Stop();
                service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(_configuration.ServiceWaitForStatusTimeout));
                service.Start();
            });
        }

        protected override void OnStop()
        {
            // OnStop, OnShutdown and preshutdown all stop the same way; the _stopped check makes
            // whichever arrives first do the work.
            StopAgent(AddressStatus.ProcessStopped);
        }

        protected override void OnShutdown()
        {
            StopAgent(AddressStatus.ProcessStopped);
        }

        protected override void OnCustomCommand(int command)
        {
            // Reaches this method only because the constructor's AcceptPreshutdown registered for
            // it.
            if (command == (int)ServiceCommand.Preshutdown)
            {
                StopAgent(AddressStatus.ProcessStopped);
            }
        }

        protected override void OnSessionChange(SessionChangeDescription changeDescription)
        {
            _logger.Info($"Session change: {changeDescription.Reason.ToName()} (session {changeDescription.SessionId})");
            // Only logons and unlocks after a successful validation update user info, on a pool
            // thread with that session's id.
            if (Validated && (changeDescription.Reason == SessionChangeReason.SessionLogon || changeDescription.Reason == SessionChangeReason.SessionUnlock))
            {
                Task.Run(() => _localHostManager.UpdateUserInfo(changeDescription.SessionId));
            }
        }

        /// <summary>
        /// A restart in a console keeps the adapters pointed at the proxy for the agent that starts
        /// again in this process; any other stop restores them.
        /// </summary>
        private void StopAgent(string addressStatus, bool restoreAdapters = true)
        {
            lock (_stopLocker)
            {
                // A second stop, or a stop after StopService, returns without touching anything.
                if (_stopped)
                {
                    return;
                }

                _stopped = true;
                _logger.Info($"Stopping {ServiceName} ...");
                // Cancelled first so the start thread's waits and the components' threads end
                // before their parts are stopped.
                _cancellation?.Cancel();
                // Handlers are removed before the components stop, so no event starts a new host
                // update during teardown.
                Unwire();
                _autoUpdateRunner.Stop();
                _localDomainsSynchronizer.Stop();
                FailOpenManager.Stop();
                _dnsServersPinger.Stop();
                _localHostManager.Stop();
                _dnsProxy.Stop();
                if (restoreAdapters)
                {
                    // Disposing the host manager restores the adapters, as the StopAgent summary
                    // describes.
                    _localHostManager.Dispose();
                }
                if (_windowsRegistry.GetKeyValue(WindowsRegistryKey.EnableHyperVSupport).TryTo<bool>() && _hyperVManager.IsServiceActive)
                {
                    _hyperVManager.StopService();
                }
                // Both address keys record the same status string, whether a normal stop or one
                // derived from an exception.
                _windowsRegistry.SetKeyValue(WindowsRegistryKey.Address, addressStatus);
                _windowsRegistry.SetKeyValue(WindowsRegistryKey.AddressIpv6, addressStatus);
                _logger.Info($"{ServiceName} stopped");
            }
        }

        /// <summary>
        /// The service host only sends preshutdown (custom command 15) to services that accept it.
        /// </summary>
        private void AcceptPreshutdown()
        {
            var field = typeof(ServiceBase).GetField("acceptedCommands", BindingFlags.Instance | BindingFlags.NonPublic);
            // When the private field is not found nothing is changed, and preshutdown is never
            // delivered.
            if (field != null)
            {
                // OR keeps the bits already set by CanStop, CanShutdown and
                // CanHandleSessionChangeEvent.
                field.SetValue(this, (int)field.GetValue(this) | (int)ServiceCommand.AcceptPreshutdown);
            }
        }
    }
}
