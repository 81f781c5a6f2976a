namespace DraraRel.WindowsAgent.TrayIcon.TrayIcons
{
    /// <summary>
    /// The tray's application context, run by the WinForms message loop.
    /// </summary>
    public interface ITrayIconContext
    {
        ITrayIconApplication Application { get; }
    }
}
