using IxriNex.Common;
using IxriNex.Plugins.Core;
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace IxriNex.Plugins.Elecraft
{
    /// <summary>
    /// Link to an Elecraft device that speaks ';'-terminated replies. ConnectAsync opens the link and
    /// keeps reopening it after a loss until Disconnect; subclasses only open the stream (TCP or serial).
    /// Events are raised on the link's background thread.
    /// </summary>
    public abstract class Kpa500Client : IDisposable
    {
        private const string CLASS_NAME = nameof(Kpa500Client);
        /// <summary>
        /// Pause between a failed or lost link and the next attempt.
        /// </summary>
        private const int ReconnectDelayMs = 1000;

        private readonly CancellationToken appExitToken;
        private readonly object streamLock = new();
        private readonly object sendLock = new();
        private Stream? stream;
        private CancellationTokenSource? linkCts;

        /// <summary>
        /// One call per complete reply, with its ';'; whitespace between replies is dropped.
        /// </summary>
        public event Action<string>? ResponseReceived;

        /// <summary>
        /// Raised only on a change: Connecting (first attempt), Connected, Disconnected (link lost or
        /// Disconnect), Reconnecting (retries after a failure or loss).
        /// </summary>
        public event Action<PluginConnectionState>? ConnectionStateChanged;

        public PluginConnectionState State { get; private set; }

        public bool IsConnected
        {
            get
            {
                lock (streamLock)
                    return stream != null;
            }
        }

        protected Kpa500Client(CancellationToken appExitToken)
        {
            this.appExitToken = appExitToken;
        }

        /// <summary>
        /// Opens the device link; throws when the device cannot be reached.
        /// </summary>
        protected abstract Task<Stream> OpenAsync(CancellationToken token);

        /// <summary>
        /// Starts the link and completes after the first attempt, connected or not; later attempts run
        /// in the background. A second call before Disconnect does nothing.
        /// </summary>
        public Task ConnectAsync()
        {
            if (linkCts != null)
                return Task.CompletedTask;

            linkCts = CancellationTokenSource.CreateLinkedTokenSource(appExitToken);
            var firstAttempt = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            var token = linkCts.Token;
            _ = Task.Run(() => LinkLoop(firstAttempt, token));
            return firstAttempt.Task;
        }

        public void Disconnect()
        {
            linkCts?.Cancel();
            linkCts?.Dispose();
            linkCts = null;
            CloseStream(null);
            SetState(PluginConnectionState.Disconnected);
        }

        /// <summary>
        /// Writes the text as it is; false when the link is down or the write fails.
        /// </summary>
        public bool Send(string command)
        {
            Stream? s;
            lock (streamLock)
                s = stream;
            if (s == null)
                return false;

            var data = Encoding.ASCII.GetBytes(command);
            // One writer at a time, so commands from the poll loop and from callers do not interleave.
            lock (sendLock)
            {
                try
                {
                    s.Write(data, 0, data.Length);
                    Logger.LogPlaid(CLASS_NAME, "SEND: " + command);
                    return true;
                }
                catch (Exception ex)
                {
                    Logger.LogVerbose(CLASS_NAME, "Send failed: " + ex.Message);
                    return false;
                }
            }
        }

        private async Task LinkLoop(TaskCompletionSource firstAttempt, CancellationToken token)
        {
            var attemptState = PluginConnectionState.Connecting;
            while (!token.IsCancellationRequested)
            {
                SetState(attemptState);
                attemptState = PluginConnectionState.Reconnecting;
                Stream? opened = null;
                try
                {
                    opened = await OpenAsync(token);
                }
                catch (Exception ex)
                {
                    // Repeats every retry while the device is away, hence the low level.
                    Logger.LogLudicrous(CLASS_NAME, "Open failed: " + ex.Message);
                }

                if (opened != null)
                {
                    lock (streamLock)
                    {
                        // A Disconnect during the open wins: the new stream is dropped.
                        if (!token.IsCancellationRequested)
                            stream = opened;
                    }
                    if (!token.IsCancellationRequested)
                    {
                        SetState(PluginConnectionState.Connected);
                        firstAttempt.TrySetResult();
                        await ReadLoop(opened, token);
                    }
                    CloseStream(opened);
                    if (!token.IsCancellationRequested)
                        SetState(PluginConnectionState.Disconnected);
                }
                firstAttempt.TrySetResult();

                try
                {
                    await Task.Delay(ReconnectDelayMs, token);
                }
                catch (OperationCanceledException)
                {
                }
            }
            firstAttempt.TrySetResult();
        }

        /// <summary>
        /// Returns when the device closes the link, a read fails or the token is cancelled. A reply
        /// split across reads waits in the buffer for its ';'.
        /// </summary>
        private async Task ReadLoop(Stream s, CancellationToken token)
        {
            var buffer = new byte[1024];
            var pending = new StringBuilder();
            try
            {
                int read;
                while ((read = await s.ReadAsync(buffer, 0, buffer.Length, token)) > 0)
                {
                    pending.Append(Encoding.ASCII.GetString(buffer, 0, read));
                    int end;
                    while ((end = pending.ToString().IndexOf(';')) >= 0)
                    {
                        string reply = pending.ToString(0, end + 1).Trim();
                        pending.Remove(0, end + 1);
                        if (reply.Length > 1)
                            ResponseReceived?.Invoke(reply);
                    }
                }
            }
            catch (Exception ex)
            {
                if (!token.IsCancellationRequested)
                    Logger.LogVerbose(CLASS_NAME, "Link lost: " + ex.Message);
            }
        }

        /// <summary>
        /// Closes the current stream, or with a stream given, only that one if it is still current.
        /// </summary>
        private void CloseStream(Stream? only)
        {
            Stream? s;
            lock (streamLock)
            {
                s = only ?? stream;
                if (stream == s)
                    stream = null;
            }
            try
            {
                s?.Dispose();
            }
            catch
            {
            }
        }

        private void SetState(PluginConnectionState state)
        {
            if (State == state)
                return;
            State = state;
            ConnectionStateChanged?.Invoke(state);
        }

        public void Dispose()
        {
            Disconnect();
            ResponseReceived = null;
            ConnectionStateChanged = null;
        }
    }
}
