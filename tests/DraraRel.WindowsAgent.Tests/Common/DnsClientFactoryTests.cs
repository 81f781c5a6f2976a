/*
 * Checks the clients DnsClientFactory creates against an in-process DNS server on a free loopback
 * port. A query sent over UDP alone or TCP alone must come back with its answer and with the EDNS
 * options it sent. A port with no server must give null rather than an exception.
 */
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using ARSoft.Tools.Net;
using ARSoft.Tools.Net.Dns;
using DraraRel.WindowsAgent.Common.Dns;
using Xunit;

namespace DraraRel.WindowsAgent.Tests.Common
{
    public class DnsClientFactoryTests
    {
        /// <summary>
        /// Binding to port 0 makes the OS pick a free port, which is read and released for the
        /// server or client to use.
        /// </summary>
        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static DnsServer EchoServer(int port)
        {
            // Answers every query with a TXT naming the question and echoes the EDNS options it got.
            var server = new DnsServer(IPAddress.Loopback, 1, 1, port);
            server.QueryReceived += (sender, e) =>
            {
                var query = (DnsMessage)e.Query;
                var response = query.CreateResponseInstance();
                response.AnswerRecords.Add(new TxtRecord(query.Questions[0].Name, 0, "seen " + query.Questions[0].Name));
                if (query.IsEDnsEnabled)
                {
                    // Copying the query's options into the response lets the test compare exactly
                    // what the client sent.
                    response.EDnsOptions.Options.AddRange(query.EDnsOptions.Options);
                }
                e.Response = response;
                return Task.CompletedTask;
            };
            server.Start();
            return server;
        }

        [Theory]
        [InlineData(true, false)]
        [InlineData(false, true)]
        public async Task Client_with_explicit_port_exchanges_query_and_edns_options(bool udp, bool tcp)
        {
            var port = FreePort();
            using var server = EchoServer(port);
            // A client for one address and port with timeout argument 2000, and only one of UDP or
            // TCP enabled per case; the last two flags stay false.
            var client = new DnsClientFactory(null).Create("127.0.0.1", port, 2000, udp, tcp, false, false);
            var options = new DnsQueryOptions { IsEDnsEnabled = true };
            // Code 65012 is unknown to the library, so the option must pass both ways as an
            // UnknownOption with its three bytes intact.
            options.EDnsOptions.Options.Add(new UnknownOption((EDnsOptionType)65012, new byte[] { 1, 2, 3 }));

            var answer = await client.ResolveAsync(DomainName.Parse("status.agent.local"), RecordType.Txt, RecordClass.INet, options);

            Assert.Equal(ReturnCode.NoError, answer.ReturnCode);
            // The server names the question in absolute form, hence the trailing dot.
            Assert.Equal("seen status.agent.local.", ((TxtRecord)answer.AnswerRecords.Single()).TextData);
            var echoed = (UnknownOption)answer.EDnsOptions.Options.Single();
            Assert.Equal((EDnsOptionType)65012, echoed.Type);
            Assert.Equal(new byte[] { 1, 2, 3 }, echoed.Data);
        }

        [Fact]
        public async Task Client_returns_null_when_no_server_answers()
        {
            // Nothing listens on the fresh port; the timeout of 300, against 2000 in the other
            // test, keeps the wait short.
            var client = new DnsClientFactory(null).Create("127.0.0.1", FreePort(), 300, true, false, false, false);

            Assert.Null(await client.ResolveAsync(DomainName.Parse("example.test"), RecordType.A));
        }
    }
}
