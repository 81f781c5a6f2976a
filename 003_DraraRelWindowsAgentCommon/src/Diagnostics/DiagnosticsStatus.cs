/*
 * Outcome of a diagnostics run; values start at 1, so zero is no defined status.
 */
namespace DraraRel.WindowsAgent.Common.Diagnostics
{
    public enum DiagnosticsStatus
    {
        Success = 1,
        Cancel = 2,
        Error = 3
    }
}
