/*
 * Runs a periodic update check on a timer. Each tick asks the client whether an update is
 * required, has it download and verify the package, checks the file's signer, and only then
 * launches a silent msiexec install. A lock taken with TryEnter lets one tick run at a time, and
 * Start, Stop and Dispose only drive the timer.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Timers;
using DraraRel.WindowsAgent.Common.Extensions;
using DraraRel.WindowsAgent.Common.Utils;
using DraraRel.WindowsAgent.Configurations;
using DraraRel.WindowsAgent.Security;
using log4net;

namespace DraraRel.WindowsAgent.Clients
{
    /// <summary>
    /// Every AutoUpdateInterval seconds asks the API for an update; a package whose PGP-signed
    /// checksum and Authenticode signer both verify is installed silently with msiexec.
    /// </summary>
    public class AutoUpdateRunner : IAutoUpdateRunner
    {
        private readonly ILog _logger;
        private readonly IClient _client;
        private readonly ICertificateValidator _certificateValidator;
        private readonly IProcessExecuter _processExecuter;
        private readonly object _locker = new object();
        private Timer _autoUpdateTimer;
        private bool _disposed;

        public AutoUpdateRunner(ILog logger, IConfiguration configuration, IClient client, ICertificateValidator certificateValidator,
            IProcessExecuter processExecuter)
        {
            _logger = logger;
            _client = client;
            _certificateValidator = certificateValidator;
            _processExecuter = processExecuter;
            // AutoUpdateInterval is in seconds, so 3600 gives 3,600,000 ms; a zero or negative
            // setting makes the Timer constructor throw.
            _autoUpdateTimer = new Timer(configuration.AutoUpdateInterval * 1000);
            _autoUpdateTimer.Elapsed += AutoUpdateProcess;
        }

        public void Start()
        {
            _autoUpdateTimer?.Start();
        }

        public void Stop()
        {
            _autoUpdateTimer?.Stop();
        }

        /// <summary>
        /// Each tick runs on a thread-pool thread. A tick that arrives while the previous one still
        /// holds the lock returns at once instead of queueing, so a slow download never stacks
        /// installs.
        /// </summary>
        public void AutoUpdateProcess(object sender, ElapsedEventArgs e)
        {
            if (!System.Threading.Monitor.TryEnter(_locker))
            {
                return;
            }

            try
            {
                // The async client calls are blocked on with Result, so a fault surfaces as an
                // AggregateException and is logged by the catch below.
                var updateInfo = Task.Run(async () => await _client.GetAutoUpdateCheckAsync()).Result;
                if (updateInfo == null || !updateInfo.IsUpdateRequired)
                {
                    return;
                }

                var filePath = Task.Run(async () => await _client.DownloadAndVerifyUpdateFileAsync(updateInfo)).Result;
                if (filePath.IsEmpty() || !_certificateValidator.Verify(filePath))
                {
                    _logger.Error("Update package could not be verified, not installing it");
                    return;
                }

                _logger.Info($"Installing update '{filePath}' ...");
                _processExecuter.Execute(new ProcessStartInfo
                {
                    FileName = "msiexec.exe",
                    Arguments = $"/i \"{filePath}\" /qn",
                    CreateNoWindow = true,
                    UseShellExecute = false
                }, true);
            }
            catch (Exception exception)
            {
                _logger.Error("Auto update failed", exception);
            }
            finally
            {
                // Exit is reached only after a successful TryEnter, because the early return comes
                // before the try.
                System.Threading.Monitor.Exit(_locker);
            }
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            Stop();
            _autoUpdateTimer?.Dispose();
            _autoUpdateTimer = null;
            _disposed = true;
        }
    }
}
