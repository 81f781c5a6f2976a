/*
 * Tries to fetch and verify the diagnostics file through the client, repeating until the call
 * returns a non-empty result or the configured retry count is used up, then logs the outcome.
 * Exceptions from the client are swallowed and count as a failed attempt. No delay is made between
 * attempts.
 */
using System.Threading.Tasks;
using DraraRel.WindowsAgent.Clients;
using DraraRel.WindowsAgent.Common.Extensions;
using log4net;
using DraraRel.WindowsAgent.Configurations;

namespace DraraRel.WindowsAgent.Diagnostics
{
    public class DiagnosticsDownloader : IDiagnosticsDownloader
    {
        private readonly ILog _logger;
        private readonly IConfiguration _configuration;
        private readonly IClient _client;

        public DiagnosticsDownloader(ILog logger,
            IConfiguration configuration,
            IClient client)
        {
            _logger = logger;
            _configuration = configuration;
            _client = client;
        }

        public async Task DownloadDiagnosticsFileAsync()
        {
            var counter = 1;
            var success = false;

            // A do-while, so one attempt is made even when the configured retry count is zero or
            // less. With 3 retries, counter goes 1, 2, 3, then reaches 4 and the loop ends.
            do
            {
                _logger.Info(
                    $"Trying to download diagnostics file, retry {counter} of {_configuration.DownloadDiagnosticsFileRetries} ...");

                try
                {
                    success = (await _client.DownloadAndVerifyDiagnosticsFileAsync(
                                    _configuration.DiagnosticsFileUrl,
                                    _configuration.DiagnosticsFileName)).IsNotEmpty();
                }
                catch
                {
                    // ignored
                }

                counter++;
            } while (!success && counter <= _configuration.DownloadDiagnosticsFileRetries);

            if (success)
            {
                _logger.Info("Diagnostics file downloaded successfully");
            }
            else
            {
                _logger.Error("Failed to downloaded diagnostics file");
            }
        }
    }
}
