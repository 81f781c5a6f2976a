/*
 * Contract for sending diagnostics to a base URL. UploadAsync sends a file for a client ID and
 * takes a CancellationTokenSource, while FakeUploadAsync takes raw bytes instead. Results are also
 * raised as events.
 */
using System.Threading;
using System.Threading.Tasks;

namespace DraraRel.WindowsAgent.Common.Diagnostics
{
    public interface IDiagnosticsUploader
    {
        event DiagnosticsUploadCompletedEventHandler Completed;
        event DiagnosticsUploadErrorEventHandler Error;
        event DiagnosticsUploadProgressEventHandler Progress;

        Task FakeUploadAsync(string baseUrl, byte[] data);
        Task UploadAsync(string baseUrl, string clientId, string filePath, CancellationTokenSource cancellationToken);
    }
}
