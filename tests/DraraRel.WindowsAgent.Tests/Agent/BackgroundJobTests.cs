using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using ARSoft.Tools.Net;
using ARSoft.Tools.Net.Dns;
using DraraRel.WindowsAgent.Common.TrayIcons;
using Newtonsoft.Json;
using Xunit;

namespace DraraRel.WindowsAgent.Tests.Agent
{
    /// <summary>
    /// The agent's timed jobs, with their intervals shortened in its .config.
    /// </summary>
    [Collection("agent")]
    public class BackgroundJobTests
    {
        private static DnsMessage Ask(string name, RecordType type)
        {
            return new DnsClient(IPAddress.Parse("127.0.0.2"), 5000, 53, null, false).ResolveAsync(DomainName.Parse(name), type).Result;
        }

        private static bool IsRunning()
        {
            // The status must be the only answer and a TXT record, because Single and the cast
            // throw otherwise; its text is a TrayIconStatus in JSON, read for IsRunning.
            var answer = Ask("status.agent.draradns.local", RecordType.Txt);
            return JsonConvert.DeserializeObject<TrayIconStatus>(((TxtRecord)answer.AnswerRecords.Single()).TextData).IsRunning;
        }

        /// <summary>
        /// Returns the site dictionary held inside ApiSettings itself, so assignments through it
        /// change the settings the host gives the API.
        /// </summary>
        private static Dictionary<string, object> Site(AgentHost host) => (Dictionary<string, object>)host.ApiSettings["site"];

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void Remote_diagnostics_brings_the_tool_beside_the_agent_only_when_its_signed_checksum_verifies(bool agentKnowsTheSigningKey)
        {
            using var host = new AgentHost();
            Site(host)["remote_diagnostics_enabled"] = true;
            Directory.CreateDirectory((string)host.ApiSettings["downloads"]);
            var tool = Path.Combine(Path.GetDirectoryName(typeof(BackgroundJobTests).Assembly.Location), "DraraRelDiagnostics.exe");
            File.Copy(tool, Path.Combine((string)host.ApiSettings["downloads"], "DraraRelDiagnostics.exe"));
            if (!agentKnowsTheSigningKey)
            {
                // With no public keys configured the agent has nothing to check the signed
                // checksum against, so the download must end in its failure message and leave no
                // file beside the agent.
                host.AgentSettings["PgpPublicKeys"] = string.Empty;
            }
            host.StartApi();
            host.StartResolver();
            host.StartAgent();

            var downloaded = Path.Combine(host.AgentFolder, "DraraRelDiagnostics.exe");
            // Each case waits for its own log line, with the longer wait of 60.
            Assert.True(host.WaitFor(() => host.AgentOutput.Contains(agentKnowsTheSigningKey ? "Diagnostics file downloaded successfully" : "Failed to downloaded diagnostics file"), 60), host.AgentOutput);
            Assert.Equal(agentKnowsTheSigningKey, File.Exists(downloaded));
            if (agentKnowsTheSigningKey)
            {
                // A verified download must be byte for byte the tool the API served.
                Assert.Equal(File.ReadAllBytes(tool), File.ReadAllBytes(downloaded));
            }
            host.StopAgent();
        }

        [Fact]
        public void Local_domains_changed_at_the_api_reach_the_proxy_on_the_next_sync()
        {
            using var host = new AgentHost();
            // The short interval lets a later sync pick up the change below within the wait.
            host.AgentSettings["LocalDomainsSyncInterval"] = "1";
            host.SeedOriginalDnsServers();
            host.StartApi();
            host.StartResolver();
            host.StartOriginalResolver();
            host.StartAgent();
            Assert.True(host.WaitFor(() => host.GetRegistry("CurrentValues") != null), host.AgentOutput);

            // The new domains are written out with WriteApiSettings while the agent runs, so only
            // a later sync can bring them to the proxy.
            Site(host)["local_domains"] = new[] { "corp.example.lan", "branch.example.lan" };
            host.WriteApiSettings();

            // Polls the proxy's localdomains TXT answer until branch.example.lan is among its
            // records; the null checks make a missing answer count as not yet.
            Assert.True(host.WaitFor(() => Ask("localdomains.agent.draradns.local", RecordType.Txt)?.AnswerRecords.OfType<TxtRecord>().Any(o => o.TextData == "branch.example.lan") == true), host.AgentOutput);
            // A name under a local domain must reach the original resolver and never the agent's
            // own resolver; the answer itself is not checked.
            Ask("printer.branch.example.lan", RecordType.A);
            Assert.Contains("printer.branch.example.lan", host.OriginalResolverOutput.ToString());
            Assert.DoesNotContain("printer.branch.example.lan", host.ResolverOutput.ToString());
            host.StopAgent();
        }

