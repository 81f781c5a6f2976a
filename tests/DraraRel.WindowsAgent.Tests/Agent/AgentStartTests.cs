/*
 * Drives agent start-up inside an AgentHost with a stub API and resolver, then checks what the
 * agent leaves behind: registry values, the API's state.json, the event-log folder, the adapter's
 * DNS servers and the exit code. Registry or API state is seeded before StartApi and StartAgent.
 * Each wait goes through WaitFor with AgentOutput as the failure message, so a timeout shows the
 * agent's log. Successful runs end with StopAgent, while the refusal cases wait for the agent to
 * exit on its own. The "agent" collection keeps these tests from running in parallel with others
 * in that collection.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DraraRel.WindowsAgent.Tests.Agent
{
    [Collection("agent")]
    public class AgentStartTests
    {
        /// <summary>
        /// A process exit status keeps only its low eight bits here, so a code of 1010 (0x3F2)
        /// arrives as 0xF2, that is 242.
        /// </summary>
        private const int ClientFailureExitCode = 1010 & 0xFF;

        [Fact]
        public void Start_registers_validates_syncs_points_adapters_and_stop_restores_them()
        {
            using var host = new AgentHost();
            host.SeedOriginalDnsServers();
            host.StartApi();
            host.StartResolver();
            host.StartAgent();

            Assert.True(host.WaitFor(() => host.AdapterDnsServers().Contains("127.0.0.2") && host.GetRegistry("CurrentValues") != null), host.AgentOutput);
            var clientId = host.GetRegistry("ClientId");
            var state = JObject.Parse(File.ReadAllText(Path.Combine(host.Folder, "api", "state.json")));
            Assert.NotNull(state["clients"][clientId]);
            Assert.Equal("1", host.GetRegistry("Registered"));
            Assert.Equal("127.0.0.2", host.GetRegistry("Address"));
            Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d$", host.GetRegistry("LastApiSync"));
            Assert.Equal("1.0.0.0", host.GetRegistry("Version"));

            Assert.Equal(0, host.StopAgent());
            Assert.Equal("-3", host.GetRegistry("Address"));
            Assert.DoesNotContain("127.0.0.2", host.AdapterDnsServers());
            Assert.Contains("127.0.0.53", host.AdapterDnsServers());
        }

        [Fact]
        public void Secret_key_the_api_refuses_stops_the_agent_with_client_failure()
        {
            using var host = new AgentHost();
            host.SetRegistry("NetworkKey", "UNKNOWN-KEY");
            host.StartApi();
            host.StartAgent();

            Assert.True(host.WaitFor(() => host.ExitCode.HasValue), host.AgentOutput);
            Assert.Equal(ClientFailureExitCode, host.ExitCode);
            // A refused key leaves "-1" in Address, and the Application log folder must hold
            // exactly one file (Single throws otherwise) with the message and InstanceID 1000.
            Assert.Equal("-1", host.GetRegistry("Address"));
            var entry = File.ReadAllText(Directory.GetFiles(Path.Combine(host.EventLogFolder, "Application"), "*.log").Single());
            Assert.Contains("Invalid site secret key", entry);
            Assert.Contains("InstanceID: 1000", entry);
        }

        [Fact]
        public void Client_the_api_does_not_know_is_invalid_and_stops_the_agent()
        {
            using var host = new AgentHost();
            // A fresh random id marked as registered is one the API state has no entry for.
            host.SetRegistry("ClientId", Guid.NewGuid().ToString());
            host.SetRegistry("Registered", "1");
            host.StartApi();
            host.StartAgent();

            Assert.True(host.WaitFor(() => host.ExitCode.HasValue), host.AgentOutput);
            Assert.Equal(ClientFailureExitCode, host.ExitCode);
            Assert.Equal("-1", host.GetRegistry("Address"));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void Client_left_unregistered_is_reactivated_under_its_id_or_registered_anew_when_the_api_does_not_know_it(bool known)
        {
            using var host = new AgentHost();
            var clientId = Guid.NewGuid().ToString();
            Directory.CreateDirectory(Path.Combine(host.Folder, "api"));
            // state.json is written before StartApi so the API starts from it; only the known case
            // lists the client, under its id with a secret key and no syncs.
            File.WriteAllText(Path.Combine(host.Folder, "api", "state.json"),
                new JObject { ["clients"] = known ? new JObject { [clientId] = new JObject { ["secret_key"] = "SITE-SECRET-1", ["syncs"] = new JArray() } } : new JObject(), ["users"] = new JObject() }.ToString());
            host.SetRegistry("ClientId", clientId);
            host.SetRegistry("Registered", "0");
            host.StartApi();
            host.StartAgent();

            Assert.True(host.WaitFor(() => host.GetRegistry("Registered") == "1" && host.GetRegistry("LastApiSync") != null), host.AgentOutput);
            // A known id is kept on reactivation and an unknown one is replaced by a new
            // registration, so the ids match exactly when known is true.
            Assert.Equal(known, clientId == host.GetRegistry("ClientId"));
            host.StopAgent();
        }
    

        [Fact]
        public void Start_after_a_crash_restores_the_adapter_left_on_the_proxy_from_the_stored_backup()
        {
            using var host = new AgentHost();
            host.SeedOriginalDnsServers();
            host.StartApi();
            host.StartResolver();
            host.StartAgent();
            Assert.True(host.WaitFor(() => host.AdapterDnsServers().Contains("127.0.0.2") && host.GetRegistry("InterfaceInfo") != null), host.AgentOutput);
            // Killing the agent skips its stop path, leaving the adapter on the proxy and the
            // InterfaceInfo backup in the registry.
            host.KillAgent();

            host.StartAgent();

            // Singleline lets .* span lines, so the restore line may come anywhere after the proxy
            // warning, but it must name the backed-up server 127.0.0.53.
            Assert.True(host.WaitFor(() => Regex.IsMatch(host.AgentOutput, @"still proxy address, restoring interface data.*Restoring previous IPv4 DNS servers for interface [^\n]* \[127\.0\.0\.53\]", RegexOptions.Singleline)), host.AgentOutput);
            host.StopAgent();
            Assert.Contains("127.0.0.53", host.AdapterDnsServers());
        }
    }
}
