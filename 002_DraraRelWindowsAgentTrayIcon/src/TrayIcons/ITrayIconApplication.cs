using System;
using DraraRel.WindowsAgent.Common.TrayIcons;

namespace DraraRel.WindowsAgent.TrayIcon.TrayIcons
{
    public interface ITrayIconApplication : IDisposable
    {
        TrayIconStatus Status { get; }
    }
}
