using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace IxriNex.RADIO
{
    /// <summary>
    /// Represents a batch request from a client, tracking expected and collected responses
    /// </summary>
    public class ClientRequest : IDisposable
    {
        private readonly CancellationTokenSource _timeoutCancellation = new CancellationTokenSource();
        private bool _disposed = false;

        // Request information
        private readonly ClientConnection _client;
        private readonly string _batchText;
        private readonly HashSet<string> _expectedPrefixes;
        private readonly List<string> _collectedResponses = new List<string>();
        
        // Priority information
        private bool _isPriority;
        
        // Timeout tracking
        private readonly int _timeoutMs;

        // TCS to await the final aggregated response deterministically
        private readonly TaskCompletionSource<string> _completionTcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);

        /// <summary>
        /// The client that initiated this request
        /// </summary>
        public ClientConnection Client => _client;
        
        /// <summary>
        /// The original batch text sent by the client
        /// </summary>
        public string BatchText => _batchText;

        /// <summary>
        /// Collection of expected response prefixes (e.g., "GetAFv:", "GetTgtPower:")
        /// </summary>
        public HashSet<string> ExpectedPrefixes => _expectedPrefixes;

        /// <summary>
        /// Collection of responses already received from the radio
        /// </summary>
        public List<string> CollectedResponses => _collectedResponses;

        /// <summary>
        /// Whether this request contains any priority commands
        /// </summary>
        public bool IsPriority
        {
            get => _isPriority;
            private set => _isPriority = value;
        }

        /// <summary>
        /// Initializes a new batch request
        /// </summary>
        /// <param name="client">The client that initiated the request</param>
        /// <param name="batchText">The original batch text sent by the client</param>
        /// <param name="priorityCommands">Enumerable of priority commands</param>
        /// <param name="timeoutMs">Timeout in milliseconds</param>
        public ClientRequest(ClientConnection client, string batchText, IEnumerable<string> priorityCommands, int timeoutMs)
        {
            _client = client;
            _batchText = batchText ?? throw new ArgumentNullException(nameof(batchText));
            // Values below 50 ms, including zero and negatives, are raised to 50 ms so at least
            // one polling step always runs.
            _timeoutMs = Math.Max(50, timeoutMs); // Minimum 50ms timeout

            // Each trimmed, non-empty command becomes one expected prefix, and duplicates
            // collapse; e.g. "GetAFv:;GetAFv:; " yields a single entry. A batch of only separators
            // leaves the set empty, so IsComplete is true from the start but Completion is not set
            // until something completes it.
            _expectedPrefixes = new HashSet<string>(
                batchText.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(cmd => cmd.Trim())
                    .Where(cmd => cmd.Length > 0));

            // The batch is urgent when any of its own commands appears in priorityCommands by
            // exact string match; a null list means never urgent.
            if (priorityCommands != null &&
                _expectedPrefixes.Any(cmd => priorityCommands.Contains(cmd)))
            {
                IsPriority = true;
            }
            else
            {
                IsPriority = false;
            }
        }

        /// <summary>
        /// Expose the completion task for the gateway to await
        /// </summary>
        public Task<string> Completion => _completionTcs.Task;

        public bool IsComplete => _expectedPrefixes.Count == 0;

        /// <summary>
        /// Checks whether an incoming message matches one of the expected response prefixes.
        /// If matched, removes prefix from expected list, stores the response and returns true.
        /// </summary>
        public bool TryConsumeResponse(string message)
        {
            if (string.IsNullOrWhiteSpace(message))
                return false;

            bool consumedAny = false;

            // Split message by semicolons to handle potential multiple responses
            var responseItems = message.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(item => item.Trim())
                .Where(item => item.Length > 0);

            foreach (var item in responseItems)
            {
                // Find if this item matches any expected prefix
                var matchedPrefix = _expectedPrefixes.FirstOrDefault(prefix => 
                    item.StartsWith(prefix, StringComparison.Ordinal));

                if (matchedPrefix != null)
                {
                    lock (CollectedResponses)
                    {
                        // Each stored item gets its semicolon back, so string.Concat of the list
                        // rebuilds a reply in the same separated form, e.g. "A:1;B:2;".
                        CollectedResponses.Add(item + ";");
                    }

                    _expectedPrefixes.Remove(matchedPrefix);
                    consumedAny = true;
                }
                else if (_expectedPrefixes.Contains("VOICE") && item.StartsWith("BTLV", StringComparison.OrdinalIgnoreCase))
                {
                    lock (CollectedResponses)
                    {
                        CollectedResponses.Add(item + ";");
                    }

                    _expectedPrefixes.Remove("VOICE");
                    consumedAny = true;
                }
            }

            // The completion task is set once only; TrySetResult ignores later calls, so replies
            // collected after completion do not change the awaited text.
            if (IsComplete)
            {
                CompleteCompletionTaskFromCollected();
            }

            return consumedAny;
        }

        /// <summary>
        /// Add a synthetic response (e.g., from client cache) and consume a specific expected prefix.
        /// If the prefix is not currently expected, it will be added to the expected set and then consumed.
        /// Automatically completes the request if this consumes the last expected prefix.
        /// </summary>
        public void ForceConsume(string prefix, string response)
        {
            // Adding a missing prefix and removing it straight away means a cached reply for an
            // unlisted command is still collected without leaving anything expected.
            if (!_expectedPrefixes.Contains(prefix))
            {
                _expectedPrefixes.Add(prefix);
            }

            lock (CollectedResponses)
            {
                // A response that already ends with a semicolon is stored unchanged, so a second
                // one is never appended.
                CollectedResponses.Add(response.EndsWith(";") ? response : (response + ";"));
            }
            _expectedPrefixes.Remove(prefix);

            // If nothing expected anymore, mark complete
            if (IsComplete)
            {
                CompleteCompletionTaskFromCollected();
            }
        }
        
        /// <summary>
        /// Start the timeout timer
        /// </summary>
        public async Task StartTimeoutTask(Action<ClientRequest> onTimeout)
        {
            // Poll frequently for responses, but wait at least the configured timeout overall
            CancellationToken token;
            try
            {
                // Reading Token after Dispose throws ObjectDisposedException, which ends the wait
                // without calling onTimeout.
                token = _timeoutCancellation.Token;
            }
            catch (ObjectDisposedException)
            {
                // The cancellation token source was already disposed.
                // Silently exit the timeout task.
                return;
            }

            // Start a deterministic wait: we must keep waiting until the configured timeout has elapsed,
            // even if all expected prefixes have been consumed. Polling continues in small steps
            // to allow responsive cancellation via _timeoutCancellation.
            int elapsed = 0;
            // The loop does not stop when IsComplete becomes true; only cancellation ends it
            // early, so onTimeout fires after the full time limit unless CancelTimeoutTimer or
            // Dispose is called.
            while (elapsed < _timeoutMs)
            {
                if (token.IsCancellationRequested)
                    return;

                // The last step is clamped so the total waited equals _timeoutMs exactly; e.g. 120
                // ms waits 50, 50, then 20.
                var step = Math.Min(50, _timeoutMs - elapsed);
                await Task.Delay(step).ConfigureAwait(false);
                elapsed += step;
            }

            // Only invoke timeout action if cancellation was not requested while waiting
            if (!token.IsCancellationRequested)
            {
                onTimeout?.Invoke(this);
            }
        }
        
        /// <summary>
        /// Cancel the timeout timer
        /// </summary>
        public void CancelTimeoutTimer()
        {
            try { _timeoutCancellation?.Cancel(); } catch { }
        }

        internal void CompleteCompletionTask(string aggregated)
        {
            try
            {
                // A null aggregate is reported as an empty string, so awaiters never receive null.
                _completionTcs.TrySetResult(aggregated ?? string.Empty);
            }
            catch { }
        }

        /// <summary>
        /// Complete the completion task using the collected responses.
        /// </summary>
        internal void CompleteCompletionTaskFromCollected()
        {
            try
            {
                _completionTcs.TrySetResult(string.Concat(CollectedResponses));
            }
            catch { }
        }
        
        /// <summary>
        /// Dispose of resources
        /// </summary>
        public void Dispose()
        {
            if (!_disposed)
            {
                _disposed = true;

                // Cancel before disposing
                try { _timeoutCancellation.Cancel(); } catch { }

                // Dispose the CancellationTokenSource
                _timeoutCancellation.Dispose();
            }
        }
    }
}
