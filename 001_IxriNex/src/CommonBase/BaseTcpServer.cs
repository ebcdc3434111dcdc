/*
 * Runs a line-based ASCII TCP server for a subclass that supplies the event-args type and a log
 * prefix. StartAsync opens a listener on all interfaces and starts an accept loop. Each accepted
 * client gets a cached auto-flushing writer, an optional banner line and its own read-loop task.
 * Every received line is trimmed, wrapped by CreateDataReceivedEventArgs and raised as
 * DataReceived. Replies reach only clients given a tag through AssignTagName. The client list,
 * writer map and tag map are shared by the accept loop, handler tasks and public callers, and all
 * three are guarded by locking the client list.
 */
using IxriNex.AMP;
using IxriNex.Common;
using IxriNex.Helpers;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace IxriNex.CommonBase
{
    public abstract class BaseTcpServer<TEventArgs> where TEventArgs : EventArgs
    {
        private TcpListener? _listener;
        /// <summary>
        /// Tracks the accept-loop task and every client handler task, so StopAsync can await them
        /// all together.
        /// </summary>
        private readonly TaskTracker _tasks;
        private readonly CancellationToken _emuToken;
        /// <summary>
        /// Locking this list also guards _clientWriters and _clientsByTag.
        /// </summary>
        private readonly List<TcpClient> _clients;
        /// <summary>
        /// Holds one writer per client, created at accept and reused for the banner and every
        /// reply; it is disposed when the client's handler exits or on stop.
        /// </summary>
        private readonly Dictionary<TcpClient, StreamWriter> _clientWriters;
        /// <summary>
        /// Tags compare ordinally ignoring case, so "Radio" and "radio" share one entry; a client
        /// may hold several tags, but a tag maps to only one client.
        /// </summary>
        private readonly Dictionary<string, TcpClient> _clientsByTag;
        private readonly int _port;
        private readonly string _sourceName;
        private bool _isStarted;

        private EventHandler<TEventArgs>? _dataReceived;
        private EventHandler<ConnectionStatusChangedEventArgs>? _radioConnectionStatusChanged;
        private EventHandler? _allClientsDisconnected;

        public event EventHandler<TEventArgs> DataReceived { add => _dataReceived += value; remove => _dataReceived -= value; }
        public event EventHandler<ConnectionStatusChangedEventArgs> RadioConnectionStatusChanged { add => _radioConnectionStatusChanged += value; remove => _radioConnectionStatusChanged -= value; }
        public event EventHandler AllClientsDisconnected { add => _allClientsDisconnected += value; remove => _allClientsDisconnected -= value; }
        /// <summary>
        /// Counts clients that are registered and whose handler has not yet run its cleanup.
        /// </summary>
        public int ClientCount { get { lock (_clients) { return _clients.Count; } } }

        protected BaseTcpServer(int port, CancellationToken emuToken)
        {
            _tasks = new TaskTracker();
            _clients = new List<TcpClient>();
            _clientWriters = new Dictionary<TcpClient, StreamWriter>();
            _clientsByTag = new Dictionary<string, TcpClient>(StringComparer.OrdinalIgnoreCase);
            _port = port;
            _emuToken = emuToken;
            // Uses the runtime type, so log lines show the concrete subclass name rather than the
            // base class.
            _sourceName = GetType().Name;
        }

        protected abstract TEventArgs CreateDataReceivedEventArgs(string data, TcpClient client);

        protected abstract string GetServerTypePrefix();

        protected virtual LogLevel GetStartLogLevel() => LogLevel.Info;
        protected virtual LogLevel GetClientConnectionLogLevel() => LogLevel.Verbose;

        /// <summary>
        /// Returning null sends no banner; any other string is written as one line to each new
        /// client before its read loop starts.
        /// </summary>
        protected virtual string? GetConnectionBanner() => null;

        protected virtual void OnDataReceived(TEventArgs e)
        {
            _dataReceived?.Invoke(this, e);
        }

        protected virtual void RaiseRadioConnectionStatusChanged(ConnectionStatus status, SourceOfStatusData sourceOfStatusData)
        {
            var args = new ConnectionStatusChangedEventArgs(status, sourceOfStatusData);
            _radioConnectionStatusChanged?.Invoke(this, args);
        }

        public bool IsConnected()
        {
            lock (_clients)
            {
                // Reports false once the shared token is cancelled, even while clients are still
                // registered.
                return _clients.Count > 0 && !_emuToken.IsCancellationRequested;
            }
        }

        public async Task StartAsync()
        {
            // A repeated call only logs, so a second listener is never opened on the same port.
            if (_isStarted)
            {
                Logger.LogVerbose(_sourceName, $"{GetServerTypePrefix()} already started");
                return;
            }

            LogAtLevel(GetStartLogLevel(), $"Starting {GetServerTypePrefix()} on port {_port}");

            _isStarted = true;
            _listener = new TcpListener(IPAddress.Any, _port);
            _listener.Start();

            // The token is passed to Task.Run, so the loop never starts if cancellation was
            // already requested.
            _tasks.Add(Task.Run(AcceptClientsLoop, _emuToken));
        }

        public async Task StopAsync()
        {
            if (!_isStarted)
                return;

            // Clearing the flag first lets the accept loop fall out on its next condition check.
            _isStarted = false;

            Logger.LogLudicrous(_sourceName, $"Stopping TCP Server");


            // Stop listener first so no new connections are accepted
            try
            {
                // Stopping the listener makes a pending accept throw, and the loop then exits
                // because _isStarted is false.
                _listener?.Stop();
                _listener = null;
            }
            catch (Exception ex)
            {
                Logger.LogVerbose(_sourceName, $"{GetServerTypePrefix()} Error stopping TCP listener: {ex.Message}");
            }

            // Close all client connections to unblock any waiting ReadLineAsync calls
            lock (_clients)
            {
                // Dispose all cached stream writers
                foreach (var writer in _clientWriters.Values)
                {
                    try { writer.Dispose(); } catch { }
                }
                _clientWriters.Clear();

                foreach (var client in _clients)
                {
                    try
                    {
                        // Closing the socket ends the handler's pending read, so that handler's
                        // finally block unregisters the client.
                        client.Close();
                    }
                    catch { }
                }
                // Don't clear _clients here - let the client tasks do that when they exit
            }

            // Wait for all tasks - they should exit quickly now
            try
            {
                // After 30 seconds, WaitAsync throws TimeoutException while the tasks keep
                // running, and shutdown continues regardless.
                await Task.WhenAll(_tasks).WaitAsync(TimeSpan.FromSeconds(30));
            }
            catch (TimeoutException)
            {
                Logger.LogWarning(_sourceName, $"{GetServerTypePrefix()} Some handlers did not stop within 30s - forcing shutdown");
            }
            catch (Exception)
            {
                // Ignore other exceptions during shutdown
            }

            lock (_clients)
            {
                // Drops entries left by any handlers that were still running when the wait ended.
                _clients.Clear();
                _clientsByTag.Clear();
            }
        }

        private async Task AcceptClientsLoop()
        {
            while (_isStarted && !_emuToken.IsCancellationRequested)
            {
                try
                {
                    var client = await _listener!.AcceptTcpClientAsync(_emuToken);

                    // AutoFlush makes each WriteLineAsync reach the socket immediately, without an
                    // explicit flush.
                    var writer = new StreamWriter(client.GetStream(), Encoding.ASCII) { AutoFlush = true };
                    lock (_clients)
                    {
                        // The client is registered before its handler starts, so the handler's
                        // cleanup always finds it.
                        _clients.Add(client);
                        _clientWriters[client] = writer;
                    }

                    LogAtLevel(GetClientConnectionLogLevel(), $"{GetServerTypePrefix()} - Accepted new client connection from {IPEndPointExtensions.GetIP(client.Client.RemoteEndPoint)}");

                    // A client gone before its banner still gets its handler, whose cleanup
                    // closes and unregisters it.
                    var banner = GetConnectionBanner();
                    if (banner != null)
                        try { await writer.WriteLineAsync(banner); } catch (IOException) { }

                    _tasks.Add(Task.Run(() => HandleClientAsync(client), _emuToken));
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (ObjectDisposedException)
                {
                    break;
                }
                catch (Exception)
                {
                    // Other accept errors wait 500 ms before retrying, so a persistent fault does
                    // not spin the loop.
                    await Task.Delay(500);
                }
            }
        }

        private async Task HandleClientAsync(TcpClient client)
        {
            try
            {
                using var streamToClient = client.GetStream();
                using var messageReader = new StreamReader(streamToClient, Encoding.ASCII);

                while (!_emuToken.IsCancellationRequested && client.Connected)
                {
                    // Returns null when the client closes its side, which ends the loop normally.
                    var message = await messageReader.ReadLineAsync(_emuToken);
                    if (message is null)
                        break;


                    Logger.LogPlaid(_sourceName, $"{GetServerTypePrefix()} received from {_port}: {message}");

                    // Trim removes surrounding whitespace, e.g. "  FA;  " becomes "FA;". The event
                    // is raised on this client's task, so subscribers may run concurrently for
                    // different clients.
                    OnDataReceived(CreateDataReceivedEventArgs(message.Trim(), client));
                }
            }
            catch (Exception)
            {
                // Client disconnected or network error - this is normal
            }
            finally
            {
                // Always clean up the client, regardless of how we exit
                Logger.LogVerbose(_sourceName, $"DELETE this client from our list {GetServerTypePrefix()}");

                // The count is read inside the lock, so the zero check below matches the state
                // just after this removal.
                int remainingCount;
                lock (_clients)
                {
                    _clients.Remove(client);

                    // Remove from cached writers
                    if (_clientWriters.TryGetValue(client, out var writer))
                    {
                        try { writer.Dispose(); } catch { }
                        _clientWriters.Remove(client);
                    }

                    // Remove any tag assignments for this client
                    foreach (var kvp in new Dictionary<string, TcpClient>(_clientsByTag))
                    {
                        if (kvp.Value == client)
                            _clientsByTag.Remove(kvp.Key);
                    }

                    remainingCount = _clients.Count;
                }

                // The socket is closed outside the lock, so other callers are not held up by it.
                try { client.Close(); } catch { }

                // Skip sending disconnection message if we're shutting down
                if (!_emuToken.IsCancellationRequested)
                {
                    // Raised for every departing client, even when others remain connected.
                    RaiseRadioConnectionStatusChanged(ConnectionStatus.Disconnected, SourceOfStatusData.FromRadio);
                }

                // Unlike the status event, this one also fires during shutdown when the last
                // client leaves.
                if (remainingCount == 0)
                {
                    _allClientsDisconnected?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Does nothing for a client that has already been unregistered. Reusing an existing tag
        /// moves it to the new client.
        /// </summary>
        public void AssignTagName(TcpClient client, string tagName)
        {
            lock (_clients)
            {
                if (_clients.Contains(client))
                {
                    _clientsByTag[tagName] = client;
                    Logger.LogLudicrous(_sourceName, $"assigned tag '{tagName}' to client port {IPEndPointExtensions.GetPort(client.Client.RemoteEndPoint)}");
                }
            }
        }

        /// <summary>
        /// Returns silently on cancellation, an unknown tag or a missing writer. Lookups happen
        /// under the lock, but the write happens outside it, so one slow client cannot block the
        /// others.
        /// </summary>
        public async Task ReplyToClient(string message, string tagName)
        {
            // Check if shutdown started before attempting send
            if (_emuToken.IsCancellationRequested)
                return;

            StreamWriter? writer;
            lock (_clients)
            {
                if (!_clientsByTag.TryGetValue(tagName, out var client))
                    return;

                if (!_clientWriters.TryGetValue(client, out writer))
                    return;
            }

            try
            {
                await writer.WriteLineAsync(message);

                Logger.LogPlaid(_sourceName, $"{GetServerTypePrefix()} sent to {tagName}:{_port}: {message}");
            }
            catch (Exception ex)
            {
                Logger.LogError(_sourceName, $"error sending to client {tagName}: {ex.Message}");
            }
        }

        /// <summary>
        /// Any level not matched below is logged at Info.
        /// </summary>
        private void LogAtLevel(LogLevel level, string message)
        {
            switch (level)
            {
                case LogLevel.Ludicrous:
                    Logger.LogLudicrous(_sourceName, message);
                    break;
                case LogLevel.Plaid:
                    Logger.LogPlaid(_sourceName, message);
                    break;
                case LogLevel.Verbose:
                    Logger.LogVerbose(_sourceName, message);
                    break;
                case LogLevel.Info:
                    Logger.LogInfo(_sourceName, message);
                    break;
                case LogLevel.Error:
                    Logger.LogError(_sourceName, message);
                    break;
                default:
                    Logger.LogInfo(_sourceName, message);
                    break;
            }
        }
    }
}
