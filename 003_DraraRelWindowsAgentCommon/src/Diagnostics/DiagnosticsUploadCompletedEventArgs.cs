/*
 * Status of one file upload, Success, Cancel or Error, raised with the uploader's Completed event.
 */
using System;

namespace DraraRel.WindowsAgent.Common.Diagnostics
{
    public class DiagnosticsUploadCompletedEventArgs : EventArgs
    {
        public DiagnosticsUploadCompletedEventArgs(DiagnosticsStatus status)
        {
            Status = status;
        }

        public DiagnosticsStatus Status { get; }
    }
}
