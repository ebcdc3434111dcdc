using IxriNex.Common;
using IxriNex.Plugins.Core;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace IxriNex.Plugins.Elecraft
{
    /// <summary>
    /// Plugin implementation for Elecraft KPA500 amplifier.
    /// Controls a 500W solid-state amplifier via TCP or serial port.
    /// </summary>
    [PluginInfo(
        pluginId: Kpa500Plugin.PluginId,
        displayName: "Elecraft KPA500",
        Version = "1.0.0",
        Manufacturer = "Elecraft",
        Capability = PluginCapability.Amplifier,
        Description = "Elecraft KPA500 - 500W amplifier",
        UiSections = PluginUiSection.Tcp | PluginUiSection.Serial | PluginUiSection.Reconnect | PluginUiSection.Shutdown)]
    public class Kpa500Plugin : IAmplifierPlugin, IDevicePlugin, IDisposable
    {
        /// <summary>
        /// Used as the attribute id, the Info id and the source id on every published event.
        /// </summary>
        public const string PluginId = "elecraft.kpa500";
        private const string TAG = "Kpa500Plugin";
     
        /// <summary>
        /// Mirrors the PluginInfo attribute values; both must be changed together to stay
        /// consistent.
        /// </summary>
        private readonly PluginInfo _info = new PluginInfo
        {
            Id = PluginId,
            Name = "Elecraft KPA500",
            Version = "1.0.0",
            Manufacturer = "Elecraft",
            Capability = PluginCapability.Amplifier,
            Description = "Elecraft KPA500 - 500W amplifier",
            ConfigurationType = typeof(Kpa500Configuration),
            UiSections = PluginUiSection.Tcp | PluginUiSection.Serial | PluginUiSection.Reconnect | PluginUiSection.Shutdown
        };

        public PluginInfo Info => _info;

        private readonly CancellationToken _cancellationToken;
        private Kpa500Client _client;
        private Kpa500CommandSender _commandSender;
        private Kpa500ResponseParser _responseParser;
        private Kpa500StateManager _stateManager;
        private Kpa500Configuration _configuration;
        private bool _radioConnected = false;
        private bool _isStopped = false;
        private bool _disposed = false;
        private bool _disableControlsOnDisconnect = true;

        /// <summary>
        /// Reports Disconnected until InitializeAsync has created a client.
        /// </summary>
        public PluginConnectionState ConnectionState =>
            _client?.State ?? PluginConnectionState.Disconnected;

        /// <summary>
        /// Meter scale: full scale 600 W, green up to 400 W, yellow from 400 to 500 W.
        /// </summary>
        public double MeterDisplayMaxPower => 600d;
        public double MeterGreenMaxPower => 400d;
        public double MeterYellowMaxPower => 500d;

        /// <summary>
        /// Device-specific power scale for radio power meter compensation.
        /// Elecraft KPA500 amplifier.
        /// </summary>        
        public double RadioMeterPowerScale => Settings.OptionMultiplyPowerDisplay3xEnable ? 3d : 1.0d;
        
        public bool DisableControlsOnDisconnect => _disableControlsOnDisconnect;

        public event EventHandler<PluginConnectionStateChangedEventArgs> ConnectionStateChanged;
        public event EventHandler<MeterDataEventArgs> MeterDataAvailable;
        public event EventHandler DeviceDataChanged;
        public event EventHandler<AmplifierStatusEventArgs> StatusChanged;

        public Kpa500Plugin(CancellationToken cancellationToken)
        {
            _cancellationToken = cancellationToken;
        }        

        public Task InitializeAsync(IPluginConfiguration configuration, 
            CancellationToken cancellationToken)
        {
            // The fallback copies only connection and reconnect fields. Polling intervals,
            // SkipDeviceWakeup and DisableControlsOnDisconnect then take the Kpa500Configuration
            // defaults.
            _configuration = configuration as Kpa500Configuration ?? new Kpa500Configuration
            {
                IpAddress = configuration.IpAddress,
                Port = configuration.Port,
                Enabled = configuration.Enabled,
                ReconnectDelayMs = configuration.ReconnectDelayMs,
                ConnectionType = configuration.ConnectionType,
                SerialPort = configuration.SerialPort,
                BaudRate = configuration.BaudRate
            };


            if (_configuration.ConnectionType == PluginConnectionType.SerialPort)
            {
                var serialClient = new Kpa500SerialClient(_cancellationToken);
                serialClient.Configure(_configuration.SerialPort, _configuration.BaudRate);
                // The field holds either transport; all later code uses it only through the shared
                // Kpa500Client type.
                _client = serialClient;
                Logger.LogInfo(TAG, $"KPA500 configured for serial port {_configuration.SerialPort} at {_configuration.BaudRate} baud");
            }
            else
            {
                var tcpClient = new Kpa500TcpClient(_cancellationToken);
                tcpClient.Configure(_configuration.IpAddress, _configuration.Port);
                _client = tcpClient;
                Logger.LogInfo(TAG, $"KPA500 configured for TCP/IP {_configuration.IpAddress}:{_configuration.Port}");
            }

            // The sender and the plugin share one client instance, so both see the same
            // connection.
            _commandSender = new Kpa500CommandSender(_client, _cancellationToken);
            _responseParser = new Kpa500ResponseParser();
            _stateManager = new Kpa500StateManager();

            _commandSender.ConfigurePollingIntervals(
                _configuration.PollingIntervalRxMs,
                _configuration.PollingIntervalTxMs,
                _configuration.PttWatchdogIntervalMs);
            _commandSender.ConfigureWakeup(_configuration.SkipDeviceWakeup);

            // Copy DisableControlsOnDisconnect from configuration
            _disableControlsOnDisconnect = _configuration.DisableControlsOnDisconnect;

            // First subscription; StartAsync removes and re-adds these handlers so each stays
            // attached exactly once.
            _client.ResponseReceived += OnResponseReceived;
            _client.ConnectionStateChanged += OnConnectionStateChanged;

            return Task.CompletedTask;
        }
        
        public async Task StartAsync()
        {

            // InitializeAsync must run first; it creates the client, sender and configuration
            // checked here.
            if (_client == null || _commandSender == null || _configuration == null)
                throw new InvalidOperationException(TAG + ": Plugin not initialized");

            // A cancelled plugin-lifetime token makes Start a silent no-op rather than an error.
            if (_cancellationToken.IsCancellationRequested)
            {
                Logger.LogInfo(TAG, "Shutdown already Requested, Start ignored");
                return;
            }

            // Re-subscribe to events (may have been unsubscribed by previous StopAsync()), without duplicates
            _client.ResponseReceived -= OnResponseReceived;
            _client.ResponseReceived += OnResponseReceived;
            _client.ConnectionStateChanged -= OnConnectionStateChanged;
            _client.ConnectionStateChanged += OnConnectionStateChanged;

            _isStopped = false;

            await _client.ConnectAsync();

            // Shutdown may be requested while ConnectAsync is pending; the link is closed again so
            // no polling starts on it.
            if (_cancellationToken.IsCancellationRequested)
            {
                _client.Disconnect();
                Logger.LogInfo(TAG, "Shutdown already Requested, Start aborted");
                return;
            }

            await _commandSender.StartAsync();

            if (!_cancellationToken.IsCancellationRequested)
                Logger.LogInfo(TAG, "StartAsynced");
        }
        
        public Task StopAsync()
        {
            // Repeated calls do nothing; Dispose relies on this flag to skip a second stop.
            if (_isStopped)
                return Task.CompletedTask;

            Logger.LogInfo(TAG, "StopAsync - Releasing PTT for safety");

            // Cleared before the meter publish below, so that final event shows the amplifier
            // released (RX, zero readings) rather than the last live readings.
            _stateManager?.ClearConnectionLost();

            OnMeterDataAvailable();

            // The sender is stopped before the client is disconnected, so no polling or PTT
            // command is issued on a closing link.
            _commandSender?.Stop();

            if (_client != null)
            {
                // Handlers are detached before Disconnect, so any state change raised while
                // disconnecting does not reach this plugin's events.
                _client.ResponseReceived -= OnResponseReceived;
                _client.ConnectionStateChanged -= OnConnectionStateChanged;

                _client.Disconnect();
            }

            _isStopped = true;
            Logger.LogInfo(TAG, "Stopped");

            return Task.CompletedTask;
        }
       
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;

            if (!_isStopped)
            {
                try
                {
                    // StopAsync finishes synchronously and returns a completed task, so the
                    // 5-second wait only bounds the call.
                    StopAsync().Wait(TimeSpan.FromSeconds(5));
                }
                catch (Exception ex)
                {
                    Logger.LogError(TAG, "Dispose exception: " + ex.Message);
                }
            }
            
            _commandSender?.Dispose();
            
            if (_client != null)
            {
                // Removing a handler that is not attached is a no-op, so these repeat removals are
                // harmless after StopAsync.
                _client.ResponseReceived -= OnResponseReceived;
                _client.ConnectionStateChanged -= OnConnectionStateChanged;
                _client.Disconnect();
                _client.Dispose();
            }
        }
        
        /// Wake up KPA500 from standby
        public async Task WakeupDeviceAsync()
        {
            // No wake-up is attempted without a connected link, and the returned task still
            // completes normally.
            if (_client?.IsConnected == true)
            {
                Logger.LogInfo(TAG, "Waking up KPA500 from standby");
                
                if (_commandSender != null)
                {
                    await _commandSender.SendWakeupSequenceAsync();
                }
            }
        }

        public Task ShutdownDeviceAsync()
        {
            if (_client?.IsConnected == true)
            {
                // Sent only while connected; otherwise the call completes without doing anything.
                _client.Send("SWT44;");
                Logger.LogInfo(TAG, "Sent standby command to KPA500");
            }
            return Task.CompletedTask;
        }

        // ==================== IAmplifierPlugin Methods ====================
        
        /// <summary>
        /// Get current amplifier status for radio interface.
        /// </summary>
        /// <returns>Comprehensive status data</returns>
        public AmplifierStatusData GetStatus()
        {
            // Before InitializeAsync a default, empty status is returned instead of throwing.
            if (_stateManager == null)
                return new AmplifierStatusData();

            return _stateManager.GetStatusData();
        }
        
        /// <summary>
        /// Get device-specific data as dictionary.
        /// </summary>
        /// <returns>Dictionary with device-specific data</returns>
        public System.Collections.Generic.Dictionary<string, object> GetDeviceData()
        {
            // Callers always receive a dictionary, empty before initialization.
            return _stateManager?.GetDeviceData() ?? new System.Collections.Generic.Dictionary<string, object>();
        }
        
        /// <summary>
        /// Send device-specific command.
        /// </summary>
        /// <param name="command">Command to send</param>
        /// <returns>True if command sent successfully</returns>
        public bool SendDeviceCommand(string command)
        {
            if (_client?.IsConnected != true)
                return false;

            // Exact, case-sensitive match on "X" while the device reports off sends a fixed
            // replacement command. Every other command is passed through unchanged.
            if (command.Equals("X")
                    && _stateManager != null
                    && !_stateManager.DeviceIsOn)
            {         
                return _client.Send("RXM true false true;"); 
            }
            
            // Send the command to the KPA500
            return _client.Send(command);
        }        

        /// <summary>
        /// Send priority command with delay compensation for resource management.
        /// </summary>
        /// <param name="command">Command to send with priority</param>
        public void SendPriorityCommand(IxriNex.AMP.AmpCommand command)
        {
            if (_commandSender == null || _stateManager == null)
                return;

            _commandSender.SendPriorityCommand(command, _stateManager.Status);
        }

        /// <summary>
        /// Set radio frequency for autotune and filter selection.
        /// </summary>
        /// <param name="frequencyKhz">Frequency in kHz</param>
        public void SetFrequencyKhz(int frequencyKhz)
        {
            _commandSender?.SetFrequencyKhz(frequencyKhz);
        }

        /// <summary>
        /// Set whether the radio is connected to the current amp instance.
        /// </summary>
        /// <param name="connected">True if radio is connected</param>
        public void SetRadioConnected(bool connected)
        {
            _radioConnected = connected;
            
            // Only a disconnect triggers EnforcePttState; a connect just records the flag.
            if (!connected && _commandSender != null)
            {
                _commandSender.EnforcePttState();
                Logger.LogLudicrous(TAG, "Radio disconnected, PTT enforcement paused");
            }
        }

        /// <summary>
        /// Set operate/standby mode.
        /// </summary>
        /// <param name="operate">True for operate, false for standby</param>
        public void SetOperateMode(bool operate)
        {
            if (_commandSender == null)
                return;

            _commandSender.SendOperateMode(operate);
            Logger.LogLudicrous(TAG, "Set mode to " + (operate ? "operate" : "standby") + ", still need to verify Device");

        }
        
        /// <summary>
        /// Update radio PTT state for safety interlock.
        /// </summary>
        /// <param name="isPtt">True if radio is transmitting</param>
        public void SetRadioPtt(bool isPtt)
        {
            // Transmit is relayed only when SetTransmitting returns true; otherwise nothing is
            // sent to the amplifier.
            if (_stateManager != null && _stateManager.SetTransmitting(isPtt))
            {
                _commandSender?.SendTransmit(isPtt);
            }
        }

        /// <summary>
        /// Set transmit mode based on radio's current mode.
        /// The KPA500 ignores the transmit mode.
        /// </summary>
        /// <param name="mode">Radio's current mode string</param>
        public void SetTransmitMode(string mode)
        {
        }

        // ==================== Private Methods ====================

        private void OnResponseReceived(string response)
        {
            if (_responseParser == null || _stateManager == null || _commandSender == null)
                return;

            // The parser reads and may use current state, so the state manager is passed in before
            // it is updated below.
            Kpa500ResponseParser.ParsedResponse parsed = _responseParser.Parse(response, _stateManager);

            // Update PTT watchdog with device PTT state from TQ response
            if (parsed.DevicePttState.HasValue)
                _commandSender.UpdatePttState(parsed.DevicePttState.Value);

            // The channel is forwarded on every response that carries one; change detection is
            // left to the sender.
            if (parsed.HighPriorityChannel.HasValue)
                _commandSender.NotifyHighPriorityChannelIfChanged(parsed.HighPriorityChannel.Value);

            bool needsMeterUpdate = parsed.ModeChanged || parsed.TransmitStateChanged || parsed.ReadyChanged;
            // Returns whether active device data changed; that result alone decides the
            // DeviceDataChanged event.
            bool activeStateChanged = _stateManager.UpdateFromResponse(parsed);

            // Re-enforce PTT state if device PTT changed
            if (parsed.DevicePttState.HasValue)
                _commandSender.NotifyPttStateChangedIfNeeded(parsed.DevicePttState.Value);

            if (needsMeterUpdate)
            {
                // Determine specific status change type first
                var statusChange = DetermineStatusChange(parsed);
                var statusData = _stateManager.GetStatusData();
                // WhatChanged carries the single change chosen by DetermineStatusChange, even when
                // several flags are set.
                statusData.WhatChanged = statusChange;
                
                // Publish status changed event FIRST to mark event sequence for widgets to recognize due to clearing.
                // This ensures widgets can process the cleanup before receiving fresh meter data
                StatusChanged?.Invoke(this, 
                    new AmplifierStatusEventArgs(statusData, PluginId));
            }

            if (activeStateChanged)
            {
                DeviceDataChanged?.Invoke(this, EventArgs.Empty);
            }

            // Publish meter data SECOND as fresh data, so it is the most recent
            //   value when widgets process it.
            OnMeterDataAvailable();
        }
        
        /// <summary>
        /// Handle connection state changes and publish events.
        /// </summary>
        /// <param name="newState">New connection state</param>
        private void OnConnectionStateChanged(PluginConnectionState newState)
        {
            var oldState = ConnectionState;

            ConnectionStateChanged?.Invoke(this, new PluginConnectionStateChangedEventArgs(
                oldState, newState));

            if (newState == PluginConnectionState.Connected)
            {
                Logger.LogInfo(TAG, "Connected");
            }
            else if (newState == PluginConnectionState.Disconnected)
            {
                Logger.LogInfo(TAG, "Disconnected");
            }
        }
        
        /// <summary>
        /// Publish meter data event with the current meter readings.
        /// </summary>
        private void OnMeterDataAvailable()
        {
            if (_stateManager == null)
                return;

            var readings = _stateManager.GetMeterReadings();

            var args = new MeterDataEventArgs(readings, _stateManager.GetStatusData().IsPttActive, PluginId);
            MeterDataAvailable?.Invoke(this, args);
        }
        
        /// <summary>
        /// Precedence is Ready, then Transmit, then Mode. A response that changes both ready and
        /// transmit state reports only PttReady.
        /// </summary>
        private AmplifierStatusChange DetermineStatusChange(Kpa500ResponseParser.ParsedResponse parsed)
        {
            if (parsed.ReadyChanged)
                 return AmplifierStatusChange.PttReady;            
            if (parsed.TransmitStateChanged)
                return AmplifierStatusChange.PttStateChanged;
            if (parsed.ModeChanged)
                return AmplifierStatusChange.OperateStateChanged;

            return AmplifierStatusChange.General;
        }
    }
}
