/*
 * Application context that creates the tray icon, which starts polling at once, and disposes it
 * with the context; the flag makes repeat Dispose calls no-ops before the base dispose runs.
 */
namespace DraraRel.WindowsAgent.TrayIcon
{
    public class TrayIconContext : System.Windows.Forms.ApplicationContext
    {
        private bool disposed = false;

        private TrayIcon trayIcon;

        public TrayIconContext()
        {
            this.trayIcon = new TrayIcon();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposed)
            {
                return;
            }

            if (disposing)
            {
                trayIcon?.Dispose();
            }

            disposed = true;
            base.Dispose(disposing);
        }
    }
}
