using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using IxriNex.Common;
using IxriNex.Plugins.Core;

namespace IxriNex.Plugins.PiGpio
{
    /// <summary>
    /// Manages a TCP connection to a pigpiod daemon on a Raspberry Pi.
    /// Automatically reconnects if the connection is lost.
    /// Includes a background reader that receives and logs responses from pigpiod.
    /// Exposes connection state changes for UI components that need to know when hardware is available.
    /// </summary>
    internal class IxriNexPiGpioClient : IDisposable
    {
        /// <summary>
        /// Prefix for every log line written by this class.
        /// </summary>
        private const string CLASS_NAME = nameof(IxriNexPiGpioClient);
        private readonly CancellationToken appExitToken;
        private TcpClient tcpClient;
        private NetworkStream stream;
        private readonly object tcpLock = new();
        /// <summary>
        /// Serializes writes so two commands sent from different threads cannot interleave their
        /// bytes on the stream. It is separate from tcpLock, so a slow write does not block
        /// IsConnected or CloseConnection.
        /// </summary>
        private readonly object sendLock = new();
        private string host = string.Empty;
        private int port;
        private bool reconnectEnabled;
        private Task? reconnectLoop;
        private bool disposed;

        /// <summary>
        /// Event fired when the connection state changes (connected/disconnected).
        /// </summary>
        public event Action<PluginConnectionState>? StateChanged;

        // === Connection state ===
        public PluginConnectionState ConnectionState { get; private set; }

        /// <summary>
        /// Fires StateChanged only on an actual change, so repeated calls with the same
        /// state (as HandleDisconnect makes from both the catch blocks and the end of the reader)
        /// raise one event. Handlers run on the calling thread, which is often the reconnect loop.
        /// </summary>
        private void SetState(PluginConnectionState state)
        {
            if (ConnectionState != state)
            {
                ConnectionState = state;
                StateChanged?.Invoke(state);
            }
        }

        /// <summary>
        /// Returns true if the TCP connection is currently established and connected.
        /// Thread-safe check for use at command dispatch time.
        /// </summary>
        public bool IsConnected
        {
            get
            {
                lock (tcpLock)
                {
                    return (tcpClient?.Connected ?? false) && stream != null;
                }
            }
        }

        public IxriNexPiGpioClient(CancellationToken appExitToken)
        {
            this.appExitToken = appExitToken;
        }

        /// <summary>
        /// Connect to pigpiod and start the reconnection loop.
        /// </summary>
        public async Task ConnectAsync(string host, int port)
        {
            // A second ConnectAsync while the loop is enabled is ignored, so the host and port of the
            // first call stay in use. After CancelAllReconnection or Dispose the flag is false, so calling
            // ConnectAsync again starts a new loop, once the earlier loop has ended: still in its
            // delay, connect or reader step, it would otherwise see the flag set again and go on.
            if (reconnectEnabled)
                return;

            if (reconnectLoop != null)
                await Task.WhenAny(reconnectLoop);

            this.host = host;
            this.port = port;
            this.reconnectEnabled = true;

            // Start the reconnect loop
            reconnectLoop = Task.Run(ReconnectLoop);
        }

        public void CancelAllReconnection()
        {
            reconnectEnabled = false;
            HandleDisconnect();
        }

        /// <summary>
        /// Send a command to pigpiod via TCP.
        /// </summary>
        public Task<bool> SendWhenConnectedAsync(string command)
        {
            // Each command is terminated with Consts.NEWLINE, so one call sends exactly one
            // command line.
            var data = Encoding.UTF8.GetBytes(command + Consts.NEWLINE);

            NetworkStream? ns;
            // Only the reference is copied under tcpLock, and the write happens outside it. If
            // CloseConnection disposes the stream in between, the write throws
            // ObjectDisposedException, which is caught and returns false.
            lock (tcpLock)
            {
                if (tcpClient?.Connected != true || stream == null)
                    return Task.FromResult(false);
                ns = stream;
            }

            lock (sendLock)
            {
                try
                {
                    ns.Write(data, 0, data.Length);
                    return Task.FromResult(true);
                }
                catch (IOException ex)
                {
                    Logger.LogError(CLASS_NAME, $"TCP send failed: {ex.Message}");
                    return Task.FromResult(false);
                }
                catch (ObjectDisposedException)
                {
                    return Task.FromResult(false);
                }
                catch (Exception ex)
                {
                    Logger.LogVerbose(CLASS_NAME, $"TCP send exception: {ex.Message}");
                    return Task.FromResult(false);
                }
            }
        }

        /// <summary>
        /// Same as SendWhenConnectedAsync, but it also logs the outgoing command and logs a socket-level
        /// IOException with the inner SocketException's message.
        /// </summary>
        public bool SendImmediate(string command)
        {
            var data = Encoding.UTF8.GetBytes(command + Consts.NEWLINE);

            NetworkStream? ns;
            lock (tcpLock)
            {
                if (tcpClient?.Connected != true || stream == null)
                    return false;
                ns = stream;
            }

            lock (sendLock)
            {
                try
                {
                    Logger.LogPlaid(CLASS_NAME, $"TCP SEND: {command}");
                    ns.Write(data, 0, data.Length);
                    return true;
                }
                catch (IOException ex) when (ex.InnerException is SocketException se)
                {
                    Logger.LogError(CLASS_NAME, $"TCP send IO failed: {se.Message}");
                    return false;
                }
                catch (IOException ex)
                {
                    Logger.LogError(CLASS_NAME, $"TCP send failed: {ex.Message}");
                    return false;
                }
                catch (ObjectDisposedException)
                {
                    return false;
                }
                catch (Exception ex)
                {
                    Logger.LogVerbose(CLASS_NAME, $"TCP send exception: {ex.Message}");
                    return false;
                }
            }
        }

