namespace DraraRel.WindowsAgent.TrayIcon.Forms
{
    /// <summary>
    /// The Run Diagnostics window; closing only hides it, DisposeForm ends it.
    /// </summary>
    public interface IDiagnosticsForm
    {
        void DisposeForm();
    }
}
