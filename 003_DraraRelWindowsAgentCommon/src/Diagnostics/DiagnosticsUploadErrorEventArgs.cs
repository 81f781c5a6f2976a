/*
 * Wraps the exception a failed file upload reported; raised before the upload's Completed event.
 */
using System;

namespace DraraRel.WindowsAgent.Common.Diagnostics
{
    public class DiagnosticsUploadErrorEventArgs : EventArgs
    {
        public DiagnosticsUploadErrorEventArgs(Exception error)
        {
            Error = error;
        }

        public Exception Error { get; }
    }
}
