/*
 * Counts API request failures and DNS ping failures reported by callers, and raises
 * FailOpenSessionRequired when either count reaches its configured limit. Whether the mechanism is
 * enabled comes from a registry value if one is set, otherwise from configuration. After Start, a
 * repeating timer checks the API through Client and then DNS reachability through
 * DnsServersPinger, and raises FailOpenSessionExpired when both succeed. Failures are counted only
 * while enabled and not running, and counters return to zero only through the Reset methods.
 * Client and DnsServersPinger are assigned from outside and are used only from the timer callback.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;
using DraraRel.WindowsAgent.Api.Contracts.Responses;
using DraraRel.WindowsAgent.Common.Extensions;
using DraraRel.WindowsAgent.Common.WindowsRegistries;
using DraraRel.WindowsAgent.Configurations;
using DraraRel.WindowsAgent.Dns;
using log4net;

namespace DraraRel.WindowsAgent.Clients
{
    public class FailOpenManager : IFailOpenManager, IDisposable
    {
        /// <summary>
        /// Raised on the timer thread when both the API check and the DNS check succeed during a
        /// running session.
        /// </summary>
        public event FailOpenSessionExpiredEventHandler FailOpenSessionExpired;
        /// <summary>
        /// Raised on each reported failure that leaves either counter at or above its limit while
        /// not running.
        /// </summary>
        public event FailOpenSessionRequiredEventHandler FailOpenSessionRequired;

        private readonly ILog _logger;
        private readonly IConfiguration _configuration;
        private readonly IWindowsRegistry _windowsRegistry;

        private bool _disposed;
        private Timer _failOpenTimer;
        private int _apiFailuresCounter;
        private int _dnsPingFailuresCounter;
        /// <summary>
        /// True from a Start that found a timer until the next Stop; while it is true, reported
        /// failures are ignored.
        /// </summary>
        private bool _running;

        public FailOpenManager(ILog logger, IConfiguration configuration, IWindowsRegistry windowsRegistry)
        {
            _logger = logger;
            _configuration = configuration;
            _windowsRegistry = windowsRegistry;

            // A non-empty registry value takes precedence over the configured FailOpenEnabled
            // setting.
            string failOpenEnabled = _windowsRegistry.GetKeyValue("FailOpenEnabled", false);
            Enabled = failOpenEnabled.IsEmpty()
                ? _configuration.FailOpenEnabled
                : failOpenEnabled.TryTo<bool>();
            // The interval is configured in seconds, so a value of 30 gives 30000 ms; the timer
            // fires repeatedly until it is stopped.
            _failOpenTimer = new Timer(_configuration.FailOpenInterval * 1000);
            _failOpenTimer.Elapsed += CheckAvailability;
        }

        public bool Enabled { get; }
        public int ApiFailuresCounter => _apiFailuresCounter;
        public int DnsPingFailuresCounter => _dnsPingFailuresCounter;
        public IClient Client { get; set; }
        public IDnsServersPinger DnsServersPinger { get; set; }

        public bool Running => _running;

        public void Stop()
        {
            _failOpenTimer?.Stop();
            _running = false;
        }

        public void Start()
        {
            if (Enabled)
            {
                _failOpenTimer?.Start();
                // After Dispose the timer is null, so Start leaves the manager not running.
                _running = _failOpenTimer != null;
            }
        }

        private async void CheckAvailability(object sender, ElapsedEventArgs e)
        {
            // The && operator short-circuits, so the DNS servers are pinged only when the API
            // check succeeds.
            if (await IsApiAvailable() && IsDnsAvailable())
            {
                _logger.Debug($"Fail open mode session has expired");
                FailOpenSessionExpired?.Invoke(this, EventArgs.Empty);
            }
            else
            {
                _logger.Debug($"Check availability has failed, continue fail open mode session ...");
            }
        }

        private async Task<bool> IsApiAvailable()
        {
            bool isAvailable = false;
            try
            {
                _logger.Debug($"Checking API availability ...");
                // Any exception, including one from a null Client, is caught below and counts as
                // unavailable.
                ValidateClientResponse result = await Client.ValidateRegistrationAsync();
                isAvailable = result.IsValid;
                _logger.Debug($"API is available ...");
            }
            catch (Exception e)
            {
                _logger.Debug($"Failed API availability check", e);
            }

            return isAvailable;
        }

        private bool IsDnsAvailable()
        {
            bool result = false;
            try
            {
                _logger.Debug($"Checking DNS availability ...");
                DnsServersPinger.PingDnsServersReachability(false, false);
                // Flattens the endpoints of every client and returns true if any one of them is
                // reachable; an empty collection gives false.
                result = DnsServersPinger.Clients.SelectMany(o => o.Value).Any(o => o.Reachable);
                _logger.Debug($"DNS is available ...");
            }
            catch (Exception e)
            {
                _logger.Debug($"Failed DNS availability check", e);
            }

            return result;
        }

        public void ApiRequestFailed()
        {
            IncrementFailuresCounter(() => { _apiFailuresCounter++; });
        }

        public void DnsPingFailed()
        {
            IncrementFailuresCounter(() => { _dnsPingFailuresCounter++; });
        }

        private void IncrementFailuresCounter(Action action)
        {
            // Failures are not counted while disabled or while a session is running, so the
            // counters stop growing during fail open mode.
            if (Enabled && !_running)
            {
                action.Invoke();
                OnFailuresCounterChanged();
            }
        }

        private void OnFailuresCounterChanged()
        {
            if (!Enabled)
            {
                return;
            }

            // Example: with ApiRequestFailuresLimit set to 3, the third reported API failure gives
            // 3 >= 3 and raises the event. Nothing here resets the counters, so every further
            // failure raises the event again until Start or a Reset method is called.
            bool apiFailuresLimitReached = _apiFailuresCounter >= _configuration.ApiRequestFailuresLimit;
            bool dnsPingFailuresLimitReached = _dnsPingFailuresCounter >= _configuration.ResolveFailuresLimit;

            if (apiFailuresLimitReached)
            {
                _logger.Debug($"Fail open mode required due to reached API request failures counter");
            }

            if (dnsPingFailuresLimitReached)
            {
                _logger.Debug($"Fail open mode required due to reached DNS ping failures counter");
            }

            // Reaching both limits at once still raises only a single event.
            if (apiFailuresLimitReached || dnsPingFailuresLimitReached)
            {
                FailOpenSessionRequired?.Invoke(this, EventArgs.Empty);
            }
        }

        public void ResetFailures()
        {
            ResetApiFailures();
            ResetDnsPingFailures();
        }

        public void ResetApiFailures()
        {
            _apiFailuresCounter = 0;
        }

        public void ResetDnsPingFailures()
        {
            _dnsPingFailuresCounter = 0;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Repeated calls to Dispose have no further effect.
            if (_disposed)
            {
                return;
            }

            if (disposing)
            {
                // Stop runs first so that _running is cleared along with halting the timer;
                // nulling the timer afterwards keeps any later Start from running.
                Stop();
                _failOpenTimer?.Dispose();
                _failOpenTimer = null;
            }

            _disposed = true;
        }
    }
}
