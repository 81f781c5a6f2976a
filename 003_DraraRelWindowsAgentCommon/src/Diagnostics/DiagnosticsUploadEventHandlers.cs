/*
 * Delegate types for the completion, error and progress events of a diagnostics upload, parallel
 * to those used for the run itself.
 */
namespace DraraRel.WindowsAgent.Common.Diagnostics
{
    public delegate void DiagnosticsUploadCompletedEventHandler(object sender, DiagnosticsUploadCompletedEventArgs e);
    public delegate void DiagnosticsUploadErrorEventHandler(object sender, DiagnosticsUploadErrorEventArgs e);
    public delegate void DiagnosticsUploadProgressEventHandler(object sender, DiagnosticsUploadProgressEventArgs e);
}
