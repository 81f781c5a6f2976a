/*
 * Polls the API on a timer and keeps LocalHostManager.LocalDomains in line with the dashboard.
 * Each tick validates the client, compares domains and both resolver lists ignoring order, and
 * only on a difference overwrites them, logs them and raises ConfigurationChanged.
 * LocalHostManager must be set before Start.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;
using DraraRel.WindowsAgent.Clients;
using DraraRel.WindowsAgent.Common.Extensions;
using DraraRel.WindowsAgent.Configurations;
using log4net;

namespace DraraRel.WindowsAgent.LocalDomains
{
    /// <summary>
    /// Validates the client again every LocalDomainsSyncInterval seconds and, when the dashboard's
    /// local domains or resolvers changed, stores them and raises ConfigurationChanged.
    /// </summary>
    public class LocalDomainsSynchronizer : ILocalDomainsSynchronizer
    {
        private readonly ILog _logger;
        private readonly IClient _client;
        /// <summary>
        /// System.Timers.Timer repeats by default and raises Elapsed on a thread-pool thread;
        /// nulled by Dispose, which the null-conditional calls tolerate.
        /// </summary>
        private Timer _syncTimer;
        private bool _disposed;

        public LocalDomainsSynchronizer(ILog logger, IConfiguration configuration, IClient client)
        {
            _logger = logger;
            _client = client;
            // The setting is in seconds and the timer takes milliseconds, so 300 becomes 300000.
            _syncTimer = new Timer(configuration.LocalDomainsSyncInterval * 1000);
            _syncTimer.Elapsed += SyncProcess;
        }

        public event ConfigurationChangedEventHandler ConfigurationChanged;

        public ILocalHostManager LocalHostManager { get; set; }

        public void Start()
        {
            _syncTimer?.Start();
        }

        public void Stop()
        {
            _syncTimer?.Stop();
        }

        public void SyncProcess(object sender, ElapsedEventArgs e)
        {
            try
            {
                // Blocks the timer thread until the API answers; any failure, including an unset
                // LocalHostManager below, ends in the catch and is logged at Debug.
                var response = Task.Run(async () => await _client.ValidateRegistrationAsync()).Result;
                // A failed or invalid validation leaves the stored lists untouched.
                if (!response.Success || !response.IsValid)
                {
                    _logger.Debug("Local domains sync skipped, client validation failed");
                    return;
                }

                var localDomains = LocalHostManager.LocalDomains;
                // No change, no event: a handler would otherwise rebuild host info on every tick.
                if (SameItems(localDomains.Domains, response.LocalDomains) &&
                    SameItems(localDomains.ResolversIpV4, response.LocalResolversIpV4) &&
                    SameItems(localDomains.ResolversIpV6, response.LocalResolversIpV6))
                {
                    return;
                }

                // All three lists are replaced together, even if only one differs; a null from the
                // API stays null.
                localDomains.Domains = response.LocalDomains?.ToList();
                localDomains.ResolversIpV4 = response.LocalResolversIpV4?.ToList();
                localDomains.ResolversIpV6 = response.LocalResolversIpV6?.ToList();
                LocalHostManager.LogLocalDomains();
                ConfigurationChanged?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception exception)
            {
                _logger.Debug("Failed to sync local domains", exception);
            }
        }

        private static bool SameItems(System.Collections.Generic.IEnumerable<string> current, System.Collections.Generic.IEnumerable<string> received)
        {
            // Both sides are sorted before comparing and null counts as empty, so ["b","a"] equals
            // ["a","b"] and null equals []; repeats must match in number.
            return (current ?? Enumerable.Empty<string>()).OrderBy(o => o).SequenceEqual((received ?? Enumerable.Empty<string>()).OrderBy(o => o));
        }

        public void Dispose()
        {
            // A second Dispose does nothing.
            if (_disposed)
            {
                return;
            }

            Stop();
            _syncTimer?.Dispose();
            _syncTimer = null;
            _disposed = true;
        }
    }
}
