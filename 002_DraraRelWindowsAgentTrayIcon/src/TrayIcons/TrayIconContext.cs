/*
 * Wraps the tray application in a WinForms ApplicationContext so Application.Run can host it
 * without a main form. Disposing the context disposes the tray application once, guarded by a
 * flag, before base disposal.
 */
using System.Windows.Forms;

// ******** External application using Windows Forms and WPF **************************
// *************************************************************************************
namespace DraraRel.WindowsAgent.TrayIcon.TrayIcons
{
  public class TrayIconContext : ApplicationContext, ITrayIconContext
  {
    private bool _disposed;

    public TrayIconContext(ITrayIconApplication trayIconApplication)
    {
      Application = trayIconApplication;
    }

    public ITrayIconApplication Application { get; }

    protected override void Dispose(bool disposing)
    {
      if (_disposed)
        return;

      if (disposing) Application?.Dispose();

      _disposed = true;

      base.Dispose(disposing);
    }
  }
}
