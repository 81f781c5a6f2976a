// Stand-in for the modified ARSoft.Tools.Net clients: plain DNS over UDP/TCP and DNS over TLS.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using log4net;

namespace ARSoft.Tools.Net.Dns
{
    public interface IDnsClientBase
    {
        Task<DnsMessage> ResolveAsync(DomainName name, RecordType recordType = RecordType.A, RecordClass recordClass = RecordClass.INet,
            DnsQueryOptions options = null, CancellationToken token = default);

        Task<DnsMessage> SendMessageAsync(DnsMessage message, CancellationToken token = default);
    }

    /// <summary>
    /// An upstream reached over TLS: the address to connect to and the name its certificate must carry.
    /// </summary>
    public class TlsUpstreamServer
    {
        public string AuthName { get; set; }
        public IPAddress IPAddress { get; set; }

        public override string ToString() => $"{IPAddress} ({AuthName})";
    }

    public abstract class DnsClientBase : IDnsClientBase
    {
        private static int _lastId = new Random().Next(ushort.MaxValue);

        protected DnsClientBase(int queryTimeout, int port, ILog logger, bool ignoreInconclusiveDNSResolution)
        {
            QueryTimeout = queryTimeout;
            Port = port;
            Logger = logger;
            IgnoreInconclusiveDNSResolution = ignoreInconclusiveDNSResolution;
        }

        public int QueryTimeout { get; }
        public int Port { get; }
        /// <summary>
        /// Setting this changes nothing in this stub, which opens a new TCP or TLS connection for
        /// every query; in ARSoft.Tools.Net it keeps TCP connections open so later queries can
        /// reuse them.
        /// </summary>
        public bool IsReuseTcpEnabled { get; set; }
        protected ILog Logger { get; }
        protected bool IgnoreInconclusiveDNSResolution { get; }

        public Task<DnsMessage> ResolveAsync(DomainName name, RecordType recordType = RecordType.A, RecordClass recordClass = RecordClass.INet,
            DnsQueryOptions options = null, CancellationToken token = default)
        {
            var message = new DnsMessage
            {
                IsRecursionDesired = options?.IsRecursionDesired ?? true,
                IsCheckingDisabled = options?.IsCheckingDisabled ?? false,
                EDnsOptions = options?.EDnsOptions
            };
            message.Questions.Add(new DnsQuestion(name, recordType, recordClass));
            return SendMessageAsync(message, token);
        }

        /// <summary>
        /// Tries each server in turn and returns the first answer, or null when none answers in
        /// time. A ServerFailure or Refused answer is inconclusive: it is returned at once when
        /// inconclusive answers are ignored, otherwise the next server is asked and it is returned
        /// only if no server gives a better one.
        /// </summary>
        public async Task<DnsMessage> SendMessageAsync(DnsMessage message, CancellationToken token = default)
        {
            message.TransactionID = (ushort)Interlocked.Increment(ref _lastId);
            var query = message.Encode();
            DnsMessage inconclusive = null;
            foreach (var endpoint in Endpoints)
            {
                try
                {
                    var answer = await SendAsync(endpoint, query, token).ConfigureAwait(false);
                    if (answer == null || answer.TransactionID != message.TransactionID)
                    {
                        continue;
                    }
                    if (IgnoreInconclusiveDNSResolution || answer.ReturnCode != ReturnCode.ServerFailure && answer.ReturnCode != ReturnCode.Refused)
                    {
                        return answer;
                    }
                    inconclusive ??= answer;
                }
                catch (Exception e) when (!(e is OperationCanceledException) || !token.IsCancellationRequested)
                {
                    Logger?.Debug($"DNS query to {endpoint} failed: {e.GetBaseException().Message}");
                }
            }
            return inconclusive;
        }

        protected abstract IEnumerable<object> Endpoints { get; }

        protected abstract Task<DnsMessage> SendAsync(object endpoint, byte[] query, CancellationToken token);

        protected async Task<T> WithTimeout<T>(Func<CancellationToken, Task<T>> action, CancellationToken token)
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
            timeout.CancelAfter(QueryTimeout);
            var work = action(timeout.Token);
            var done = await Task.WhenAny(work, Task.Delay(Timeout.Infinite, timeout.Token)).ConfigureAwait(false);
            if (done != work)
            {
                token.ThrowIfCancellationRequested();
                throw new TimeoutException($"No answer in {QueryTimeout} ms");
            }
            return await work.ConfigureAwait(false);
        }

        protected static async Task<DnsMessage> ExchangeOverStreamAsync(Stream stream, byte[] query, CancellationToken token)
        {
            var frame = new byte[query.Length + 2];
            frame[0] = (byte)(query.Length >> 8);
            frame[1] = (byte)query.Length;
            Buffer.BlockCopy(query, 0, frame, 2, query.Length);
            await stream.WriteAsync(frame, 0, frame.Length, token).ConfigureAwait(false);
            await stream.FlushAsync(token).ConfigureAwait(false);
            var data = await ReadFrameAsync(stream, token).ConfigureAwait(false);
            return data == null ? null : DnsMessage.Parse(data);
        }

