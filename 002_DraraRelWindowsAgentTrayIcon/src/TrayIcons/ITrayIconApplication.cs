using System;

namespace DraraRel.WindowsAgent.TrayIcon.TrayIcons
{
    /// <summary>
    /// The tray icon with its menu; the context disposes it when the application ends.
    /// </summary>
    public interface ITrayIconApplication : IDisposable
    {
    }
}
