using System;
using System.Linq;
using System.Net;
using ARSoft.Tools.Net;
using ARSoft.Tools.Net.Dns;
using DraraRel.WindowsAgent.Common.TrayIcons;
using Newtonsoft.Json;
using Xunit;

namespace DraraRel.WindowsAgent.Tests.Agent
{
    [Collection("agent")]
    public class DnsProxyTests
    {
        private static DnsMessage Ask(string name, RecordType type)
        {
            var client = new DnsClient(IPAddress.Parse("127.0.0.2"), 5000, 53, null, false);
            return client.ResolveAsync(DomainName.Parse(name), type).Result;
        }

        private static AgentHost StartAll(string upstreamOrder = null)
        {
            var host = new AgentHost();
            host.SeedOriginalDnsServers();
            if (upstreamOrder != null)
            {
                host.SetRegistry("UpstreamOrder", upstreamOrder);
            }
            host.StartApi();
            host.StartResolver();
            host.StartOriginalResolver();
            host.StartAgent();
            Assert.True(host.WaitFor(() => host.AdapterDnsServers().Contains("127.0.0.2") && host.GetRegistry("CurrentValues") != null), host.AgentOutput);
            return host;
        }

        /// <summary>
        /// The agent answers this name with one TXT record holding TrayIconStatus as JSON; Single
        /// throws if there are none or several.
        /// </summary>
        private static TrayIconStatus Status()
        {
            var answer = Ask("status.agent.draradns.local", RecordType.Txt);
            return JsonConvert.DeserializeObject<TrayIconStatus>(((TxtRecord)answer.AnswerRecords.Single()).TextData);
        }

        [Fact]
        public void Query_goes_upstream_with_the_client_identity_and_the_answer_is_relayed()
        {
            using var host = StartAll();

            var answer = Ask("www.example.test", RecordType.A);

            Assert.Equal("192.0.2.80", ((ARecord)answer.AnswerRecords.Single()).Address.ToString());
            var clientId = Guid.Parse(host.GetRegistry("ClientId")).ToByteArray();
            // Builds the option text the resolver logs: code 65012 with the ClientId GUID's
            // ToByteArray bytes as lowercase hex without dashes. ToByteArray reverses the first
            // three groups, so a GUID beginning 00112233-4455-6677 gives hex beginning
            // 332211005544 7766 (without the space).
            var identity = $"(65012, '{BitConverter.ToString(clientId).Replace("-", "").ToLowerInvariant()}')";
            // The resolver logs the question, its type number (1 for A) and its options, so
            // finding this line proves the identity travelled upstream.
            Assert.Contains($"www.example.test type 1 options [{identity}", host.ResolverOutput.ToString());
        }

        [Fact]
        public void Tray_queries_are_answered_by_the_agent_itself()
        {
            using var host = StartAll();

            var status = Status();
            var localDomains = Ask("localdomains.agent.draradns.local", RecordType.Txt).AnswerRecords.OfType<TxtRecord>().Select(o => o.TextData).ToList();

            Assert.True(status.IsRunning);
            Assert.False(status.IsEncrypted);
            // LastApiSync in the status must be the very string the agent stored in the registry.
            Assert.Equal(host.GetRegistry("LastApiSync"), status.LastApiSync);
            // The local-domains answer is several TXT records: a header line and the site's
            // domains from the API settings.
            Assert.Contains("= ------ Dashboard Local Domains ------ =", localDomains);
            Assert.Contains("corp.example.lan", localDomains);
        }

        [Fact]
        public void Local_domain_goes_to_the_site_local_resolver_not_upstream()
        {
            using var host = StartAll();

            var answer = Ask("printer.corp.example.lan", RecordType.A);

            Assert.Equal("192.0.2.99", ((ARecord)answer.AnswerRecords.Single()).Address.ToString());
            Assert.DoesNotContain("printer.corp.example.lan", host.ResolverOutput.ToString());
        }

        [Fact]
        public void Upstream_order_from_the_registry_puts_dns_over_tls_first()
        {
            // The order is written before the agent starts; IsEncrypted may only turn true after
            // the agent has reached its upstreams, hence the 10 second wait.
            using var host = StartAll("tcp-tls,udp,tcp");

            Assert.True(host.WaitFor(() => Status().IsEncrypted, 10), host.AgentOutput);
            Assert.Equal("192.0.2.80", ((ARecord)Ask("www.example.test", RecordType.A).AnswerRecords.Single()).Address.ToString());
        }

        [Fact]
        public void Without_reachable_upstreams_queries_fall_back_to_the_original_servers()
        {
            using var host = new AgentHost();
            host.SeedOriginalDnsServers();
            host.StartApi();
            host.StartOriginalResolver();
            host.StartAgent();
            Assert.True(host.WaitFor(() => host.GetRegistry("Address") == "127.0.0.2" && host.AgentOutput.Contains("fallback DNS Servers to 127.0.0.53")), host.AgentOutput);

            var answer = Ask("www.example.test", RecordType.A);

            Assert.Equal("192.0.2.81", ((ARecord)answer.AnswerRecords.Single()).Address.ToString());
            Assert.False(Status().IsRunning);
        }
    }
}
