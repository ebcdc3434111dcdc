using IxriNex.Common;
using IxriNex.RADIO;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace IxriNex.Controllers
{
    /// <summary>
    /// Shares one TCP link to a device among several TCP clients. Each ';'-terminated command a
    /// client sends is one request (a ClientRequest) and goes to the device as it is; each reply
    /// ("^OS1;") goes to the oldest waiting request that expects its prefix ("^OS"), priority
    /// requests first, and from there to that request's client. A request nothing answers ends
    /// when its time is up or when its client sends the same again; replies nobody waits for are
    /// dropped. Clients can connect only while the device link is up and are closed when it drops,
    /// so a client's own connect tells it whether the device can be reached.
    /// </summary>
    public class TcpMultiplexServer : IDisposable
    {
        private const string ModuleName = "TcpMultiplexServer";

        private readonly int _listenPort;
        private readonly string _upstreamHost;
        private readonly int _upstreamPort;
        private readonly int _maxConnections;
        private readonly int _requestTimeoutMs;
        private readonly bool _autoReconnect;
        private readonly int _reconnectBackoffFactor;
        private readonly int _reconnectDelayMs;
        private readonly int _maxReconnectDelayMs;
        private readonly IEnumerable<string>? _priorityCommands;
        private readonly string? _listenAddress;
        private readonly int _listenBacklog;
        private readonly int _clientSendTimeoutMs;
        private readonly string? _upstreamConnectCommand;
        private readonly bool _allowExternalClients;
        private readonly int _linkCheckIntervalMs;
        private readonly int _upstreamConnectTimeoutMs;
        private readonly CancellationToken _cancellationToken;

        private readonly List<ClientConnection> _clients = new List<ClientConnection>();
        private readonly List<ClientRequest> _pending = new List<ClientRequest>();
        private readonly SemaphoreSlim _upstreamSendLock = new SemaphoreSlim(1, 1);
        private NetworkStream? _upstream;
        private TcpListener? _listener;
        private CancellationTokenSource? _cts;
        private Task _acceptTask = Task.CompletedTask;
        private Task _upstreamTask = Task.CompletedTask;

        /// <param name="listenPort">Port the sharing clients connect to.</param>
        /// <param name="upstreamHost">Device address.</param>
        /// <param name="upstreamPort">Device port.</param>
        /// <param name="maxConnections">Clients served at once; a further one is closed.</param>
        /// <param name="requestTimeoutMs">How long a request waits for its reply.</param>
        /// <param name="autoReconnect">Connect to the device again after a failed connect or a lost link.</param>
        /// <param name="reconnectBackoffFactor">The wait before reconnecting grows by this factor after each failure ...</param>
        /// <param name="reconnectDelayMs">... from this first wait ...</param>
        /// <param name="maxReconnectDelayMs">... up to this.</param>
        /// <param name="priorityCommands">Commands whose requests take matching replies first; null: none.</param>
        /// <param name="listenAddress">Address to listen on; null: all.</param>
        /// <param name="listenBacklog">Connections the listener queues before they are accepted.</param>
        /// <param name="clientSendTimeoutMs">Send timeout on client sockets, so a stalled client cannot hold up the device's replies.</param>
        /// <param name="upstreamConnectCommand">Sent to the device after each connect; null: nothing.</param>
        /// <param name="allowExternalClients">False serves only clients on 127.0.0.1.</param>
        /// <param name="linkCheckIntervalMs">How often a new client, accepted while the device link is down, checks for it.</param>
        /// <param name="upstreamConnectTimeoutMs">Limit on one connect to the device, and on a new client's wait for the link.</param>
        /// <param name="cancellationToken">Application exit.</param>
        public TcpMultiplexServer(int listenPort, string upstreamHost, int upstreamPort, int maxConnections, int requestTimeoutMs,
            bool autoReconnect, int reconnectBackoffFactor, int reconnectDelayMs, int maxReconnectDelayMs,
            IEnumerable<string>? priorityCommands, string? listenAddress, int listenBacklog, int clientSendTimeoutMs,
            string? upstreamConnectCommand, bool allowExternalClients, int linkCheckIntervalMs, int upstreamConnectTimeoutMs,
            CancellationToken cancellationToken)
        {
            _listenPort = listenPort;
            _upstreamHost = upstreamHost;
            _upstreamPort = upstreamPort;
            _maxConnections = maxConnections;
            _requestTimeoutMs = requestTimeoutMs;
            _autoReconnect = autoReconnect;
            _reconnectBackoffFactor = reconnectBackoffFactor;
            _reconnectDelayMs = reconnectDelayMs;
            _maxReconnectDelayMs = maxReconnectDelayMs;
            _priorityCommands = priorityCommands;
            _listenAddress = listenAddress;
            _listenBacklog = listenBacklog;
            _clientSendTimeoutMs = clientSendTimeoutMs;
            _upstreamConnectCommand = upstreamConnectCommand;
            _allowExternalClients = allowExternalClients;
            _linkCheckIntervalMs = linkCheckIntervalMs;
            _upstreamConnectTimeoutMs = upstreamConnectTimeoutMs;
            _cancellationToken = cancellationToken;
        }

        public void Start()
        {
            if (_cts != null)
                return;
            _cts = CancellationTokenSource.CreateLinkedTokenSource(_cancellationToken);
            _listener = new TcpListener(_listenAddress == null ? IPAddress.Any : IPAddress.Parse(_listenAddress), _listenPort);
            _upstreamTask = UpstreamLoopAsync(_cts.Token);
            Logger.LogInfo(ModuleName, $"Listening on port {_listenPort} while device {_upstreamHost}:{_upstreamPort} is connected");
        }

        public async Task Stop()
        {
            var cts = _cts;
            if (cts == null)
                return;
            _cts = null;
            cts.Cancel();
            _listener?.Stop();
            CloseClients();
            try
            {
                await Task.WhenAll(_acceptTask, _upstreamTask);
            }
            catch (Exception ex)
            {
                Logger.LogVerbose(ModuleName, $"Stop: {ex.Message}");
            }
            cts.Dispose();
        }

        private async Task AcceptLoopAsync(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                ClientConnection? client = null;
                try
                {
                    client = new ClientConnection(await _listener!.AcceptTcpClientAsync(token));
                    for (int waited = 0; _upstream == null && waited < _upstreamConnectTimeoutMs; waited += _linkCheckIntervalMs)
                        await Task.Delay(_linkCheckIntervalMs, token);
                }
                catch (Exception)
                {
                    client?.Close();
                    break;
                }

                string? refusal = _upstream == null ? "device not connected"
                    : !_allowExternalClients && !client.IsLocal ? "external clients not allowed"
                    : null;
                lock (_clients)
                {
                    if (refusal == null && _clients.Count >= _maxConnections)
                        refusal = $"{_maxConnections} clients already connected";
                    if (refusal == null)
                        _clients.Add(client);
                }
                if (refusal != null)
                {
                    Logger.LogInfo(ModuleName, $"Client {client.Id} refused: {refusal}");
                    client.Close();
                    continue;
                }
                client.Client.SendTimeout = _clientSendTimeoutMs;
                _ = ServeClientAsync(client, token);
            }
        }

        private async Task ServeClientAsync(ClientConnection client, CancellationToken token)
        {
            var buffer = new byte[4096];
            var text = new StringBuilder();
            try
            {
                var stream = client.Client.GetStream();
                int count;
                while ((count = await stream.ReadAsync(buffer, token)) > 0)
                {
                    text.Append(Encoding.ASCII.GetString(buffer, 0, count));
                    int end = text.ToString().LastIndexOf(';');
                    if (end < 0)
                        continue;
                    var commands = text.ToString(0, end + 1);
                    text.Remove(0, end + 1);
                    await ForwardAsync(client, commands);
                }
            }
            catch (Exception ex)
            {
                Logger.LogVerbose(ModuleName, $"Client {client.Id}: {ex.Message}");
            }
            lock (_clients)
                _clients.Remove(client);
            client.Close();
            Logger.LogVerbose(ModuleName, $"Client {client.Id} disconnected");
        }

        /// <summary>
        /// One request per command, so a set command the device never answers holds up no reply.
        /// The requests are queued under the send lock, so they wait in the order the device gets
        /// them.
        /// </summary>
        private async Task ForwardAsync(ClientConnection client, string text)
        {
            var requests = text.Split(';', StringSplitOptions.RemoveEmptyEntries)
                .Select(command => new ClientRequest(client, command + ";", _priorityCommands, _requestTimeoutMs)).ToList();
            await SendUpstreamAsync(text, () =>
            {
                lock (_pending)
                {
                    // A client asking the same again has given up on its earlier ask (a poll the
                    // device let pass while it was off); left waiting, that ask would take the reply
                    // to the next client's and push every later reply back by one.
                    _pending.RemoveAll(p => p.Client == client && requests.Any(r => r.BatchText == p.BatchText));
                    _pending.AddRange(requests);
                }
            });
            foreach (var request in requests)
                _ = request.StartTimeoutTask(EndRequest);
        }

        /// <summary>
        /// Ends a request that ran out of time.
        /// </summary>
        private void EndRequest(ClientRequest request)
        {
            lock (_pending)
                _pending.Remove(request);
            Logger.LogVerbose(ModuleName, $"Request of client {request.Client.Id} ended unanswered: {request.BatchText}");
            request.Dispose();
        }

        private async Task SendUpstreamAsync(string text, Action? beforeWrite = null)
        {
            await _upstreamSendLock.WaitAsync();
            try
            {
                beforeWrite?.Invoke();
                if (_upstream != null)
                    await _upstream.WriteAsync(Encoding.ASCII.GetBytes(text));
            }
            catch (Exception ex)
            {
                Logger.LogVerbose(ModuleName, $"Send to device failed: {ex.Message}");
            }
            finally
            {
                _upstreamSendLock.Release();
            }
        }

        private async Task UpstreamLoopAsync(CancellationToken token)
        {
            var delay = _reconnectDelayMs;
            while (!token.IsCancellationRequested)
            {
                using (var tcp = new TcpClient())
                {
                    try
                    {
                        await tcp.ConnectAsync(_upstreamHost, _upstreamPort, token).AsTask()
                            .WaitAsync(TimeSpan.FromMilliseconds(_upstreamConnectTimeoutMs), token);
                        _upstream = tcp.GetStream();
                        _listener!.Start(_listenBacklog);
                        _acceptTask = AcceptLoopAsync(token);
                        delay = _reconnectDelayMs;
                        Logger.LogInfo(ModuleName, $"Connected to device {_upstreamHost}:{_upstreamPort}");
                        if (_upstreamConnectCommand != null)
                            await SendUpstreamAsync(_upstreamConnectCommand);
                        await ReadUpstreamAsync(_upstream, token);
                    }
                    catch (Exception ex)
                    {
                        Logger.LogVerbose(ModuleName, $"Device link: {ex.Message}");
                    }
                }

                if (_upstream != null)
                {
                    _upstream = null;
                    _listener!.Stop();
                    CloseClients();
                    Logger.LogInfo(ModuleName, "Device link lost, clients closed");
                }
                if (!_autoReconnect)
                    break;
                try
                {
                    await Task.Delay(delay, token);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                delay = Math.Min(delay * _reconnectBackoffFactor, _maxReconnectDelayMs);
            }
        }

        private async Task ReadUpstreamAsync(NetworkStream stream, CancellationToken token)
        {
            var buffer = new byte[4096];
            var text = new StringBuilder();
            int count;
            while ((count = await stream.ReadAsync(buffer, token)) > 0)
            {
                text.Append(Encoding.ASCII.GetString(buffer, 0, count));
                int end;
                while ((end = text.ToString().IndexOf(';')) >= 0)
                {
                    Route(text.ToString(0, end + 1));
                    text.Remove(0, end + 1);
                }
            }
        }

        /// <summary>
        /// Runs on the device reader, so each client gets its replies in the order the device sent
        /// them.
        /// </summary>
        private void Route(string reply)
        {
            ClientRequest? request;
            lock (_pending)
            {
                // OrderByDescending is stable, so within each class the oldest request comes first.
                // A reply equal to a request's own command does not answer it: the device does not
                // echo set commands ("^FR14200;"), so such a reply answers a query ("^FR;").
                request = _pending.OrderByDescending(r => r.IsPriority)
                    .FirstOrDefault(r => r.BatchText != reply && r.TryConsumeResponse(reply));
                if (request != null)
                    _pending.Remove(request);
            }
            if (request == null)
            {
                Logger.LogLudicrous(ModuleName, $"Reply nobody waits for dropped: {reply}");
                return;
            }
            request.Dispose();
            try
            {
                request.Client.Client.GetStream().Write(Encoding.ASCII.GetBytes(reply));
            }
            catch (Exception ex)
            {
                Logger.LogVerbose(ModuleName, $"Reply to client {request.Client.Id} failed: {ex.Message}");
            }
        }

        private void CloseClients()
        {
            lock (_clients)
            {
                foreach (var client in _clients)
                    client.Close();
                _clients.Clear();
            }
        }

        public void Dispose()
        {
            Stop().Wait(TimeSpan.FromSeconds(5));
            _upstreamSendLock.Dispose();
        }
    }
}