        // === Reconnect loop ===
        private async Task ReconnectLoop()
        {
            // Each pass connects once and then awaits the reader until the link drops. The loop
            // then retries until CancelAllReconnection, Dispose or app exit clears the condition.
            while (reconnectEnabled && !appExitToken.IsCancellationRequested)
            {
                try
                {
                    SetState(PluginConnectionState.Connecting);
                    lock (tcpLock)
                    {
                        // A new TcpClient is needed for each attempt, because CloseConnection
                        // disposes the previous one and sets the field to null.
                        tcpClient = new TcpClient();
                    }

                    Logger.LogInfo(CLASS_NAME, $"TCP connecting to {host}:{port}");
                    // Cancelling appExitToken aborts a pending connect with
                    // OperationCanceledException, which ends the loop.
                    await tcpClient.ConnectAsync(host, port, appExitToken);

                    if (tcpClient.Connected)
                    {
                        // The stream is assigned before Connected is reported, so a handler of the
                        // Connected state can already send.
                        stream = tcpClient.GetStream();
                        SetState(PluginConnectionState.Connected);
                        Logger.LogInfo(CLASS_NAME, $"TCP connected to {host}:{port}");

                        // Start the background reader
                        await StartReaderLoop();
                    }
                    else
                    {
                        Logger.LogError(CLASS_NAME, $"TCP connection failed to {host}:{port}");
                        SetState(PluginConnectionState.Disconnected);
                        CloseConnection();
                    }
                }
                catch (ObjectDisposedException)
                {
                    // Disposed during connection — exit gracefully
                    break;
                }
                catch (OperationCanceledException)
                {
                    // Cancellation requested during connect — exit gracefully
                    break;
                }
                catch (SocketException)
                {
                    Logger.LogLudicrous(CLASS_NAME, "TCP connection failed");
                    // A refused or unreachable connect is logged at a very low level, because it
                    // repeats every retry while the daemon is down.
                    SetState(PluginConnectionState.Reconnecting);
                    CloseConnection();
                }
                catch (Exception ex)
                {
                    Logger.LogError(CLASS_NAME, $"TCP connect exception: {ex.Message}");
                    SetState(PluginConnectionState.Reconnecting);
                    CloseConnection();
                }

                if (reconnectEnabled && !appExitToken.IsCancellationRequested)
                    await Task.Delay(50, appExitToken);
            }
        }

        // === Background reader for TCP responses ===
        private async Task StartReaderLoop()
        {
            // Bytes are decoded one chunk at a time, so a multi-byte UTF-8 character split across
            // two reads will not decode correctly.
            var buffer = new byte[2048];
            var sb = new System.Text.StringBuilder();

            while (!appExitToken.IsCancellationRequested && stream != null && reconnectEnabled)
            {
                try
                {
                    // Reads stop early when the app exits. A zero-byte read means the daemon
                    // closed its side.
                    int bytesRead = await stream.ReadAsync(buffer, 0, buffer.Length, appExitToken);

                    if (bytesRead > 0)
                    {
                        string chunk = Encoding.UTF8.GetString(buffer, 0, bytesRead);
                        sb.Append(chunk);
                        var current = sb.ToString();

                        int idx = current.IndexOf('\n');
                        // Logs every complete line in the buffer. A trailing partial line stays in
                        // sb until a later read supplies its '\n'. For example, "OK\r\nER" logs
                        // "OK" and keeps "ER".
                        while (idx >= 0)
                        {
                            // Trim removes a '\r' left by CRLF line endings, and blank lines are
                            // skipped.
                            string line = current.Substring(0, idx).Trim();
                            if (line.Length > 0)
                            {
                                Logger.LogPlaid(CLASS_NAME, $"TCP RECV: {line}");
                            }

                            sb.Remove(0, idx + 1);
                            current = sb.ToString();
                            idx = current.IndexOf('\n');
                        }
                    }
                    else
                    {
                        Logger.LogInfo(CLASS_NAME, "TCP connection closed by pigpiod");
                        break;
                    }
                }
                catch (IOException)
                {
                    HandleDisconnect();
                    break;
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (SocketException ex)
                {
                    Logger.LogError(CLASS_NAME, $"TCP receive IO failed: {ex.Message}");
                    HandleDisconnect();
                    break;
                }
                catch (Exception ex)
                {
                    Logger.LogError(CLASS_NAME, $"TCP receive error: {ex.Message}");
                    HandleDisconnect();
                    break;
                }
            }

            // Runs on every exit path, including a normal close, so the connection is always torn
            // down before ReconnectLoop tries again.
            HandleDisconnect();
        }

        private void HandleDisconnect()
        {
            SetState(PluginConnectionState.Disconnected);
            CloseConnection();
        }

        /// <summary>
        /// Each step is guarded on its own, so a failure while disposing one object does not stop
        /// the rest of the teardown. Both fields end as null, which IsConnected and the send
        /// methods treat as disconnected.
        /// </summary>
        private void CloseConnection()
        {
            lock (tcpLock)
            {
                try
                {
                    stream?.Dispose();
                }
                catch
                {
                }

                try
                {
                    tcpClient?.Close();
                }
                catch
                {
                }

                try
                {
                    tcpClient?.Dispose();
                }
                catch
                {
                }

                stream = null;
                tcpClient = null;
            }
        }

        public void Dispose()
        {
            if (disposed)
                return;

            disposed = true;
            reconnectEnabled = false;
            CloseConnection();
            // Dropping the subscribers means no state change raised after disposal reaches them.
            StateChanged = null;
        }
    }
}