        [Theory]
        [InlineData("api")]
        [InlineData("resolver")]
        public void Failures_start_a_fail_open_session_that_ends_when_api_and_resolvers_answer_again(string failing)
        {
            using var host = new AgentHost();
            // Short intervals and a limit of two failures let a stopped API or resolver start a
            // fail-open session within the wait.
            host.AgentSettings["LocalDomainsSyncInterval"] = "1";
            host.AgentSettings["PingDnsServersInterval"] = "1";
            host.AgentSettings["FailOpenInterval"] = "1";
            host.AgentSettings["ApiRequestFailuresLimit"] = "2";
            host.AgentSettings["ResolveFailuresLimit"] = "2";
            host.StartApi();
            host.StartResolver();
            host.StartAgent();
            Assert.True(host.WaitFor(() => host.GetRegistry("CurrentValues") != null && IsRunning()), host.AgentOutput);

            if (failing == "api")
            {
                host.StopApi();
            }
            else
            {
                host.StopResolver();
            }
            Assert.True(host.WaitFor(() => host.AgentOutput.Contains("Fail open session started")), host.AgentOutput);
            // While the session lasts, the status record reports IsRunning false.
            Assert.False(IsRunning());

            if (failing == "api")
            {
                host.StartApi();
            }
            else
            {
                host.StartResolver();
            }
            // Restarting the failed side must bring IsRunning back, with the end of the session
            // logged.
            Assert.True(host.WaitFor(IsRunning), host.AgentOutput);
            Assert.Contains("Fail open session expired", host.AgentOutput);
            host.StopAgent();
        }

        [Theory]
        [InlineData("vendor", true)]
        [InlineData("foreign", false)]
        [InlineData("tampered", false)]
        public void Auto_update_installs_an_offered_package_only_when_its_signer_is_a_configured_issuer_and_it_is_unchanged(string signer, bool installed)
        {
            using var host = new AgentHost();
            host.AgentSettings["AutoUpdateInterval"] = "1";
            var package = Path.Combine((string)host.ApiSettings["downloads"], "DraraRelAgentUpdate.msi");
            var tool = Path.Combine(Path.GetDirectoryName(typeof(BackgroundJobTests).Assembly.Location), "DraraRelDiagnostics.exe");
            // The signing script builds the package from the diagnostics tool with the chosen
            // signer and must finish before the file is read.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Path.Combine(AgentHost.Root, "stubs/api-server/sign_package.sh"),
                $"\"{Path.GetDirectoryName(package)}\" \"{tool}\" DraraRelAgentUpdate.msi {signer}") { UseShellExecute = false }).WaitForExit();
            if (signer == "tampered")
            {
                // One byte of the signed code changed after signing; signature and certificate stay.
                var bytes = File.ReadAllBytes(package);
                bytes[0x300] ^= 1;
                File.WriteAllBytes(package, bytes);
            }
            host.ApiSettings["update"] = "DraraRelAgentUpdate.msi";
            host.StartApi();
            host.StartResolver();
            host.StartAgent();

            // Its first line holds the install arguments; the file exists only once an install has
            // run.
            var record = Path.Combine(host.HostState, "installed");
            Assert.True(host.WaitFor(() => installed ? File.Exists(record) : host.AgentOutput.Contains("Update package could not be verified"), 60), host.AgentOutput);
            if (installed)
            {
                var sha256 = string.Concat(System.Security.Cryptography.SHA256.Create().ComputeHash(File.ReadAllBytes(package)).Select(o => o.ToString("x2")));
                // The arguments must install the .msi quietly and carry the package's SHA-256 in
                // lowercase hex; only the vendor case reaches here, so the hash is of the
                // unaltered file.
                Assert.Matches($"^/i .*\\.msi /qn sha256={sha256}$", File.ReadAllLines(record).First());
            }
            else
            {
                // A refused package must leave no install record.
                Assert.False(File.Exists(record));
            }
            host.StopAgent();
        }
    }
}
