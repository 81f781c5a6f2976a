/*
 * Declares one read-only Enabled flag that implementers report.
 */
namespace DraraRel.WindowsAgent.TrayIcon.TrayIcons
{
    public interface ITrayIconChecker
    {
        bool Enabled { get; }
    }
}
