/*
 * Upload progress forwarded from the web client: bytes sent, total bytes and percentage, which the
 * runner scales into its own progress and time estimate.
 */
using System;

namespace DraraRel.WindowsAgent.Common.Diagnostics
{
    public class DiagnosticsUploadProgressEventArgs : EventArgs
    {
        public DiagnosticsUploadProgressEventArgs(long bytesSent, long totalBytesToSend, int percentage)
        {
            BytesSent = bytesSent;
            TotalBytesToSend = totalBytesToSend;
            Percentage = percentage;
        }

        public long BytesSent { get; }

        public long TotalBytesToSend { get; }

        public int Percentage { get; }
    }
}
