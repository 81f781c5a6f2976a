/*
 * Sends a diagnostics package to a backend upload endpoint over HTTP with WebClient, turning the
 * client's progress and completion callbacks into this type's own events. UploadAsync sends a real
 * file under a client id, while FakeUploadAsync posts a small byte array and ignores every
 * failure, so callers can time a round trip. The constructor sets the TLS protocols on
 * ServicePointManager, which applies to every later connection in the process.
 */
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace DraraRel.WindowsAgent.Common.Diagnostics
{
    public class DiagnosticsUploader : IDiagnosticsUploader
    {
        private const string UPLOAD_ENDPOINT = "/v1/rc_diagnostic_reports/upload";

        public event DiagnosticsUploadCompletedEventHandler Completed;
        public event DiagnosticsUploadErrorEventHandler Error;
        public event DiagnosticsUploadProgressEventHandler Progress;

        private System.Guid FAKE_CLIENT_ID = System.Guid.Empty;

        public DiagnosticsUploader()
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
        }

        public async Task FakeUploadAsync(string baseUrl, byte[] data)
        {
            try
            {
                using (var webClient = new WebClient())
                {
                    var url = $"{baseUrl}{UPLOAD_ENDPOINT}?user_agent_id={FAKE_CLIENT_ID}";

                    webClient.Headers[HttpRequestHeader.CacheControl] = "no-cache";

                    // Only the elapsed time matters to callers; the response is discarded and any
                    // exception is swallowed by the empty catch, so a failed request still
                    // completes.
                    await webClient.UploadDataTaskAsync(url, data);
                }
            }
            catch
            {
            }
        }

        public async Task UploadAsync(string baseUrl, string clientId, string filePath, CancellationTokenSource cancellationToken = null)
        {
            using (var webClient = new WebClient())
            {
                var url = $"{baseUrl}{UPLOAD_ENDPOINT}?user_agent_id={clientId}";

                webClient.UploadProgressChanged += (sender, e) =>
                {
                    Progress?.Invoke(this, new DiagnosticsUploadProgressEventArgs(e.BytesSent, e.TotalBytesToSend, e.ProgressPercentage));

                    // Cancellation is checked only when progress arrives, so a token cancelled
                    // between callbacks takes effect at the next one.
                    if (cancellationToken != null && cancellationToken.IsCancellationRequested)
                    {
                        webClient.CancelAsync();
                    }
                };

                webClient.UploadFileCompleted += (sender, e) =>
                {
                    var status = DiagnosticsStatus.Success;

                    // A cancelled upload also carries an error, so the cancelled flag is checked
                    // first; Error is raised before Completed.
                    if (e.Cancelled)
                    {
                        status = DiagnosticsStatus.Cancel;
                    }
                    else if (e.Error != null)
                    {
                        Error?.Invoke(this, new DiagnosticsUploadErrorEventArgs(e.Error));
                        status = DiagnosticsStatus.Error;
                    }

                    Completed?.Invoke(this, new DiagnosticsUploadCompletedEventArgs(status));
                };

                await webClient.UploadFileTaskAsync(url, filePath);
            }
        }
    }
}
