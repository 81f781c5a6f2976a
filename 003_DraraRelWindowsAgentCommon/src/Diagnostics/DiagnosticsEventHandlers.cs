/*
 * Delegate types for the completion, error and progress events of a diagnostics run, each passing
 * the sender and its own event-args type.
 */
namespace DraraRel.WindowsAgent.Common.Diagnostics
{
    public delegate void DiagnosticsCompletedEventHandler(object sender, DiagnosticsCompletedEventArgs e);
    public delegate void DiagnosticsErrorEventHandler(object sender, DiagnosticsErrorEventArgs e);
    public delegate void DiagnosticsProgressEventHandler(object sender, DiagnosticsProgressEventArgs e);
}