        internal static async Task<byte[]> ReadFrameAsync(Stream stream, CancellationToken token)
        {
            var length = await ReadExactlyAsync(stream, 2, token).ConfigureAwait(false);
            return length == null ? null : await ReadExactlyAsync(stream, length[0] << 8 | length[1], token).ConfigureAwait(false);
        }

        private static async Task<byte[]> ReadExactlyAsync(Stream stream, int count, CancellationToken token)
        {
            var buffer = new byte[count];
            for (var read = 0; read < count;)
            {
                var n = await stream.ReadAsync(buffer, read, count - read, token).ConfigureAwait(false);
                if (n == 0)
                {
                    return null;
                }
                read += n;
            }
            return buffer;
        }
    }

    public class DnsClient : DnsClientBase
    {
        private readonly List<IPAddress> _servers;

        public DnsClient(IPAddress server, int queryTimeout, int port, ILog logger, bool ignoreInconclusiveDNSResolution)
            : this(new[] { server }, queryTimeout, port, logger, ignoreInconclusiveDNSResolution)
        {
        }

        public DnsClient(IEnumerable<IPAddress> servers, int queryTimeout, int port, ILog logger, bool ignoreInconclusiveDNSResolution)
            : base(queryTimeout, port, logger, ignoreInconclusiveDNSResolution)
        {
            _servers = servers.ToList();
        }

        public bool IsUdpEnabled { get; set; } = true;
        public bool IsTcpEnabled { get; set; } = true;

        public IEnumerable<IPAddress> Servers => _servers;

        protected override IEnumerable<object> Endpoints => _servers.Select(o => (object)new IPEndPoint(o, Port));

        /// <summary>
        /// UDP first when enabled; TCP when UDP is off, or when the UDP answer came truncated.
        /// </summary>
        protected override async Task<DnsMessage> SendAsync(object endpoint, byte[] query, CancellationToken token)
        {
            var server = (IPEndPoint)endpoint;
            DnsMessage answer = null;
            if (IsUdpEnabled)
            {
                answer = await WithTimeout(t => SendUdpAsync(server, query, t), token).ConfigureAwait(false);
            }
            if (IsTcpEnabled && (answer == null || answer.IsTruncated))
            {
                answer = await WithTimeout(t => SendTcpAsync(server, query, t), token).ConfigureAwait(false);
            }
            return answer;
        }

        private static async Task<DnsMessage> SendUdpAsync(IPEndPoint server, byte[] query, CancellationToken token)
        {
            using var udp = new UdpClient(server.AddressFamily);
            using (token.Register(() => udp.Close()))
            {
                await udp.SendAsync(query, query.Length, server).ConfigureAwait(false);
                var result = await udp.ReceiveAsync().ConfigureAwait(false);
                return DnsMessage.Parse(result.Buffer);
            }
        }

        private static async Task<DnsMessage> SendTcpAsync(IPEndPoint server, byte[] query, CancellationToken token)
        {
            using var tcp = new TcpClient(server.AddressFamily);
            using (token.Register(() => tcp.Close()))
            {
                await tcp.ConnectAsync(server.Address, server.Port).ConfigureAwait(false);
                return await ExchangeOverStreamAsync(tcp.GetStream(), query, token).ConfigureAwait(false);
            }
        }
    }

    public class DnsOverTlsClient : DnsClientBase
    {
        private readonly TlsUpstreamServer _server;

        public DnsOverTlsClient(TlsUpstreamServer server, int queryTimeout, int port, ILog logger, bool ignoreInconclusiveDNSResolution)
            : base(queryTimeout, port, logger, ignoreInconclusiveDNSResolution)
        {
            _server = server;
        }

        protected override IEnumerable<object> Endpoints => new object[] { _server };

        /// <summary>
        /// The server's certificate must be valid for AuthName and chain to a trusted root.
        /// </summary>
        protected override Task<DnsMessage> SendAsync(object endpoint, byte[] query, CancellationToken token)
        {
            return WithTimeout(async t =>
            {
                using var tcp = new TcpClient(_server.IPAddress.AddressFamily);
                using (t.Register(() => tcp.Close()))
                {
                    await tcp.ConnectAsync(_server.IPAddress, Port).ConfigureAwait(false);
                    using var tls = new SslStream(tcp.GetStream(), false);
                    await tls.AuthenticateAsClientAsync(_server.AuthName).ConfigureAwait(false);
                    return await ExchangeOverStreamAsync(tls, query, t).ConfigureAwait(false);
                }
            }, token);
        }
    }
}
