/*
 * Lets the user enter a reason and start a diagnostics run, then shows its progress and result.
 * RunDiagnostics builds a DiagnosticsRunContext from the registry, the environment and
 * configuration, then hands it to IDiagnosticsRunner. The runner reports back through its
 * Progress, Error and Completed events. Each handler is routed through RunInFormThread before it
 * touches the controls. The _running flag is shared by RunDiagnostics, ShowCompleted,
 * CancelDiagnostics and UpdateControls. Closing the window only hides it, and DisposeForm is the
 * real teardown.
 */
using System;
using System.IO;
using System.Windows.Forms;
using DraraRel.WindowsAgent.Common.Diagnostics;
using DraraRel.WindowsAgent.Common.Extensions;
using DraraRel.WindowsAgent.Common.Windows;
using DraraRel.WindowsAgent.Common.WindowsRegistries;
using DraraRel.WindowsAgent.TrayIcon.Configurations;
using DraraRel.WindowsAgent.TrayIcon.Properties;

namespace DraraRel.WindowsAgent.TrayIcon.Forms
{
    /// <summary>
    /// Runs the diagnostics tool the agent downloaded beside itself, packs its output with the
    /// reason and this machine's details into a zip in the Downloads folder and, when the site
    /// allows sharing and the user chooses it, uploads the zip to the API.
    /// </summary>
    public partial class DiagnosticsForm : Form, IDiagnosticsForm
    {
        private readonly IConfiguration _configuration;
        private readonly IWindowsRegistry _windowsRegistry;
        private readonly IEnvironmentProvider _environmentProvider;
        private readonly IDiagnosticsRunner _diagnosticsRunner;
        /// <summary>
        /// Set by RunDiagnostics and cleared only by the Completed event. An Error event alone
        /// leaves the form in the running state.
        /// </summary>
        private bool _running;

        public DiagnosticsForm(IConfiguration configuration, IWindowsRegistry windowsRegistry, IEnvironmentProvider environmentProvider,
            IDiagnosticsRunner diagnosticsRunner)
        {
            _configuration = configuration;
            _windowsRegistry = windowsRegistry;
            _environmentProvider = environmentProvider;
            _diagnosticsRunner = diagnosticsRunner;

            InitializeComponent();

            // Events may arrive on any thread, so each handler is marshalled to the form's thread
            // before it updates controls.
            _diagnosticsRunner.Progress += (sender, e) => RunInFormThread(() => ShowProgress(e));
            // If e.Error is null, the text ends with ": " and gives no error detail.
            _diagnosticsRunner.Error += (sender, e) => RunInFormThread(() => ShowMessage($"{e.Message}: {e.Error?.Message}", true));
            _diagnosticsRunner.Completed += (sender, e) => RunInFormThread(() => ShowCompleted(e));
            // Re-reading the controls on each show keeps the share checkbox in step with the
            // registry setting.
            VisibleChanged += (sender, e) => UpdateControls();
        }

        /// <summary>
        /// Replaced on every run and kept after the run ends.
        /// </summary>
        public DiagnosticsRunContext LastRunContext { get; private set; }

        public void RunDiagnostics()
        {
            var clientId = _windowsRegistry.GetKeyValue(WindowsRegistryKey.ClientId);
            var hostname = _windowsRegistry.GetKeyValue(WindowsRegistryKey.Hostname);
            // An empty registry hostname falls back to the machine name. This name appears both in
            // the info and in the zip file name.
            hostname = hostname.IsNotEmpty() ? hostname : _environmentProvider.MachineName;
            // One local timestamp feeds both the info record and the
            // "diagnostics-<host>-yyyyMMdd-HHmmss.zip" file name, so the two always match.
            var timestamp = DateTime.Now;
            var targetFolder = _environmentProvider.DownloadsDirectory;
            // Creating a directory that already exists does nothing, so this is safe to run on
            // every call.
            Directory.CreateDirectory(targetFolder);

            LastRunContext = new DiagnosticsRunContext
            {
                ClientId = clientId,
                Info = new DiagnosticsInfo
                {
                    Reason = _reasonTextBox.Text.Trim(),
                    ClientId = clientId,
                    Hostname = hostname,
                    Username = _windowsRegistry.GetKeyValue(WindowsRegistryKey.Username),
                    Timestamp = timestamp
                },
                TargetFolder = targetFolder,
                TargetFileName = $"diagnostics-{hostname}-{timestamp:yyyyMMdd-HHmmss}.zip",
                InfoFileName = _configuration.DiagnosticsInfoFileName,
                DiagnosticsFilePath = _configuration.DiagnosticsFileName,
                ShareResult = IsSharingEnabled && _shareResultCheckBox.Checked,
                UploadUrl = _configuration.ApiUrl
            };

            // These steps run before the runner starts, so the reason box and Run button are
            // locked and the old progress and message are cleared first.
            _running = true;
            _progressBar.Value = 0;
            ShowMessage(string.Empty, false);
            UpdateControls();
            _diagnosticsRunner.Run(LastRunContext);
        }

