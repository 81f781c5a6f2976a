// Stand-in for ARSoft.Tools.Net.Dns's DnsServer: listens on UDP and TCP, hands each query to
// QueryReceived and sends back the Response the handler set (ServerFailure when it set none).
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace ARSoft.Tools.Net.Dns
{
    public delegate Task AsyncEventHandler<in T>(object sender, T eventArgs) where T : EventArgs;

    public class QueryReceivedEventArgs : EventArgs
    {
        public QueryReceivedEventArgs(DnsMessageBase query, ProtocolType protocolType, IPEndPoint remoteEndpoint)
        {
            Query = query;
            ProtocolType = protocolType;
            RemoteEndpoint = remoteEndpoint;
        }

        public DnsMessageBase Query { get; }
        public ProtocolType ProtocolType { get; }
        public IPEndPoint RemoteEndpoint { get; }
        public DnsMessageBase Response { get; set; }
    }

    public class ExceptionEventArgs : EventArgs
    {
        public ExceptionEventArgs(Exception exception)
        {
            Exception = exception;
        }

        public Exception Exception { get; }
    }

    public class DnsServer : IDisposable
    {
        private readonly IPEndPoint _endpoint;
        private CancellationTokenSource _cancellation;
        private UdpClient _udp;
        private TcpListener _tcp;

        /// <summary>
        /// The listener counts are accepted for the callers' sake; every query runs on its own task.
        /// </summary>
        public DnsServer(IPAddress bindAddress, int udpListenerCount, int tcpListenerCount, int port = 53)
        {
            _endpoint = new IPEndPoint(bindAddress, port);
        }

        public event AsyncEventHandler<QueryReceivedEventArgs> QueryReceived;
        public event AsyncEventHandler<ExceptionEventArgs> ExceptionThrown;

        /// <summary>
        /// Binds both sockets before returning, so an address in use throws here.
        /// </summary>
        public void Start()
        {
            _cancellation = new CancellationTokenSource();
            _udp = new UdpClient(_endpoint);
            try
            {
                _tcp = new TcpListener(_endpoint);
                _tcp.Start();
            }
            catch
            {
                _udp.Close();
                throw;
            }
            var token = _cancellation.Token;
            Task.Run(() => ReceiveUdpAsync(_udp, token));
            Task.Run(() => AcceptTcpAsync(_tcp, token));
        }

        public void Stop()
        {
            _cancellation?.Cancel();
            _udp?.Close();
            _tcp?.Stop();
        }

        public void Dispose() => Stop();

        private async Task ReceiveUdpAsync(UdpClient udp, CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    var received = await udp.ReceiveAsync().ConfigureAwait(false);
                    _ = Task.Run(async () =>
                    {
                        var response = await HandleAsync(received.Buffer, ProtocolType.Udp, received.RemoteEndPoint).ConfigureAwait(false);
                        if (response != null)
                        {
                            await udp.SendAsync(response, response.Length, received.RemoteEndPoint).ConfigureAwait(false);
                        }
                    });
                }
                catch (Exception e)
                {
                    await OnExceptionAsync(token.IsCancellationRequested ? new OperationCanceledException(token) : e).ConfigureAwait(false);
                }
            }
        }

        private async Task AcceptTcpAsync(TcpListener listener, CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    var client = await listener.AcceptTcpClientAsync().ConfigureAwait(false);
                    _ = Task.Run(() => ServeTcpAsync(client, token));
                }
                catch (Exception e)
                {
                    await OnExceptionAsync(token.IsCancellationRequested ? new OperationCanceledException(token) : e).ConfigureAwait(false);
                }
            }
        }

        private async Task ServeTcpAsync(TcpClient client, CancellationToken token)
        {
            using (client)
            {
                try
                {
                    var stream = client.GetStream();
                    byte[] query;
                    // No timeout applies to this connection, so a client that sends nothing keeps
                    // it open; ARSoft's DnsServer closes an idle connection after its Timeout
                    // elapses.
                    while ((query = await DnsClientBase.ReadFrameAsync(stream, token).ConfigureAwait(false)) != null)
                    {
                        var response = await HandleAsync(query, ProtocolType.Tcp, (IPEndPoint)client.Client.RemoteEndPoint).ConfigureAwait(false);
                        if (response == null)
                        {
                            return;
                        }
                        var frame = new byte[response.Length + 2];
                        frame[0] = (byte)(response.Length >> 8);
                        frame[1] = (byte)response.Length;
                        Buffer.BlockCopy(response, 0, frame, 2, response.Length);
                        await stream.WriteAsync(frame, 0, frame.Length, token).ConfigureAwait(false);
                    }
                }
                catch (Exception e)
                {
                    await OnExceptionAsync(e).ConfigureAwait(false);
                }
            }
        }

        private async Task<byte[]> HandleAsync(byte[] data, ProtocolType protocol, IPEndPoint remote)
        {
            DnsMessage query;
            try
            {
                query = DnsMessage.Parse(data);
            }
            catch (Exception e)
            {
                await OnExceptionAsync(e).ConfigureAwait(false);
                return null;
            }

            var args = new QueryReceivedEventArgs(query, protocol, remote);
            try
            {
                var handler = QueryReceived;
                if (handler != null)
                {
                    await handler(this, args).ConfigureAwait(false);
                }
            }
            catch (Exception e)
            {
                await OnExceptionAsync(e).ConfigureAwait(false);
                args.Response = null;
            }

            var response = args.Response as DnsMessage;
            if (response == null)
            {
                response = query.CreateResponseInstance();
                response.ReturnCode = ReturnCode.ServerFailure;
            }
            var bytes = response.Encode();
            // A UDP answer past 512 bytes (or the client's EDNS size) goes out truncated, so the
            // client asks again over TCP.
            var limit = Math.Max(512, (int)(query.EDnsOptions?.UdpPayloadSize ?? 512));
            if (protocol == ProtocolType.Udp && bytes.Length > limit)
            {
                var truncated = query.CreateResponseInstance();
                truncated.IsTruncated = true;
                truncated.ReturnCode = response.ReturnCode;
                bytes = truncated.Encode();
            }
            return bytes;
        }

        private Task OnExceptionAsync(Exception exception)
        {
            var handler = ExceptionThrown;
            return handler == null ? Task.CompletedTask : handler(this, new ExceptionEventArgs(exception));
        }
    }
}
