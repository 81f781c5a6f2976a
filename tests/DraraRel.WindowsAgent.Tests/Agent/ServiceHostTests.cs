using System.IO;
using System.Net;
using ARSoft.Tools.Net;
using ARSoft.Tools.Net.Dns;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DraraRel.WindowsAgent.Tests.Agent
{
    /// <summary>
    /// The agent run as a service under the service control manager stand-in, controlled with sc.exe.
    /// </summary>
    [Collection("agent")]
    public class ServiceHostTests
    {
        private static JObject ApiState(AgentHost host) => JObject.Parse(File.ReadAllText(Path.Combine(host.Folder, "api", "state.json")));

        private static AgentHost StartService(bool gdpr)
        {
            var host = new AgentHost();
            ((System.Collections.Generic.Dictionary<string, object>)host.ApiSettings["site"])["gdpr"] = gdpr;
            host.StartApi();
            host.StartResolver();
            host.StartAgent(asService: true);
            Assert.True(host.WaitFor(() => host.GetRegistry("CurrentValues") != null), host.AgentOutput);
            return host;
        }

        [Fact]
        public void Logon_reports_the_user_whose_id_then_goes_upstream_and_preshutdown_stops_the_service()
        {
            using var host = StartService(false);

            host.Sc("session DraraRelAgent logon 2 root");

            Assert.True(host.WaitFor(() => ApiState(host)["users"].HasValues && host.GetRegistry("Username") != null), host.AgentOutput);
            Assert.EndsWith("\\root", host.GetRegistry("Username"));
            new DnsClient(IPAddress.Parse("127.0.0.2"), 5000, 53, null, false).ResolveAsync(DomainName.Parse("www.example.test")).Wait();
            Assert.Contains("(65014, '00000001')", host.ResolverOutput.ToString());

            host.Sc("control DraraRelAgent 15");

            Assert.True(host.WaitFor(() => host.ExitCode.HasValue), host.AgentOutput);
            Assert.Equal("-3", host.GetRegistry("Address"));
        }

        [Fact]
        public void With_gdpr_the_logged_on_user_is_not_reported()
        {
            using var host = StartService(true);

            host.Sc("session DraraRelAgent logon 2 root");

            Assert.True(host.WaitFor(() => host.AgentOutput.Contains("Session change: Logon (session 2)")), host.AgentOutput);
            System.Threading.Thread.Sleep(1000);
            Assert.False(ApiState(host)["users"].HasValues);
            Assert.Null(host.GetRegistry("Username"));
            host.Sc("stop DraraRelAgent");
            Assert.True(host.WaitFor(() => host.ExitCode.HasValue), host.AgentOutput);
        }
    }
}
