namespace DraraRel.WindowsAgent.TrayIcon
{
    /// <summary>
    /// Starts the tray application's message loop.
    /// </summary>
    public interface IApplicationRunner
    {
        void Start();
    }
}
