/*
 * Adapts an Elecraft KPA1500 amplifier with tuner to the host's amplifier and tuner plugin
 * interface. InitializeAsync builds a connection controller, a protocol layer on top of it, a
 * status parser and a status object. StartAsync then connects and starts the protocol. Text from
 * the controller's DataReceived goes through the parser into the shared status, and the plugin
 * then raises amplifier, tuner, device-data and meter events. An optional multiplex server sits
 * between the plugin and the device. InitializeAsync must run before StartAsync, and StopAsync and
 * Dispose take the pieces apart again.
 */
using IxriNex.Controllers;
using IxriNex.Common;
using IxriNex.Plugins.Core;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace IxriNex.Plugins.Elecraft
{
    /// <summary>
    /// This attribute metadata repeats the _info field below, so both must be changed together when
    /// the version, capability or UI sections change.
    /// </summary>
    [PluginInfo(PluginId, "Elecraft KPA1500",
        Version = "1.0.0",
        Manufacturer = "Elecraft",
        Capability = PluginCapability.AmplifierAndTuner,
        Description = "Elecraft KPA1500 - 1500W amplifier with built-in ATU",
        UiSections = PluginUiSection.Tcp | PluginUiSection.Reconnect | PluginUiSection.Wol | PluginUiSection.TcpMultiplex | PluginUiSection.Protocol | PluginUiSection.Shutdown)]
    public class Kpa1500Plugin : IAmplifierTunerPlugin
    {
        public const string PluginId = "elecraft.kpa1500";
        private const string ModuleName = "Kpa1500Plugin";

        /// <summary>
        /// Unlike the attribute, _info also names Kpa1500Configuration as the configuration type
        /// that InitializeAsync expects.
        /// </summary>
        private readonly PluginInfo _info = new PluginInfo
        {
            Id = PluginId,
            Name = "Elecraft KPA1500",
            Version = "1.0.0",
            Manufacturer = "Elecraft",
            Capability = PluginCapability.AmplifierAndTuner,
            Description = "Elecraft KPA1500 - 1500W amplifier with built-in ATU",
            ConfigurationType = typeof(Kpa1500Configuration),
            UiSections = PluginUiSection.Tcp | PluginUiSection.Reconnect | PluginUiSection.Wol | PluginUiSection.TcpMultiplex | PluginUiSection.Protocol | PluginUiSection.Shutdown
        };

        /// <summary>
        /// The token given to the constructor, not the one passed to InitializeAsync, is the one
        /// handed to the controller, the protocol and the multiplex server, and the one checked
        /// during StartAsync.
        /// </summary>
        private readonly CancellationToken _cancellationToken;
        private Kpa1500Controller? _controller;
        private Kpa1500Protocol? _protocol;
        private Kpa1500StatusParser? _statusParser;
        private Kpa1500Status? _status;
        private Kpa1500Configuration? _configuration;
        private TcpMultiplexServer? _tcpMultiplexServer;
        private bool _radioConnected = false;
        private bool _disposed = false;
        /// <summary>
        /// Makes StopAsync run once per start. StartAsync clears it so a restarted plugin can be
        /// stopped again, and Dispose reads it to decide whether a stop is still needed.
        /// </summary>
        private bool _stopCompleted = false;
        /// <summary>
        /// Stays true until InitializeAsync copies the configured value.
        /// </summary>
        private bool _disableControlsOnDisconnect = true;

        public PluginInfo Info => _info;
        /// <summary>
        /// Before InitializeAsync there is no controller, so the state reads as Disconnected.
        /// </summary>
        public PluginConnectionState ConnectionState => _controller?.ConnectionState ?? PluginConnectionState.Disconnected;
        /// <summary>
        /// These meter scale values in watts are fixed and do not depend on the configuration.
        /// </summary>
        public double MeterDisplayMaxPower => 1500.0;
        public double MeterGreenMaxPower => 1250.0;
        public double MeterYellowMaxPower => 1400.0;
        public bool DisableControlsOnDisconnect => _disableControlsOnDisconnect;

        public event EventHandler<PluginConnectionStateChangedEventArgs>? ConnectionStateChanged;
        public event EventHandler<MeterDataEventArgs>? MeterDataAvailable;
        public event EventHandler? DeviceDataChanged;
        public event EventHandler<AmplifierStatusEventArgs>? StatusChanged;
        public event EventHandler<TunerStatusEventArgs>? TunerStatusChanged;

        public Kpa1500Plugin(CancellationToken cancellationToken)
        {
            _cancellationToken = cancellationToken;
        }

        public Task InitializeAsync(IPluginConfiguration configuration, CancellationToken cancellationToken)
        {
            // When the host passes some other configuration type, only IP, port, enabled flag and
            // reconnect delay are copied. Polling, watchdog, multiplex and wakeup settings then
            // keep the Kpa1500Configuration defaults.
            _configuration = configuration as Kpa1500Configuration ?? new Kpa1500Configuration
            {
                IpAddress = configuration.IpAddress,
                Port = configuration.Port,
                Enabled = configuration.Enabled,
                ReconnectDelayMs = configuration.ReconnectDelayMs
            };

            _controller = new Kpa1500Controller(_cancellationToken);
            // The protocol wraps the controller, so polling and commands share the same
            // connection.
            _protocol = new Kpa1500Protocol(_controller, _cancellationToken);
            _statusParser = new Kpa1500StatusParser();
            _status = new Kpa1500Status();

            // Takes separate polling intervals for receive and transmit, plus the PTT watchdog
            // interval.
            _protocol.ConfigurePolling(_configuration.PollingIntervalRxMs, _configuration.PollingIntervalTxMs, _configuration.PttWatchdogIntervalMs);
            _protocol.ConfigureSkipDeviceWakeup(_configuration.SkipDeviceWakeup);
            _disableControlsOnDisconnect = _configuration.DisableControlsOnDisconnect;

            // The first subscription happens here. StartAsync detaches and reattaches these
            // handlers so that there is always exactly one.
            _controller.DataReceived += OnDataReceived;
            _controller.ConnectionStateChanged += OnConnectionStateChanged;

            if (_configuration.TcpMultiplexServerEnable)
            {
                // The server listens on TcpMultiplexListenPort and connects upstream to the
                // configured device IP and port. The remaining literal arguments are passed
                // through unchanged.
                _tcpMultiplexServer = new TcpMultiplexServer(
                    _configuration.TcpMultiplexListenPort,
                    _configuration.IpAddress,
                    _configuration.Port,
                    _configuration.TcpMultiplexMaxConnections,
                    _configuration.TcpMultiplexRequestTimeoutMs,
                    true,
                    10,
                    100,
                    10000,
                    null,
                    null,
                    5,
                    150,
                    null,
                    true,
                    50,
                    2000,
                    _cancellationToken);

                Logger.LogInfo(ModuleName, $"TcpMultiplex server configured on port {_configuration.TcpMultiplexListenPort} for upstream {_configuration.IpAddress}:{_configuration.Port}");
            }

            Logger.LogInfo(ModuleName, $"Configured for {_configuration.IpAddress}:{_configuration.Port}");
            return Task.CompletedTask;
        }

        public async Task StartAsync()
        {
            Logger.LogLudicrous(ModuleName, "StartAsync called");
            
            // This is a precondition: calling StartAsync before InitializeAsync throws.
            if (_controller == null || _protocol == null || _configuration == null)
                throw new InvalidOperationException("Plugin not initialized");

            if (_cancellationToken.IsCancellationRequested)
            {
                Logger.LogInfo(ModuleName, "Plugin start cancelled");
                return;
            }

            // In C#, removing a handler that is not attached does nothing. So this remove-then-add
            // pattern works after InitializeAsync and after a StopAsync that detached the
            // handlers, and in both cases OnDataReceived fires only once per message.
            _controller.DataReceived -= OnDataReceived;
            _controller.DataReceived += OnDataReceived;
            _controller.ConnectionStateChanged -= OnConnectionStateChanged;
            _controller.ConnectionStateChanged += OnConnectionStateChanged;
            _stopCompleted = false;

            if (_tcpMultiplexServer != null)
            {
                // The server must be listening before ConnectAsync, because with multiplexing on,
                // the controller connects to that listener.
                _tcpMultiplexServer.Start();
                Logger.LogInfo(ModuleName, "TcpMultiplex server started");
            }

            Logger.LogLudicrous(ModuleName, "Connecting to device");
            var targetIp = _configuration.TcpMultiplexServerEnable
                ? System.Net.IPAddress.Loopback.ToString()
                : _configuration.IpAddress;
            var targetPort = _configuration.TcpMultiplexServerEnable
                ? _configuration.TcpMultiplexListenPort
                : _configuration.Port;
            await _controller.ConnectAsync(targetIp, targetPort);
            
            // If cancellation arrives during the connect, the connection is dropped and the
            // protocol layer is never started.
            if (_cancellationToken.IsCancellationRequested)
            {
                _controller.Disconnect();
                Logger.LogInfo(ModuleName, "Plugin connection aborted");
                return;
            }

            Logger.LogLudicrous(ModuleName, "Starting protocol layer");
            await _protocol.StartAsync();
            
            // At this point the protocol has already started, and cancellation here only skips the
            // final log line.
            if (_cancellationToken.IsCancellationRequested)
            {
                Logger.LogInfo(ModuleName, "Protocol start cancelled");
                return;
            }
            
            Logger.LogInfo(ModuleName, "Plugin started");
        }

        public async Task StopAsync()
        {
            // A second call returns at once until StartAsync resets the flag.
            if (_stopCompleted)
                return;

            Logger.LogInfo(ModuleName, "Stopping plugin - FINAL UNREGISTRATION");

            // The status is cleared first, so listeners get one last meter report built from the
            // cleared values before polling stops.
            _status?.ClearForDisconnect();
            ReportMeterData();
            _protocol?.StopPolling();

            if (_controller != null)
            {
                // The handlers are detached before Disconnect. Any data or state event raised
                // while disconnecting therefore no longer reaches this plugin.
                _controller.DataReceived -= OnDataReceived;
                _controller.ConnectionStateChanged -= OnConnectionStateChanged;
                _controller.Disconnect();
            }

            if (_tcpMultiplexServer != null)
            {
                // A failure stopping the server is only logged, so _stopCompleted is still set
                // afterwards.
                try
                {
                    await _tcpMultiplexServer.Stop();
                    Logger.LogInfo(ModuleName, "TcpMultiplex server stopped");
                }
                catch (Exception ex)
                {
                    Logger.LogError(ModuleName, $"Error stopping TcpMultiplex server: {ex.Message}");
                }
            }

            _stopCompleted = true;
            Logger.LogInfo(ModuleName, "Plugin stopped");
        }

        public void Dispose()
        {
            if (_disposed)
                return;

            _disposed = true;

            if (!_stopCompleted)
            {
                try
                {
                    // This blocks for at most five seconds. If the stop takes longer, Wait returns
                    // false and disposal goes on anyway. A fault surfaces as an AggregateException
                    // and is logged.
                    StopAsync().Wait(TimeSpan.FromSeconds(5));
                }
                catch (Exception ex)
                {
                    Logger.LogError(ModuleName, $"Error during StopAsync in Dispose: {ex.Message}");
                }
            }

            // Detaching the handlers again is harmless, because StopAsync may already have removed
            // them.
            _protocol?.Dispose();

            if (_controller != null)
            {
                _controller.DataReceived -= OnDataReceived;
                _controller.ConnectionStateChanged -= OnConnectionStateChanged;
                _controller.Disconnect();
                _controller.Dispose();
            }

            _tcpMultiplexServer?.Dispose();
            _tcpMultiplexServer = null;
        }

        public async Task WakeupDeviceAsync()
        {
            // This does nothing when there is no live connection. Otherwise the protocol requests
            // the device state again, the same way it does after a reconnect.
            if (_controller?.IsConnected == true)
            {
                Logger.LogInfo(ModuleName, "Waking up device");
                if (_protocol != null)
                    await _protocol.RequestStateAfterReconnectAsync();
            }
        }

        public Task ShutdownDeviceAsync()
        {
            if (_controller?.IsConnected == true)
            {
                // The shutdown command goes straight through the controller, without the
                // protocol's polling queue.
                _controller.SendCommand(Kpa1500Protocol.CmdShutdown);
                Logger.LogInfo(ModuleName, "KPA1500: Shutdown command sent");
            }
            return Task.CompletedTask;
        }

        public AmplifierStatusData GetStatus()
        {
            // Before initialization, callers get a new default object instead of null.
            // GetDeviceData and GetTunerStatus do the same.
            return _status?.GetStatus() ?? new AmplifierStatusData();
        }

        public Dictionary<string, object> GetDeviceData()
        {
            return _status?.GetDeviceData() ?? new Dictionary<string, object>();
        }

        public bool SendDeviceCommand(string command)
        {
            // Returns false both when not connected and when the controller reports that the send
            // failed.
            if (_controller?.IsConnected != true)
                return false;
            return _controller.SendCommand(command);
        }

        public void SendPriorityCommand(IxriNex.AMP.AmpCommand command)
        {
            if (_protocol == null || _status == null)
                return;

            // The protocol receives the command together with the current operate state, so it can
            // decide how to poll it.
            _protocol.PollCommand(command, _status.IsInOperate());
        }

        public void SetFrequencyKhz(int frequencyKhz)
        {
            _protocol?.SetFrequencyKhz(frequencyKhz);
        }

        public void SetRadioConnected(bool connected)
        {
            _radioConnected = connected;
            // Only a disconnect does anything here: the PTT watchdog is turned off. Setting
            // connected to true does not turn it back on.
            if (!connected && _protocol != null)
            {
                _protocol.DisableWatchdog();
                Logger.LogLudicrous(ModuleName, "Radio interface is not present. PTT Watchdog NOT Enabled.");
            }
        }

        public void SetOperateMode(bool operate)
        {
            if (_protocol == null)
                return;

            _protocol.SetOperateState(operate);
            Logger.LogLudicrous(ModuleName, $"Setting operate state to {(operate ? "Operate" : "Standby")}");
        }

        public void SetRadioPtt(bool isPtt)
        {
            // The PTT change is passed to the protocol only when _status.SetRadioPtt returns true.
            if (_status != null && _status.SetRadioPtt(isPtt))
            {
                _protocol?.SetRadioPtt(isPtt);
            }
        }

        public void SetTransmitMode(string mode)
        {
        }

        public TunerStatusData GetTunerStatus()
        {
            return _status?.GetTunerStatus() ?? new TunerStatusData();
        }

        public void SetInline(bool inline)
        {
            _protocol?.SetInline(inline);
        }

        public void StartTune()
        {
            _protocol?.SetTune(true);
        }

        public void StopTune()
        {
            _protocol?.SetTune(false);
        }

        /// <summary>
        /// Called for each block of text the controller receives. The parser updates _status in
        /// place and returns a LastChange describing what moved.
        /// </summary>
        private void OnDataReceived(string data)
        {
            if (_statusParser == null || _status == null || _protocol == null)
                return;

            var changes = _statusParser.Parse(data, _status);

            // The PTT state and frequency reported by the device are fed back into the protocol,
            // so polling follows the device.
            if (changes.GetPttState().HasValue)
            {
                _protocol.UpdateDevicePtt(changes.GetPttState().Value);
            }

            if (changes.GetFrequencyKhz().HasValue) 
                _protocol.SetFrequencyKhz(changes.GetFrequencyKhz().Value);

            // The changes are sorted into amplifier, tuner and device-data groups, and each group
            // raises at most one event per message.
            var hasAmplifierChanges = changes.IsWhatOperateChanged() || changes.IsPttStateChanged() || changes.IsPttReadyChanged();
            var hasTunerChanges = changes.IsWhatOperateTunerChanged() || changes.IsWhatTuneChanged() || changes.IsAntennasChanged();
            var deviceDataChanged = _status.HasDeviceDataChanged(changes);

            if (changes.GetPttState().HasValue) 
                _protocol.SetRadioPtt(changes.GetPttState().Value);

            if (hasAmplifierChanges)
            {
                var statusData = _status.GetStatus();
                // WhatChanged holds a single value chosen by ConvertAmplifierChanges. For example,
                // if PTT state and operate both change in one message, the event reports
                // PttStateChanged.
                statusData.WhatChanged = ConvertAmplifierChanges(changes);
                StatusChanged?.Invoke(this, new AmplifierStatusEventArgs(statusData, PluginId));
            }

            if (hasTunerChanges)
            {
                var tunerData = _status.GetTunerStatus();
                tunerData.WhatChanged = ConvertTunerChanges(changes);
                TunerStatusChanged?.Invoke(this, new TunerStatusEventArgs(tunerData, PluginId));
            }

            if (deviceDataChanged)
            {
                DeviceDataChanged?.Invoke(this, EventArgs.Empty);
            }

            // Meter data is sent after every received message, even when nothing else changed.
            ReportMeterData();
        }

        private void OnConnectionStateChanged(PluginConnectionState state)
        {
            var oldState = ConnectionState;
            // The controller's new state is passed on to listeners, and the event carries no
            // message.
            ConnectionStateChanged?.Invoke(this, new PluginConnectionStateChangedEventArgs(oldState, state, null));

            if (state == PluginConnectionState.Connected)
            {
                Logger.LogInfo(ModuleName, "Device connected");
            }
            else if (state == PluginConnectionState.Disconnected)
            {
                Logger.LogInfo(ModuleName, "Device disconnected");
            }
        }

        private void ReportMeterData()
        {
            if (_status == null)
            {
                Logger.LogVerbose(ModuleName, "ReportMeterData called but _status is null");
                return;
            }

            var readings = _status.GetMeterReadings();
            // The PTT flag in the meter event comes from the status snapshot, not from the radio's
            // PTT set through SetRadioPtt.
            var meterData = new MeterDataEventArgs(readings, _status.GetStatus().IsPttActive, PluginId);
            MeterDataAvailable?.Invoke(this, meterData);
        }

        /// <summary>
        /// The checks run in priority order: PttReady first, then PTT state, then operate. General
        /// is returned only when none of them is set.
        /// </summary>
        private AmplifierStatusChange ConvertAmplifierChanges(Kpa1500StatusParser.LastChange changes)
        {
            if (changes.IsPttReadyChanged()) return AmplifierStatusChange.PttReady;
            if (changes.IsPttStateChanged()) return AmplifierStatusChange.PttStateChanged;
            if (changes.IsWhatOperateChanged()) return AmplifierStatusChange.OperateStateChanged;
            return AmplifierStatusChange.General;
        }

        /// <summary>
        /// The checks run in priority order: tune state first, then tuner operate, then antennas,
        /// with General as the fallback.
        /// </summary>
        private TunerStatusChange ConvertTunerChanges(Kpa1500StatusParser.LastChange changes)
        {
            if (changes.IsWhatTuneChanged()) return TunerStatusChange.TuningStateChanged;
            if (changes.IsWhatOperateTunerChanged()) return TunerStatusChange.OperateStateChanged;
            if (changes.IsAntennasChanged()) return TunerStatusChange.RelayValuesChanged;
            return TunerStatusChange.General;
        }
    }
}
