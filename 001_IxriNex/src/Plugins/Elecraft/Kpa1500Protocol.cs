using IxriNex.AMP;
using IxriNex.Common;
using IxriNex.Plugins.Core;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace IxriNex.Plugins.Elecraft
{
    /// <summary>
    /// The KPA1500 commands the plugin sends, and the poll loop: one batch of status queries per
    /// RX interval, per TX interval while PTT is on. On each connect of the controller the device
    /// is woken (unless skipped) and asked for its whole state.
    /// </summary>
    public class Kpa1500Protocol : IDisposable
    {
        private const string ModuleName = "Kpa1500CommandQueue";

        /// <summary>
        /// Turns the amplifier off.
        /// </summary>
        public const string CmdShutdown = "^ON0;";
        private const string CmdWakeup = "^ON1;";
        /// <summary>
        /// Operate, PTT, fault, power and SWR, temperature, ATU inline, tuning, antenna.
        /// </summary>
        private const string CmdPoll = "^OS;^TQ;^FL;^WS;^TM;^AT;^TU;^AN;";
        private const string CmdStateExtra = "^FR;^BN;";

        private readonly Kpa1500Controller _controller;
        private readonly CancellationToken _cancellationToken;
        private CancellationTokenSource? _pollCts;
        private int _pollingRxMs = 1000;
        private int _pollingTxMs = 20;
        private int _watchdogMs = 10000;
        private bool _skipWakeup;
        private bool _watchdogEnabled = true;
        private bool _radioPtt;
        private DateTime _pttConfirmedUtc;
        private int _frequencyKhz;

        public Kpa1500Protocol(Kpa1500Controller controller, CancellationToken cancellationToken)
        {
            _controller = controller;
            _cancellationToken = cancellationToken;
            _controller.ConnectionStateChanged += OnConnectionStateChanged;
        }

        public void ConfigurePolling(int rxMs, int txMs, int pttWatchdogMs)
        {
            _pollingRxMs = rxMs;
            _pollingTxMs = txMs;
            _watchdogMs = pttWatchdogMs;
        }

        public void ConfigureSkipDeviceWakeup(bool skip) => _skipWakeup = skip;

        public Task StartAsync()
        {
            StopPolling();
            _pollCts = CancellationTokenSource.CreateLinkedTokenSource(_cancellationToken);
            _ = PollLoopAsync(_pollCts.Token);
            return Task.CompletedTask;
        }

        public void StopPolling()
        {
            _pollCts?.Cancel();
            _pollCts?.Dispose();
            _pollCts = null;
        }

        public Task RequestStateAfterReconnectAsync()
        {
            if (!_skipWakeup)
                _controller.SendCommand(CmdWakeup);
            _controller.SendCommand(CmdPoll + CmdStateExtra);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Polls at once; TX in operate also switches to the TX polling interval, RX back.
        /// </summary>
        public void PollCommand(AmpCommand command, bool isInOperate)
        {
            SetRadioPtt(command != AmpCommand.RX && isInOperate);
            _controller.SendCommand(CmdPoll);
        }

        /// <summary>
        /// Radio-side PTT: polling runs at the TX interval while it is on.
        /// </summary>
        public void SetRadioPtt(bool isPtt)
        {
            _radioPtt = isPtt;
            _pttConfirmedUtc = DateTime.UtcNow;
        }

        /// <summary>
        /// PTT reported by the device; while it stays on, the watchdog does not end the radio-side
        /// PTT.
        /// </summary>
        public void UpdateDevicePtt(bool isPtt)
        {
            if (isPtt)
                _pttConfirmedUtc = DateTime.UtcNow;
        }

        public void DisableWatchdog() => _watchdogEnabled = false;

        public void SetOperateState(bool operate) => _controller.SendCommand(operate ? "^OS1;" : "^OS0;");

        public void SetInline(bool inline) => _controller.SendCommand(inline ? "^AT1;" : "^AT0;");

        public void SetTune(bool start) => _controller.SendCommand(start ? "^TU1;" : "^TU0;");

        /// <summary>
        /// Sent only when it differs from the last frequency sent or reported.
        /// </summary>
        public void SetFrequencyKhz(int frequencyKhz)
        {
            if (frequencyKhz == _frequencyKhz)
                return;
            _frequencyKhz = frequencyKhz;
            _controller.SendCommand($"^FR{frequencyKhz:D5};");
        }

        private void OnConnectionStateChanged(PluginConnectionState state)
        {
            if (state == PluginConnectionState.Connected)
                _ = RequestStateAfterReconnectAsync();
        }

        private async Task PollLoopAsync(CancellationToken token)
        {
            try
            {
                while (!token.IsCancellationRequested)
                {
                    // A radio-side PTT the device has not confirmed for the watchdog interval is
                    // taken as lost, and polling goes back to the RX interval.
                    if (_watchdogEnabled && _radioPtt && DateTime.UtcNow - _pttConfirmedUtc > TimeSpan.FromMilliseconds(_watchdogMs))
                    {
                        _radioPtt = false;
                        Logger.LogWarning(ModuleName, "PTT watchdog: PTT not confirmed by the device, back to RX polling");
                    }

                    if (_controller.IsConnected)
                        _controller.SendCommand(CmdPoll);
                    await Task.Delay(_radioPtt ? _pollingTxMs : _pollingRxMs, token);
                }
            }
            catch (OperationCanceledException)
            {
            }
        }

        public void Dispose()
        {
            StopPolling();
            _controller.ConnectionStateChanged -= OnConnectionStateChanged;
        }
    }
}
