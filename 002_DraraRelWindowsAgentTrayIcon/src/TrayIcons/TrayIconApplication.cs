/*
 * Shows the agent's state in the Windows notification area. Its context menu lists status,
 * version, hostname and last API sync, and offers local domains, diagnostics, the logs folder and,
 * when allowed, exit. The constructor builds the icon and menu, a hidden WPF window used to reach
 * the UI thread, and a polling timer, then runs the first poll straight away. Each poll asks the
 * DNS server resolver for status and then updates the icon and labels on the UI thread. Dispose
 * stops the timer and releases the menu items, icon and diagnostics form.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Forms;
using System.Xml.Linq;
using DraraRel.WindowsAgent.Common.Extensions;
using DraraRel.WindowsAgent.Common.TrayIcons;
using DraraRel.WindowsAgent.Common.Utils;
using DraraRel.WindowsAgent.Common.Windows;
using DraraRel.WindowsAgent.TrayIcon.Configurations;
using DraraRel.WindowsAgent.TrayIcon.Dns;
using DraraRel.WindowsAgent.TrayIcon.Extensions;
using DraraRel.WindowsAgent.TrayIcon.Forms;
using Timer = System.Timers.Timer;

// ******** External application using Windows Forms and WPF **************************
// *************************************************************************************
namespace DraraRel.WindowsAgent.TrayIcon.TrayIcons
{
  public class TrayIconApplication : ITrayIconApplication, IDisposable
  {

    private readonly IConfiguration _configuration;

    private readonly ITrayIconChecker _trayIconChecker;

    private readonly ITrayIconContextMenu _trayIconContextMenu;

    private readonly IDnsServerResolver _dnsServerResolver;

    private readonly ITrayIconStatusManager _trayIconStatusManager;

    private readonly IEnvironmentProvider _environmentProvider;

    private readonly IFileManager _fileManager;

    private readonly IDiagnosticsForm _diagnosticsForm;

    private bool _disposed;

    /// <summary>
    /// System.Timers.Timer raises Elapsed on a thread-pool thread, which is why every icon and menu
    /// change made from UpdateInfo goes through RunInUIThread on _window.
    /// </summary>
    private Timer _updateInfoTimer;

    private NotifyIcon _notifyIcon;

    /// <summary>
    /// Hidden WPF window created at startup; here it only serves as the target of RunInUIThread for
    /// work that must reach the UI.
    /// </summary>
    private Window _window;

    private ToolStripMenuItem _viewLocalDomainsMenuItem;

    private ToolStripMenuItem _exitMenuItem;

    private ToolStripMenuItem _statusMenuItem;

    private ToolStripMenuItem _agentVersionMenuItem;

    private ToolStripMenuItem _hostnameMenuItem;

    private ToolStripMenuItem _lastApiSyncMenuItem;

    private ToolStripMenuItem _openLogsFolderMenuItem;

    private ToolStripMenuItem _runDiagnosticsMenuItem;

    public TrayIconApplication(
      IConfiguration configuration,
      ITrayIconChecker trayIconChecker,
      ITrayIconContextMenu trayIconContextMenu,
      IDnsServerResolver dnsServerResolver,
      ITrayIconStatusManager trayIconStatusManager,
      IEnvironmentProvider environmentProvider,
      IFileManager fileManager,
      IDiagnosticsForm diagnosticsForm)
    {
      _configuration = configuration;
      _trayIconChecker = trayIconChecker;
      _trayIconContextMenu = trayIconContextMenu;
      _dnsServerResolver = dnsServerResolver;
      _trayIconStatusManager = trayIconStatusManager;
      _environmentProvider = environmentProvider;
      _fileManager = fileManager;
      _diagnosticsForm = diagnosticsForm;

      Initialize();
    }

    /// <summary>
    /// Replaced with a new object at each poll; ViewLocalDomainsMenuItemClick also writes its
    /// ErrorCode, so whichever runs last wins until the next poll.
    /// </summary>
    public TrayIconStatus Status { get; private set; }

    // ** Initializers ***************************************

    private void Initialize()
    {
      SetupNotifyIcon();
      SetupWindow();
      SetupUpdateInfoTimer();

      Status = new TrayIconStatus();
      // Runs the first poll now rather than after one interval; that call is also what starts the
      // timer for the first time.
      UpdateInfo(null, null);
    }

    private void SetupNotifyIcon()
    {
      // The icon stays red, with the configured full name as tooltip, until the first poll sets a
      // status icon.
      _notifyIcon = new NotifyIcon(new System.ComponentModel.Container())
      {
        Visible = true,
        Icon = Properties.Resources.IconRed,
        Text = _configuration.TrayIconFullName,
        ContextMenuStrip = new ContextMenuStrip()
      };

      BuildTrayIconMenu();

      _notifyIcon.MouseUp += IconClickHandler;
      _notifyIcon.ContextMenuStrip.Opening += MenuOpeningHandler;
    }

    private void SetupWindow()
    {
      _window = new Window();
      _window.Hide();
    }

    private void SetupUpdateInfoTimer()
    {
      // The interval is configured in seconds: 30 gives 30000 ms. A value of zero or less makes
      // the Timer constructor throw. The timer is not started here.
      _updateInfoTimer = new Timer(_configuration.UpdateStatusInterval * 1000);
      _updateInfoTimer.Elapsed += UpdateInfo;
    }

    private void IconClickHandler(object sender, MouseEventArgs e)
    {
      if (e.Button != MouseButtons.Left)
        return;

      // NotifyIcon opens its menu only on right-click, so a left-click calls the non-public
      // ShowContextMenu by reflection to show the same menu.
      typeof(NotifyIcon)
        .GetMethod("ShowContextMenu", BindingFlags.Instance | BindingFlags.NonPublic)
        .Invoke(_notifyIcon, null);
    }

    private void MenuOpeningHandler(object sender, CancelEventArgs e)
    {
      e.Cancel = false;

      // Rebuilds the menu if its items were removed, so opening never shows an empty strip.
      if (_notifyIcon.ContextMenuStrip.Items.Count == 0)
        BuildTrayIconMenu();
    }

    private void BuildTrayIconMenu()
    {
      // This guard makes the build idempotent: items are added only to an empty strip, so calls
      // from setup and from MenuOpeningHandler cannot duplicate them.
      if (_notifyIcon.ContextMenuStrip.Items.Count != 0) return;

      // The first four items are disabled labels; their text here is a placeholder that
      // UpdateMenuLabels replaces after each poll.
      _statusMenuItem = _trayIconContextMenu.ToolStripMenuItemWithHandler(
        string.Format(Properties.Resources.StatusTitle, Properties.Resources.StatusInitialText),
        Properties.Resources.StatusTooltip);
      _statusMenuItem.Enabled = false;
      _notifyIcon.ContextMenuStrip.Items.Add(_statusMenuItem);

      _agentVersionMenuItem = _trayIconContextMenu.ToolStripMenuItemWithHandler(
        string.Format(Properties.Resources.VersionTitle, string.Empty),
        Properties.Resources.VersionTooltip);
      _agentVersionMenuItem.Enabled = false;
      _notifyIcon.ContextMenuStrip.Items.Add(_agentVersionMenuItem);

      _hostnameMenuItem = _trayIconContextMenu.ToolStripMenuItemWithHandler(
        string.Format(Properties.Resources.HostnameTitle, string.Empty),
        Properties.Resources.HostnameTooltip);
      _hostnameMenuItem.Enabled = false;
      _notifyIcon.ContextMenuStrip.Items.Add(_hostnameMenuItem);

      _lastApiSyncMenuItem = _trayIconContextMenu.ToolStripMenuItemWithHandler(
        string.Format(Properties.Resources.LastApiSyncTitle, string.Empty),
        Properties.Resources.LastApiSyncTooltip);
      _lastApiSyncMenuItem.Enabled = false;
      _notifyIcon.ContextMenuStrip.Items.Add(_lastApiSyncMenuItem);

      _notifyIcon.ContextMenuStrip.Items.Add(new ToolStripSeparator());

      _viewLocalDomainsMenuItem = _trayIconContextMenu.ToolStripMenuItemWithHandler(
        Properties.Resources.ViewLocalDomainsTitle,
        Properties.Resources.ViewLocalDomainsTooltip,
        ViewLocalDomainsMenuItemClick);
      _notifyIcon.ContextMenuStrip.Items.Add(_viewLocalDomainsMenuItem);

      _notifyIcon.ContextMenuStrip.Items.Add(new ToolStripSeparator());

      _runDiagnosticsMenuItem = _trayIconContextMenu.ToolStripMenuItemWithHandler(
        Properties.Resources.RunDiagnosticsTitle,
        Properties.Resources.RunDiagnosticsTooltip,
        RunDiagnosticsMenuItemClick);
      _notifyIcon.ContextMenuStrip.Items.Add(_runDiagnosticsMenuItem);

      _openLogsFolderMenuItem = _trayIconContextMenu.ToolStripMenuItemWithHandler(
        Properties.Resources.OpenLogsFolderTitle,
        Properties.Resources.OpenLogsFolderTooltip,
        OpenLogsFolderMenuItemClick);
      _notifyIcon.ContextMenuStrip.Items.Add(_openLogsFolderMenuItem);

      // The exit item is always created, because UpdateInfo clicks it when the checker reports
      // disabled, but it is put in the menu only when ManualExitEnabled is true.
      _exitMenuItem = _trayIconContextMenu.ToolStripMenuItemWithHandler(
        Properties.Resources.ExitTitle,
        string.Format(Properties.Resources.ExitTooltip, _configuration.TrayIconFullName),
        ExitMenuItemClick);
      if (_configuration.ManualExitEnabled)
        _notifyIcon.ContextMenuStrip.Items.Add(_exitMenuItem);
    }

    private void ExitMenuItemClick(object sender, EventArgs e)
    {
      System.Windows.Forms.Application.Exit();
    }

    /// <summary>
    /// Asks the resolver for the local domains and records its error code on Status. It then shows
    /// the domains one per line, or an agent-not-running error when IsNotEmpty is false for the
    /// result.
    /// </summary>
    private async void ViewLocalDomainsMenuItemClick(object sender, EventArgs e)
    {
      var domainsResult = await _dnsServerResolver.ResolveLocalDomainsAsync();
      Status.ErrorCode = (TrayIconStatusCode)domainsResult.ErrorCode;

      if (domainsResult.ResultValue.IsNotEmpty())
      {
        _window.RunInUIThread(() => System.Windows.Forms.MessageBox.Show(
          string.Join(_environmentProvider.NewLine, domainsResult.ResultValue),
          Properties.Resources.ViewLocalDomainsDialogBoxTitle));
      }
      else
      {
        _window.RunInUIThread(() => System.Windows.Forms.MessageBox.Show(
          Properties.Resources.AgentNotRunning,
          Properties.Resources.Error,
          MessageBoxButtons.OK,
          MessageBoxIcon.Error));
      }
    }

    /// <summary>
    /// Finds the log file from the service's config and opens its folder; nothing opens when no log
    /// path is found.
    /// </summary>
    private async void OpenLogsFolderMenuItemClick(object sender, EventArgs e)
    {
      var logFile = await GetLogFileName();
      if (logFile.IsNotEmpty())
        await _fileManager.OpenDirectoryAsync(Path.GetDirectoryName(logFile));
    }

    private void RunDiagnosticsMenuItemClick(object sender, EventArgs e)
    {
      // One injected form instance is reused: a minimized window is restored before it is shown
      // and brought to the front.
      var diagnosticsForm = _diagnosticsForm as System.Windows.Forms.Form;

      if (diagnosticsForm.WindowState == System.Windows.Forms.FormWindowState.Minimized)
        diagnosticsForm.WindowState = System.Windows.Forms.FormWindowState.Normal;

      diagnosticsForm.Show();
      diagnosticsForm.Activate();
    }

    private async Task<string> GetLogFileName()
    {
      var logFileValue = await GetLogFileValue();
      if (logFileValue == null)
        return null;

      // A value containing a colon (a drive path such as C:\Logs\agent.log) or starting with two
      // backslashes (a UNC path) is used as is. Anything else, such as Logs\agent.log, is joined
      // to the application base directory.
      return logFileValue.Contains(":") || logFileValue.StartsWith("\\\\") ?
        logFileValue :
        Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, logFileValue);
    }

    private async Task<string> GetLogFileValue()
    {
      // The service's config file, named from ServiceName plus .exe.config, is read from this
      // application's base directory.
      string serviceFileName = Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase,
        $"{_configuration.ServiceName}.exe.config");

      var configContent = await _fileManager.ReadAllTextAsync(serviceFileName);
      var config = XDocument.Parse(configContent);

      // Takes the first element named file anywhere in the document and returns its value
      // attribute, or null when either is missing; XDocument.Parse throws on malformed XML.
      return config.Descendants("file")
        .FirstOrDefault()?
        .Attribute("value")?.Value;
    }

    /// <summary>
    /// Handles both the first call and each timer tick. The timer is stopped first and restarted
    /// only after the status and labels are updated, so the next tick is scheduled only after this
    /// poll finishes. When the checker reports disabled, it clicks the exit item on the UI thread
    /// and does not restart the timer.
    /// </summary>
    private async void UpdateInfo(object sender, ElapsedEventArgs e)
    {
      _updateInfoTimer?.Stop();

      Status = new TrayIconStatus();
      // A fresh default status is in place before the query, so an empty result still leaves a
      // complete Status.
      _trayIconStatusManager.SetDefaultStatus(Status);

      if (!_trayIconChecker.Enabled)
      {
        _window.RunInUIThread(() => _exitMenuItem.PerformClick());
      }
      else
      {
        var statusResult = await _dnsServerResolver.RetrieveStatusAsync();
        Status.ErrorCode = (TrayIconStatusCode)statusResult.ErrorCode;
        // When the resolver returns a status, it replaces the default one and goes through
        // SetDefaultStatus again. When it returns null, the default status keeps the error code
        // set above.
        Status = statusResult.ResultValue ?? Status;
        _trayIconStatusManager.SetDefaultStatus(Status);
        UpdateMenuLabels();

        _updateInfoTimer?.Start();
      }
    }

    private void UpdateMenuLabels()
    {
      // All icon and label changes run inside one RunInUIThread call, because this code is reached
      // from the timer thread.
      _window.RunInUIThread(() =>
      {
        _notifyIcon.Icon = _trayIconStatusManager.ResolveStatusIcon(Status);
        _statusMenuItem.Text = _trayIconStatusManager.ResolveStatusTitle(Status);
        // A missing version, hostname or sync value leaves the label as the bare title.
        _agentVersionMenuItem.Text = string.Format(Properties.Resources.VersionTitle, Status.Version ?? string.Empty);
        _hostnameMenuItem.Text = string.Format(Properties.Resources.HostnameTitle, Status.Hostname ?? string.Empty);
        _lastApiSyncMenuItem.Text = string.Format(Properties.Resources.LastApiSyncTitle, Status.LastApiSync ?? string.Empty);
      });
    }

    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
      // The flag makes repeated Dispose calls no-ops.
      if (_disposed)
        return;

      if (disposing)
      {
        _updateInfoTimer?.Stop();
        _updateInfoTimer?.Dispose();
        // Nulling the timer lets a poll still in flight skip its Stop and Start calls through the
        // null checks instead of touching a disposed timer.
        _updateInfoTimer = null;
        _viewLocalDomainsMenuItem?.Dispose();
        _exitMenuItem?.Dispose();
        _statusMenuItem?.Dispose();
        _agentVersionMenuItem?.Dispose();
        _hostnameMenuItem?.Dispose();
        _lastApiSyncMenuItem?.Dispose();
        _openLogsFolderMenuItem?.Dispose();
        _runDiagnosticsMenuItem?.Dispose();
        _notifyIcon?.Dispose();
        _diagnosticsForm?.DisposeForm();
      }

      _disposed = true;
    }
  }
}
