/*
 * Contract for a cancellable diagnostics run that takes a run context, reports through completion,
 * error and progress events, and must be disposed.
 */
using System;

namespace DraraRel.WindowsAgent.Common.Diagnostics
{
    public interface IDiagnosticsRunner : IDisposable
    {
        event DiagnosticsCompletedEventHandler Completed;
        event DiagnosticsErrorEventHandler Error;
        event DiagnosticsProgressEventHandler Progress;

        int DefaultEstimateTime { get; }
        void Run(DiagnosticsRunContext context);
        void Cancel();
    }
}
