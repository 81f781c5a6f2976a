/*
 * Checks the tray's DNS status resolver and status titles, taken from the tray's Unity container,
 * against the Address value under the agent key. With a running agent, its status and local
 * domains come back. For each error address, or one where nothing listens, the status is null with
 * the matching error code and title. The last test starts the tray executable itself with TrayIcon
 * set to DISABLED and expects a clean exit.
 */
using System.Linq;
using DraraRel.WindowsAgent.Common.TrayIcons;
using DraraRel.WindowsAgent.TrayIcon.Configurations;
using DraraRel.WindowsAgent.TrayIcon.Dns;
using DraraRel.WindowsAgent.TrayIcon.Properties;
using DraraRel.WindowsAgent.TrayIcon.TrayIcons;
using Microsoft.Win32;
using Unity;
using Xunit;

namespace DraraRel.WindowsAgent.Tests.Tray
{
    /// <summary>
    /// The tray's classes as its container joins them, in this process; its registry is the test
    /// run's Mono registry, where the agent's Address is written as the agent writes it.
    /// </summary>
    [Collection("agent")]
    public class TrayStatusTests
    {
        private const string AgentKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\DraraRel\Agent";

        [Fact]
        public void Status_and_local_domains_of_the_running_agent_are_read_from_its_address()
        {
            using var host = new AgentHost();
            host.StartApi();
            host.StartResolver();
            host.StartAgent();
            Assert.True(host.WaitFor(() => host.GetRegistry("CurrentValues") != null), host.AgentOutput);
            // The agent writes Address in the host folder's registry, so it is copied into the key
            // this process's tray classes read.
            Registry.SetValue(AgentKey, "Address", host.GetRegistry("Address"));
            var container = UnityConfig.RegisterComponents();
            var resolver = container.Resolve<IDnsServerResolver>();

            // Result blocks on the query; ErrorCode 0 means a status was read from the agent.
            var status = resolver.RetrieveStatusAsync().Result;
            var localDomains = resolver.ResolveLocalDomainsAsync().Result;

            Assert.Equal(0, status.ErrorCode);
            Assert.True(status.ResultValue.IsRunning);
            Assert.Equal("1.0.0.0", status.ResultValue.Version);
            Assert.Contains("corp.example.lan", localDomains.ResultValue);
            // No TLS order is set, so IsEncrypted is false and the title is the unencrypted online
            // one.
            Assert.Equal(string.Format(Resources.StatusTitle, Resources.StatusOnlineUnencrypted),
                container.Resolve<ITrayIconStatusManager>().ResolveStatusTitle(status.ResultValue));
        }

        /// <summary>
        /// The addresses -1, -2 and -3 each map to their own code and title; an address where
        /// nothing listens gives the same NotRunning as -3.
        /// </summary>
        [Theory]
        [InlineData("-1", TrayIconStatusCode.NotRunningRegistrationError, "StatusOfflineRegistrationError")]
        [InlineData("-2", TrayIconStatusCode.NotRunningLocalError, "StatusOfflineLocalError")]
        [InlineData("-3", TrayIconStatusCode.NotRunning, "StatusOffline")]
        [InlineData("127.0.0.9:5353", TrayIconStatusCode.NotRunning, "StatusOffline")]
        public void Agent_not_running_gives_the_error_code_and_title_of_its_address(string address, TrayIconStatusCode code, string title)
        {
            Registry.SetValue(AgentKey, "Address", address);
            var container = UnityConfig.RegisterComponents();

            var status = container.Resolve<IDnsServerResolver>().RetrieveStatusAsync().Result;

            // No status comes back, only the error code.
            Assert.Null(status.ResultValue);
            Assert.Equal(code, (TrayIconStatusCode)status.ErrorCode);
            // The title is checked on a status built from the code alone.
            Assert.Equal(string.Format(Resources.StatusTitle, Resources.ResourceManager.GetString(title)),
                container.Resolve<ITrayIconStatusManager>().ResolveStatusTitle(new TrayIconStatus { ErrorCode = code }));
        }

        [Fact]
        public void The_tray_app_disabled_in_the_registry_disposes_its_icon_and_ends_with_exit_code_0()
        {
            Registry.SetValue(AgentKey, "TrayIcon", "DISABLED");
            var tray = System.IO.Path.Combine(AgentHost.Root, "001_DraraRelWindowsAgent/bin", AgentHost.Configuration, "net48", "DraraRelAgentTrayIcon.exe");

            // Started directly, not through AgentHost, so it inherits this process's environment
            // and registry location.
            using var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("mono", $"\"{tray}\"") { UseShellExecute = false });

            // Must end by itself within 60 seconds with exit code 0.
            Assert.True(process.WaitForExit(60000));
            Assert.Equal(0, process.ExitCode);
        }
    }
}
