/*
 * Event data raised with Error: a message naming the failed step, that step's state, and the
 * exception behind it.
 */
using System;

namespace DraraRel.WindowsAgent.Common.Diagnostics
{
    public class DiagnosticsErrorEventArgs : EventArgs
    {
        public DiagnosticsErrorEventArgs(string message, DiagnosticsState state, Exception error)
        {
            Message = message;
            State = state;
            Error = error;
        }

        public string Message { get; }

        public DiagnosticsState State { get; }

        public Exception Error { get; }
    }
}
