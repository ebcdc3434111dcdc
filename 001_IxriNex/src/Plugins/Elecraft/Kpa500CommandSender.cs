using IxriNex.AMP;
using IxriNex.Common;
using IxriNex.Plugins.Core;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace IxriNex.Plugins.Elecraft
{
    /// <summary>
    /// Everything the plugin sends to the KPA500: polling on two channels (all replies at the RX
    /// interval; transmit state and watts/SWR at the TX interval while the amplifier transmits in
    /// operate or the radio has announced TX), PTT (^TR) with its watchdog and re-enforcement, operate
    /// (^OS), band from the radio frequency (^BN) and the wake-up (^ON1).
    /// </summary>
    public class Kpa500CommandSender : IDisposable
    {
        private const string TAG = "Kpa500CommandQueue";
        private const string RxPoll = "^ON;^OS;^TQ;^WS;^TM;^FL;^BN;^FC;";
        private const string TxPoll = "^TQ;^WS;";
        /// <summary>
        /// Not polled; asked once per connection.
        /// </summary>
        private const string IdentityQuery = "^SN;^RV;";

        private readonly Kpa500Client _client;
        private readonly CancellationToken _cancellationToken;
        /// <summary>
        /// Released to cut the current poll wait short when the channel changes.
        /// </summary>
        private readonly SemaphoreSlim _wake = new(0);
        private CancellationTokenSource _pollCts;
        private int _rxIntervalMs = 1000;
        private int _txIntervalMs = 20;
        private int _pttWatchdogMs = 10000;
        private bool _skipWakeup;
        private volatile bool _radioAnnouncedTx;
        private volatile bool _deviceTransmitting;
        private volatile bool _radioPtt;
        private volatile bool _enforcePtt;
        private bool _devicePtt;
        private DateTime? _devicePttSince;
        private int _band = -1;

        public Kpa500CommandSender(Kpa500Client client, CancellationToken cancellationToken)
        {
            _client = client;
            _cancellationToken = cancellationToken;
            _client.ConnectionStateChanged += OnConnectionStateChanged;
        }

        private bool FastPolling => _radioAnnouncedTx || _deviceTransmitting;

        public void ConfigurePollingIntervals(int rxIntervalMs, int txIntervalMs, int pttWatchdogMs)
        {
            _rxIntervalMs = rxIntervalMs;
            _txIntervalMs = txIntervalMs;
            _pttWatchdogMs = pttWatchdogMs;
        }

        /// <summary>
        /// With skip set, SendWakeupSequenceAsync sends nothing (e.g. a pass-through link that must not
        /// power the device).
        /// </summary>
        public void ConfigureWakeup(bool skipDeviceWakeup)
        {
            _skipWakeup = skipDeviceWakeup;
        }

        /// <summary>
        /// Asks for the identity when connected (and again after every reconnect) and starts polling.
        /// </summary>
        public Task StartAsync()
        {
            if (_pollCts != null)
                return Task.CompletedTask;

            _pollCts = CancellationTokenSource.CreateLinkedTokenSource(_cancellationToken);
            var token = _pollCts.Token;
            if (_client.IsConnected)
                _client.Send(IdentityQuery);
            _ = Task.Run(() => PollLoop(token));
            return Task.CompletedTask;
        }

        /// <summary>
        /// Stops polling; a PTT still on is released first.
        /// </summary>
        public void Stop()
        {
            if (_radioPtt || _devicePtt)
                SendPtt(false);
            _radioPtt = false;
            _radioAnnouncedTx = false;
            _deviceTransmitting = false;
            _pollCts?.Cancel();
            _pollCts?.Dispose();
            _pollCts = null;
        }

        public void Dispose()
        {
            Stop();
            _client.ConnectionStateChanged -= OnConnectionStateChanged;
        }

        /// <summary>
        /// Powers the amplifier on and asks at once for the power state, unless wake-up is skipped.
        /// </summary>
        public Task SendWakeupSequenceAsync()
        {
            if (!_skipWakeup)
                _client.Send("^ON1;^ON;");
            return Task.CompletedTask;
        }

        /// <summary>
        /// The radio announces TX or RX ahead of keying: polling moves to the TX channel at once rather
        /// than after the next RX poll finds the amplifier transmitting, but only in operate, where
        /// watts and SWR change.
        /// </summary>
        public void SendPriorityCommand(AmpCommand command, KpaPolledStatusData status)
        {
            _radioAnnouncedTx = command != AmpCommand.RX && status.AmpState == AmpOperateState.Operate;
            WakePolling();
        }

        /// <summary>
        /// The amplifier's own report of whether it transmits in operate; see SendPriorityCommand.
        /// </summary>
        public void NotifyHighPriorityChannelIfChanged(bool transmittingInOperate)
        {
            if (_deviceTransmitting == transmittingInOperate)
                return;
            _deviceTransmitting = transmittingInOperate;
            WakePolling();
        }

        /// <summary>
        /// Selects the band that holds the frequency, once per band change; a frequency outside the
        /// amplifier's bands is ignored.
        /// </summary>
        public void SetFrequencyKhz(int frequencyKhz)
        {
            int band = Array.FindIndex(Kpa500StateManager.Bands, b => frequencyKhz >= b.LowKhz && frequencyKhz <= b.HighKhz);
            if (band >= 0 && band != _band && _client.Send($"^BN{band:00};"))
                _band = band;
        }

        public void SendOperateMode(bool operate)
        {
            _client.Send(operate ? "^OS1;^OS;" : "^OS0;^OS;");
        }

        /// <summary>
        /// Keys or releases the amplifier for the radio and resumes PTT re-enforcement.
        /// </summary>
        public void SendTransmit(bool transmit)
        {
            _radioPtt = transmit;
            _enforcePtt = true;
            SendPtt(transmit);
        }

        /// <summary>
        /// The radio went away: the amplifier is released and re-enforcement pauses until the next
        /// SendTransmit.
        /// </summary>
        public void EnforcePttState()
        {
            _enforcePtt = false;
            if (_radioPtt || _devicePtt)
                SendPtt(false);
            _radioPtt = false;
        }

        /// <summary>
        /// PTT watchdog: an amplifier that has reported transmitting for longer than the watchdog
        /// interval is released, whatever the radio asked for.
        /// </summary>
        public void UpdatePttState(bool devicePtt)
        {
            if (!devicePtt)
            {
                _devicePttSince = null;
                return;
            }

            _devicePttSince ??= DateTime.UtcNow;
            if (DateTime.UtcNow - _devicePttSince.Value < TimeSpan.FromMilliseconds(_pttWatchdogMs))
                return;

            Logger.LogWarning(TAG, $"PTT on for more than {_pttWatchdogMs} ms, released by the watchdog");
            _radioPtt = false;
            _devicePttSince = DateTime.UtcNow;
            SendPtt(false);
        }

        /// <summary>
        /// When the amplifier's transmit state changes away from what the radio asked for, the radio's
        /// state is sent again.
        /// </summary>
        public void NotifyPttStateChangedIfNeeded(bool devicePtt)
        {
            bool changed = devicePtt != _devicePtt;
            _devicePtt = devicePtt;
            if (changed && _enforcePtt && devicePtt != _radioPtt)
                SendPtt(_radioPtt);
        }

        private void SendPtt(bool transmit)
        {
            _client.Send(transmit ? "^TR1;^TQ;" : "^TR0;^TQ;");
        }

        private void WakePolling()
        {
            if (_wake.CurrentCount == 0)
                _wake.Release();
        }

        private void OnConnectionStateChanged(PluginConnectionState state)
        {
            if (state == PluginConnectionState.Connected && _pollCts != null)
                _client.Send(IdentityQuery);
        }

        private async Task PollLoop(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                _client.Send(FastPolling ? TxPoll : RxPoll);
                try
                {
                    await _wake.WaitAsync(FastPolling ? _txIntervalMs : _rxIntervalMs, token);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }
    }
}
