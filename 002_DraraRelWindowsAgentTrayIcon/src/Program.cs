/*
 * Main registers components in a Unity container, turns on visual styles and starts the resolved
 * runner, and shows any exception's message in an error box. The runner opens a named mutex built
 * from the assembly name. The tray context's message loop runs only when this instance created
 * that mutex and the checker is enabled. The context is disposed in either case.
 */
using System;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using DraraRel.WindowsAgent.TrayIcon.Configurations;
using DraraRel.WindowsAgent.TrayIcon.TrayIcons;
using Unity;

namespace DraraRel.WindowsAgent.TrayIcon
{
  public class ApplicationRunner : IApplicationRunner
  {
    private readonly ITrayIconChecker _trayIconChecker;
    private readonly ITrayIconContext _trayIconContext;

    public ApplicationRunner(
      ITrayIconChecker trayIconChecker,
      ITrayIconContext trayIconContext)
    {
      _trayIconChecker = trayIconChecker;
      _trayIconContext = trayIconContext;
    }

    public void Start()
    {
      string name = Assembly.GetExecutingAssembly().GetName().Name;
      using (var mutex = new Mutex(false, name, out bool createdNew))
      using ((ApplicationContext)_trayIconContext)
      {
        if (createdNew && _trayIconChecker.Enabled)
          Application.Run((ApplicationContext)_trayIconContext);
      }
    }
  }

  public class Program
  {
    [STAThread]
    public static void Main()
    {

      try
      {
        var container = UnityConfig.RegisterComponents();

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        container.Resolve<IApplicationRunner>().Start();
      }
      catch (Exception ex)
      {
        MessageBox.Show(ex.Message, "Error");
      }
    }
  }
}