        /// <summary>
        /// The Cancel button does two jobs: it stops an active run, or it hides the form when
        /// nothing is running.
        /// </summary>
        public void CancelDiagnostics()
        {
            if (_running)
            {
                _diagnosticsRunner.Cancel();
            }
            else
            {
                Hide();
            }
        }

        public void DisposeForm()
        {
            // Disposes the runner this form was given, along with the form itself.
            _diagnosticsRunner.Dispose();
            Dispose();
        }

        private void RunButtonClick(object sender, EventArgs e) => RunDiagnostics();

        private void CancelButtonClick(object sender, EventArgs e) => CancelDiagnostics();

        private void ReasonTextBoxTextChanged(object sender, EventArgs e) => UpdateControls();

        private void DiagnosticsFormClosing(object sender, FormClosingEventArgs e)
        {
            if (e.CloseReason == CloseReason.UserClosing)
            {
                // Only a user close is turned into a hide, so the same instance can be shown
                // again. Other close reasons, such as Windows shutting down, close normally.
                e.Cancel = true;
                Hide();
            }
        }

        private void ShowProgress(DiagnosticsProgressEventArgs e)
        {
            // ProgressBar.Value throws outside its 0–100 range, so a reported 130 is clamped to
            // 100 and -5 to 0.
            _progressBar.Value = Math.Max(0, Math.Min(100, e.Percentage));
            ShowMessage(e.Message, false);
        }

        private void ShowCompleted(DiagnosticsCompletedEventArgs e)
        {
            _running = false;
            // Any other status adds no message here, so the last Error message stays on screen.
            if (e.Status == DiagnosticsStatus.Success)
            {
                ShowMessage($"Diagnostics saved to {Path.Combine(e.TargetFolder, e.TargetFile)}", false);
            }
            else if (e.Status == DiagnosticsStatus.Cancel)
            {
                ShowMessage("Diagnostics run cancelled", false);
            }
            UpdateControls();
        }

        private void ShowMessage(string message, bool error)
        {
            _messageLabel.ForeColor = error ? Settings.Default.ErrorMessageForeColor : Settings.Default.MessageForeColor;
            _messageLabel.Text = message;
        }

        /// <summary>
        /// Run needs a reason and no run going on; sharing is offered when the site enables it.
        /// </summary>
        private void UpdateControls()
        {
            _shareResultCheckBox.Visible = IsSharingEnabled;
            _reasonTextBox.Enabled = !_running;
            _runButton.Enabled = !_running && _reasonTextBox.Text.IsNotEmpty();
            _runButton.BackColor = _runButton.Enabled ? Settings.Default.ButtonEnabledBackColor : Settings.Default.ButtonDisabledBackColor;
            _runButton.ForeColor = _runButton.Enabled ? Settings.Default.ButtonEnabledForeColor : Settings.Default.ButtonDisabledForeColor;
        }

        /// <summary>
        /// Reads the registry on every access, so each UpdateControls call and each new run sees
        /// the current setting.
        /// </summary>
        private bool IsSharingEnabled => _windowsRegistry.GetKeyValue(WindowsRegistryKey.DiagnosticsSharingEnabled).TryTo<bool>();

        private void RunInFormThread(Action action)
        {
            // BeginInvoke queues the action and returns at once. When the handle does not exist
            // yet, or the caller is already on the form's thread, the action runs directly.
            if (IsHandleCreated && InvokeRequired)
            {
                BeginInvoke(action);
            }
            else
            {
                action();
            }
        }
    }
}
