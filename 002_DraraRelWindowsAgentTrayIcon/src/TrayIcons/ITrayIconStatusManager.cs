/*
 * Declares setting a default TrayIconStatus and looking up each status's title and Icon.
 */
using System.Drawing;
using DraraRel.WindowsAgent.Common.TrayIcons;

namespace DraraRel.WindowsAgent.TrayIcon.TrayIcons
{
    public interface ITrayIconStatusManager
    {
        void SetDefaultStatus(TrayIconStatus status);

        string ResolveStatusTitle(TrayIconStatus status);

        Icon ResolveStatusIcon(TrayIconStatus status);
    }
}
