/*
 * Builds the tray's diagnostics form through its Unity container after writing ClientId and
 * DiagnosticsSharingEnabled to the agent key, then drives it through named controls and its public
 * methods. The tests cover a full run with upload, a run without the DraraRelDiagnostics.exe that
 * sits beside the test assembly, cancelling a run, and the run button that waits for a reason.
 * They check the message label, the run button and the zip that LastRunContext names. Results of a
 * run are polled for up to 60 seconds.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows.Forms;
using DraraRel.WindowsAgent.TrayIcon.Configurations;
using DraraRel.WindowsAgent.TrayIcon.Forms;
using Microsoft.Win32;
using Unity;
using Xunit;

namespace DraraRel.WindowsAgent.Tests.Tray
{
    /// <summary>
    /// The Run Diagnostics form as the tray's container makes it, running the diagnostics tool
    /// stand-in that lies beside the tray (here, beside the tests).
    /// </summary>
    [Collection("agent")]
    public class DiagnosticsFormTests
    {
        private const string AgentKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\DraraRel\Agent";
        /// <summary>
        /// The tool must sit in the test assembly's folder; the missing-tool test moves it aside
        /// and back.
        /// </summary>
        private static readonly string Tool = Path.Combine(Path.GetDirectoryName(typeof(DiagnosticsFormTests).Assembly.Location), "DraraRelDiagnostics.exe");

        /// <summary>
        /// Registry values are written before the container resolves the form; the cast to
        /// DiagnosticsForm gives access to its controls by name and its run methods.
        /// </summary>
        private static DiagnosticsForm CreateForm(string reason, bool sharingEnabled, string clientId)
        {
            Registry.SetValue(AgentKey, "ClientId", clientId);
            Registry.SetValue(AgentKey, "DiagnosticsSharingEnabled", sharingEnabled.ToString());
            var form = (DiagnosticsForm)UnityConfig.RegisterComponents().Resolve<IDiagnosticsForm>();
            form.Controls["_reasonTextBox"].Text = reason;
            return form;
        }

        private static string Message(Form form) => form.Controls["_messageLabel"].Text;

        private static bool WaitFor(Func<bool> condition) => AgentHost.Poll(condition, 60);

        [Fact]
        public void Run_packs_the_tool_output_with_the_reason_and_uploads_the_zip_to_the_api()
        {
            using var host = new AgentHost();
            host.StartApi();
            var clientId = Guid.NewGuid().ToString();
            var form = CreateForm("pages load slowly", true, clientId);

            form.RunDiagnostics();

            // The saved message marks the end of the run; on timeout the current message becomes
            // the failure text.
            Assert.True(WaitFor(() => Message(form).StartsWith("Diagnostics saved to")), Message(form));
            var zip = Path.Combine(form.LastRunContext.TargetFolder, form.LastRunContext.TargetFileName);
            try
            {
                using (var archive = ZipFile.OpenRead(zip))
                {
                    // The zip holds the tool's output files and an info.json that carries the
                    // typed reason.
                    Assert.Contains(archive.Entries, o => o.Name == "interfaces.txt");
                    using var info = new StreamReader(archive.Entries.Single(o => o.Name == "info.json").Open());
                    Assert.Contains("pages load slowly", info.ReadToEnd());
                }
                // The API server stores uploads under api/uploads/<ClientId>/ with the zip's own
                // name, so the file's presence proves the upload used this ClientId.
                Assert.True(File.Exists(Path.Combine(host.Folder, "api", "uploads", clientId, form.LastRunContext.TargetFileName)));
            }
            finally
            {
                // Dispose only removes the host folder, so the zip is deleted here.
                File.Delete(zip);
                form.DisposeForm();
            }
        }

        [Fact]
        public void Missing_tool_ends_in_the_error_message_and_no_zip()
        {
            var form = CreateForm("no network", false, Guid.NewGuid().ToString());
            // Moving the tool away makes the run fail; finally moves it back so later tests find
            // it.
            File.Move(Tool, Tool + ".away");
            try
            {
                form.RunDiagnostics();

                Assert.True(WaitFor(() => Message(form).StartsWith("Failed on collecting diagnostics data")), Message(form));
                // LastRunContext still names a target, but no zip may exist there.
                Assert.False(File.Exists(Path.Combine(form.LastRunContext.TargetFolder, form.LastRunContext.TargetFileName)));
                Assert.True(form.Controls["_runButton"].Enabled);
            }
            finally
            {
                File.Move(Tool + ".away", Tool);
                form.DisposeForm();
            }
        }

        [Fact]
        public void Cancel_ends_a_running_diagnostics_run()
        {
            var form = CreateForm("cancel me", false, Guid.NewGuid().ToString());

            form.RunDiagnostics();
            // The message is asserted without waiting, so cancelling must set it before returning.
            form.CancelDiagnostics();

            Assert.Equal("Diagnostics run cancelled", Message(form));
            Assert.True(form.Controls["_runButton"].Enabled);
            form.DisposeForm();
        }

        [Fact]
        public void Run_waits_for_a_reason_and_sharing_is_offered_only_when_the_site_allows_it()
        {
            var form = CreateForm(string.Empty, false, Guid.NewGuid().ToString());
            // Shown, since a control on a hidden form reports Visible as false whatever the form
            // decided.
            form.Show();

            Assert.False(form.Controls["_runButton"].Enabled);
            Assert.False(form.Controls["_shareResultCheckBox"].Visible);
            form.Controls["_reasonTextBox"].Text = "typed";
            // Setting the reason enables the button at once, without any other event.
            Assert.True(form.Controls["_runButton"].Enabled);
            form.DisposeForm();
        }
    }
}
