using System.Collections.Concurrent;
using System.Globalization;
using IxriNex.AMP;
using IxriNex.Common;
using IxriNex.Helpers;
using IxriNex.Interlock;
using IxriNex.PGXL;
using IxriNex.Plugins;
using IxriNex.Plugins.Core;
using IxriNex.Plugins.Elecraft;
using IxriNex.RADIO;
using IxriNex.TGXL;
using IxriNex.VITA;

namespace IxriNex.Controllers
{
	/// <summary>
	/// One run of the bridge: builds the parts ShutdownSupervisor.Initialize names, joins their
	/// events, starts them in the order the service drives (StartAsync, then the radio clients and
	/// the VITA sender once a radio is known) and stops them through the supervisor. A stopped
	/// bridge is not started again; the service makes a new one.
	/// </summary>
	public class Bridge : IDisposable
	{
		private const string MAINMODULE = "Bridge";
		private const int BAND_CHANGE_DEBOUNCE_MS = 250;
		private const int TUNER_PING_DELAY_MS = 1500;
		// Settings.WakeupMode and ShutdownMode: 1 wakes the devices when the radio link comes up and
		// shuts them down after ShutdownMins without it.
		private const int DEVICEPOWERMODE_AUTO = 1;

		private readonly CancellationToken emuToken;
		private readonly ShutdownSupervisor supervisor = new ShutdownSupervisor();
		private PgDiscovery pgxlDiscovery;
		private TgDiscovery tgxlDiscovery;
		private PgTcpServer pgxlServer;
		private TgTcpServer tgxlServer;
		private RadioClient ampClient;
		private RadioClient tunerClient;
		private VitaMeterSender vitaMeterSender;
		private PluginManager pluginManager;
		private System.Timers.Timer tuneCarrierTimer;
		private CancellationTokenRegistration timerRegistration;
		private CancellationTokenSource bandChangeDebounceCts;
		private CancellationTokenSource? shutdownCountdownCts;

		// Meter lists reported by each radio client, and their union as the VITA sender uses it.
		private readonly ConcurrentDictionary<RadioClient, ConcurrentDictionary<string, MeterListItem>> clientMeterLists = new();
		private ConcurrentDictionary<string, MeterListItem> meterList = new();
		private WsTxFrequency? currentTxFrequency;
		private int frequencyVersion;
		private volatile bool eventsSuppressed;
		private int linkLostRaised;
		private bool tuneCarrierOn;
		private readonly object tuneCarrierLock = new object();
		private AmpOperateState lastAmpState;
		private TunerOperateState lastTunerState;
		private TunerTuningState lastTuningState;
		private bool disposed;

		/// <summary>
		/// Raised once, when the radio link is lost for good (a radio client gave up reconnecting);
		/// the service then restarts the bridge.
		/// </summary>
		public event EventHandler<ConnectionStatusChangedEventArgs>? RadioConnectionStatusChanged;
		public event EventHandler<RadioInfoReceivedEventArgs>? RadioInfoReceived;
		public event EventHandler<WsMeterData>? MeterDataForWebSocket;
		public event EventHandler<WsTxFrequency>? TxFrequencyForWebSocket;
		public event EventHandler<WsMeterConfig>? MeterConfigChangedForWebSocket;
		public event EventHandler<WsDeviceData>? DeviceDataForWebSocket;
		public event EventHandler<WsDeviceConnectionState>? DeviceConnectionStateForWebSocket;

		public Bridge(CancellationToken emuToken)
		{
			this.emuToken = emuToken;
		}

		/// <summary>
		/// The client that carries toasts and the tune carrier: the amplifier's, unless PGXL is off.
		/// </summary>
		private RadioClient Link => Settings.PgxlEnable ? ampClient : tunerClient;

		/// <summary>
		/// Builds the parts, joins their events and hands them to the shutdown supervisor.
		/// </summary>
		public void Initialize()
		{
			pgxlDiscovery = new PgDiscovery(Settings.PgxlPort, emuToken);
			tgxlDiscovery = new TgDiscovery(Settings.TgxlPort, emuToken);
			pgxlServer = new PgTcpServer(Settings.PgxlPort, emuToken);
			tgxlServer = new TgTcpServer(Settings.TgxlPort, emuToken);
			ampClient = new RadioClient(AdvancedLookups.s("Bridge Handle"), emuToken);
			// The tuner waits for the amplifier's meters only when the amplifier client will run.
			tunerClient = new RadioClient(AdvancedLookups.s("Tuner Handle"), emuToken, TUNER_PING_DELAY_MS,
				Settings.PgxlEnable ? ampClient.Interlock as InterlockAmp : null);
			vitaMeterSender = new VitaMeterSender(emuToken);
			pluginManager = new PluginManager(emuToken);
			tuneCarrierTimer = new System.Timers.Timer { AutoReset = false };
			timerRegistration = emuToken.Register(tuneCarrierTimer.Stop);
			bandChangeDebounceCts = CancellationTokenSource.CreateLinkedTokenSource(emuToken);

			WireEvents(true);

			supervisor.Initialize(pgxlDiscovery, tgxlDiscovery, ampClient, tunerClient, vitaMeterSender, null,
				pluginManager, pgxlServer, tgxlServer, tuneCarrierTimer, timerRegistration, bandChangeDebounceCts,
				() => eventsSuppressed = true, DriveSafeState, () => WireEvents(false), ReleaseState);
		}

		/// <summary>
		/// The service's discovery listener, paused by the supervisor when this bridge stops.
		/// </summary>
		public void SetRadioDiscoveryListener(RadioDiscovery radioDiscovery)
		{
			supervisor.SetRadioDiscoveryListener(radioDiscovery);
		}

		/// <summary>
		/// Starts the enabled PGXL/TGXL servers and their discovery broadcasts, loads the enabled
		/// plugins and starts them in the background, so an absent device does not hold up the
		/// bridge, and starts the device shutdown countdown until a radio link comes up.
		/// </summary>
		public async Task StartAsync()
		{
			if (Settings.PgxlEnable)
			{
				await pgxlServer.StartAsync();
				await pgxlDiscovery.StartAsync();
			}

			if (Settings.TgxlEnable)
			{
				await tgxlServer.StartAsync();
				tgxlDiscovery.Start();
			}

			foreach (PluginConfigurationEntry entry in Settings.PluginConfigurations.Where(p => p.Enabled))
			{
				try
				{
					await pluginManager.LoadPluginAsync(entry.PluginId, CreatePluginConfiguration(entry));
				}
				catch (InvalidOperationException ex)
				{
					Logger.LogWarning(MAINMODULE, $"Plugin {entry.PluginId} skipped: {ex.Message}");
				}
			}

			foreach (IDevicePlugin plugin in pluginManager.GetAllPlugins())
				plugin.DeviceDataChanged += OnDeviceDataChanged;

			_ = pluginManager.StartAllAsync();
			RestartShutdownCountdown(false);
		}

		/// <summary>
		/// The configuration object handed to a plugin, with the fields of its settings entry.
		/// Plugins with their own configuration type get a branch here.
		/// </summary>
		private static IPluginConfiguration CreatePluginConfiguration(PluginConfigurationEntry entry)
		{
			IPluginConfiguration config = entry.Capability switch
			{
				_ when entry.PluginId == Kpa1500Plugin.PluginId => new Kpa1500Configuration
				{
					TcpMultiplexServerEnable = Settings.TcpMultiplexServerEnable,
					TcpMultiplexListenPort = Settings.TcpMultiplexListenPort,
					TcpMultiplexMaxConnections = Settings.TcpSharingMaxConnections,
					TcpMultiplexRequestTimeoutMs = Settings.TcpSharingRequestTimeoutMs
				},
				_ when entry.PluginId == Plugins.PiGpio.IxriNexPiGpioPlugin.PluginId => Plugins.PiGpio.IxriNexPiGpioConfiguration.FromCustomSettings(entry.CustomSettings),
				PluginCapabilityType.AmplifierAndTuner => new AmplifierTunerConfiguration(),
				PluginCapabilityType.Amplifier => new AmplifierConfiguration(),
				PluginCapabilityType.Tuner => new TunerConfiguration(),
				_ => new PluginConfiguration(),
			};

			config.PluginId = entry.PluginId;
			config.Enabled = entry.Enabled;
			config.ConnectionType = entry.ConnectionType;
			config.IpAddress = entry.IpAddress;
			config.Port = entry.Port;
			config.SerialPort = entry.SerialPort;
			config.BaudRate = entry.BaudRate;
			config.ReconnectDelayMs = entry.ReconnectDelayMs;
			config.TcpSupported = entry.TcpSupported;
			config.SerialSupported = entry.SerialSupported;
			config.WolSupported = entry.WolSupported;
			config.DisableControlsOnDisconnect = entry.DisableControlsOnDisconnect;
			return config;
		}

		public void StartAmpClient()
		{
			ampClient.Start(Settings.RadioIpAddress, Settings.RadioPortTCP);
		}

		public void StartTunerClient()
		{
			tunerClient.Start(Settings.RadioIpAddress, Settings.RadioPortTCP);
		}

		/// <summary>
		/// Opens the VITA-49 meter stream to the radio's UDP port; packets flow once the radio
		/// reports the meter list.
		/// </summary>
		public void StartVitaSender()
		{
			vitaMeterSender.Start(Settings.RadioIpAddress, Settings.RadioPortUDP);
		}

		public async Task StopAsync()
		{
			await supervisor.BeginShutdownAsync();
		}

		public void Dispose()
		{
			if (disposed)
				return;

			disposed = true;
			shutdownCountdownCts?.Dispose();
		}

		public WsMeterConfig GetMeterConfig()
		{
			return new WsMeterConfig
			{
				Meters = meterList.Values.Select(m => new WsMeterConfigEntry
				{
					MeterId = m.MeterId,
					Name = m.Name,
					Units = m.Units.ToString(),
					Low = m.Low,
					High = m.High
				}).ToList()
			};
		}

		/// <summary>
		/// Null until the radio reported a TX frequency.
		/// </summary>
		public WsTxFrequency? GetCurrentTxFrequency()
		{
			return currentTxFrequency;
		}

		public WsDeviceData GetDeviceData()
		{
			return new WsDeviceData { Devices = pluginManager.GetAllPlugins().Select(ToDeviceDataEntry).ToList() };
		}

		public WsDeviceControlConfig GetDeviceControlConfig()
		{
			return new WsDeviceControlConfig
			{
				Devices = pluginManager.GetAllPlugins()
					.Select(p => new WsDeviceControlConfigEntry { DeviceId = p.Info.Id, Definition = p.GetDeviceControlDefinition() })
					.Where(d => d.Definition != null)
					.ToList()
			};
		}

		/// <summary>
		/// Hands a command from /api/device to the plugin with that id; Success is false for an
		/// unknown id or a command the plugin refused.
		/// </summary>
		public WsMessage SendDeviceCommand(string deviceId, string command)
		{
			IDevicePlugin? plugin = pluginManager.GetAllPlugins()
				.FirstOrDefault(p => string.Equals(p.Info.Id, deviceId, StringComparison.OrdinalIgnoreCase));
			return new WsDeviceCommandResponse { DeviceId = deviceId, Command = command, Success = plugin?.SendDeviceCommand(command) ?? false };
		}

		/// <summary>
		/// Starts a tune on every tuner; the tuner's status then keys the tune carrier.
		/// </summary>
		public void RequestTune()
		{
			ForEachPlugin(null, tuner => tuner.StartTune(), null);
		}

		public void SendToastMessageToRadio(string message)
		{
			Link.SendToastMessageToRadio(message);
		}

		private void WireEvents(bool wire)
		{
			foreach (RadioClient client in new[] { ampClient, tunerClient })
			{
				if (wire)
				{
					client.RadioPttChanged += OnRadioPttChanged;
					client.RadioTXFrequencyChanged += OnRadioTxFrequencyChanged;
					client.RadioTXModeChanged += OnRadioTxModeChanged;
					client.SendAmplifierCatCommand += OnSendAmplifierCatCommand;
					client.MeterListChanged += OnMeterListChanged;
					client.RadioConnectionStatusChanged += OnRadioLinkStatusChanged;
					client.BridgeInjectToParser += OnBridgeInjectToParser;
					client.SendToRadioViaServer += OnSendToRadioViaServer;
					client.RadioInfoReceived += OnRadioInfoReceived;
				}
				else
				{
					client.RadioPttChanged -= OnRadioPttChanged;
					client.RadioTXFrequencyChanged -= OnRadioTxFrequencyChanged;
					client.RadioTXModeChanged -= OnRadioTxModeChanged;
					client.SendAmplifierCatCommand -= OnSendAmplifierCatCommand;
					client.MeterListChanged -= OnMeterListChanged;
					client.RadioConnectionStatusChanged -= OnRadioLinkStatusChanged;
					client.BridgeInjectToParser -= OnBridgeInjectToParser;
					client.SendToRadioViaServer -= OnSendToRadioViaServer;
					client.RadioInfoReceived -= OnRadioInfoReceived;
				}
			}

			if (wire)
			{
				pluginManager.MeterDataReceived += OnPluginMeterData;
				pluginManager.AmplifierStatusChanged += OnAmplifierStatusChanged;
				pluginManager.TunerStatusChanged += OnTunerStatusChanged;
				pluginManager.PluginConnectionStateChanged += OnPluginConnectionStateChanged;
				pgxlServer.DataReceived += OnPgxlDataReceived;
				tgxlServer.DataReceived += OnTgxlDataReceived;
				tuneCarrierTimer.Elapsed += OnTuneCarrierWatchdog;
				return;
			}

			pluginManager.MeterDataReceived -= OnPluginMeterData;
			pluginManager.AmplifierStatusChanged -= OnAmplifierStatusChanged;
			pluginManager.TunerStatusChanged -= OnTunerStatusChanged;
			pluginManager.PluginConnectionStateChanged -= OnPluginConnectionStateChanged;
			pgxlServer.DataReceived -= OnPgxlDataReceived;
			tgxlServer.DataReceived -= OnTgxlDataReceived;
			tuneCarrierTimer.Elapsed -= OnTuneCarrierWatchdog;
			foreach (IDevicePlugin plugin in pluginManager.GetAllPlugins())
				plugin.DeviceDataChanged -= OnDeviceDataChanged;
		}

		/// <summary>
		/// Shutdown phase "explicit plugin safety": the carrier off and every device back to receive
		/// while the radio clients can still carry it.
		/// </summary>
		private void DriveSafeState()
		{
			SetTuneCarrier(false);
			ForEachPlugin(amp =>
			{
				amp.SetRadioPtt(false);
				amp.SendPriorityCommand(AmpCommand.RX);
			}, tuner => tuner.SetRadioPtt(false), gpio =>
			{
				gpio.SetAmpPtt(false);
				gpio.SetTunerTune(false);
			});
		}

		/// <summary>
		/// Shutdown phase "destroying objects", before the supervisor releases the parts.
		/// </summary>
		private void ReleaseState()
		{
			shutdownCountdownCts?.Cancel();
			clientMeterLists.Clear();
			meterList = new ConcurrentDictionary<string, MeterListItem>();
		}

		/// <summary>
		/// Runs each action on the plugins of its kind; a plugin that is amplifier and tuner counts
		/// as amplifier when there is an amplifier action. A failing plugin does not stop the rest.
		/// </summary>
		private void ForEachPlugin(Action<IAmplifierPlugin>? toAmp, Action<ITunerPlugin>? toTuner, Action<IGpioOutputPlugin>? toGpio)
		{
			foreach (IDevicePlugin plugin in pluginManager.GetAllPlugins())
			{
				try
				{
					if (plugin is IAmplifierPlugin amp && toAmp != null)
						toAmp(amp);
					else if (plugin is ITunerPlugin tuner)
						toTuner?.Invoke(tuner);

					if (plugin is IGpioOutputPlugin gpio)
						toGpio?.Invoke(gpio);
				}
				catch (Exception ex)
				{
					Logger.LogError(MAINMODULE, $"Plugin {plugin.Info.Id}: {ex.Message}");
				}
			}
		}

		private void OnRadioPttChanged(object? sender, RadioPttChangedEventArgs e)
		{
			if (eventsSuppressed)
				return;

			ForEachPlugin(amp => amp.SetRadioPtt(e.IsPtt), tuner => tuner.SetRadioPtt(e.IsPtt), gpio => gpio.SetAmpPtt(e.IsPtt));
		}

		/// <summary>
		/// The frequency goes to /api/events at once and to the plugins (kHz, GPIO in Hz) once it
		/// has stood still for the debounce time, so turning the dial does not flood the devices
		/// with band changes.
		/// </summary>
		private async void OnRadioTxFrequencyChanged(object? sender, RadioTXFrequencyChangeEventArgs e)
		{
			if (eventsSuppressed)
				return;

			int hz = e.RadioTransmitFrequencyHz;
			currentTxFrequency = new WsTxFrequency { FrequencyHz = hz };
			TxFrequencyForWebSocket?.Invoke(this, currentTxFrequency);

			int version = Interlocked.Increment(ref frequencyVersion);
			try
			{
				await Task.Delay(BAND_CHANGE_DEBOUNCE_MS, bandChangeDebounceCts.Token);
			}
			catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException)
			{
				return;
			}

			if (version != Volatile.Read(ref frequencyVersion) || eventsSuppressed)
				return;

			ForEachPlugin(amp => amp.SetFrequencyKhz(hz / 1000), tuner => tuner.SetFrequencyKhz(hz / 1000), gpio => gpio.SetFrequencyHz(hz));
		}

		private void OnRadioTxModeChanged(object? sender, RadioTXModeChangeEventArgs e)
		{
			if (eventsSuppressed)
				return;

			string mode = e.RadioTransmitMode;
			ForEachPlugin(amp => amp.SetTransmitMode(mode), tuner => tuner.SetTransmitMode(mode), gpio => gpio.SetTransmitMode(mode));
		}

		private void OnSendAmplifierCatCommand(object? sender, SendAmplifierCommandEventArgs e)
		{
			if (eventsSuppressed)
				return;

			ForEachPlugin(amp => amp.SendPriorityCommand(e.Command), null, null);
		}

		/// <summary>
		/// The link state goes to the devices; a Disconnected from a client that has stopped
		/// reconnecting is the link lost for good and is raised once.
		/// </summary>
		private void OnRadioLinkStatusChanged(object? sender, ConnectionStatusChangedEventArgs e)
		{
			if (eventsSuppressed)
				return;

			bool connected = e.connectionStatus == ConnectionStatus.Connected;
			if (sender == Link)
			{
				ForEachPlugin(amp => amp.SetRadioConnected(connected), null, gpio => gpio.SetClientsConnected(connected));
				RestartShutdownCountdown(connected);
				if (connected && Settings.WakeupMode == DEVICEPOWERMODE_AUTO)
					_ = SetDevicePowerAsync(true);
			}

			if (!connected && sender is RadioClient { IsRunning: false } && Interlocked.Exchange(ref linkLostRaised, 1) == 0)
			{
				Logger.LogInfo(MAINMODULE, "Radio link lost for good.");
				RadioConnectionStatusChanged?.Invoke(this, e);
			}
		}

		/// <summary>
		/// With ShutdownMode 1, the devices are shut down after ShutdownMins without a radio link.
		/// </summary>
		private void RestartShutdownCountdown(bool linkUp)
		{
			shutdownCountdownCts?.Cancel();
			shutdownCountdownCts?.Dispose();
			shutdownCountdownCts = null;
			if (linkUp || Settings.ShutdownMode != DEVICEPOWERMODE_AUTO)
				return;

			var cts = CancellationTokenSource.CreateLinkedTokenSource(emuToken);
			shutdownCountdownCts = cts;
			_ = Task.Delay(TimeSpan.FromMinutes(Settings.ShutdownMins), cts.Token)
				.ContinueWith(_ => SetDevicePowerAsync(false), cts.Token, TaskContinuationOptions.OnlyOnRanToCompletion, TaskScheduler.Default);
		}

		/// <summary>
		/// Wakes or shuts down the amplifiers and tuners Settings.WakeupAmp/WakeupTuner or
		/// ShutdownAmp/ShutdownTuner select; the GPIO wake pin follows the amplifier.
		/// </summary>
		private async Task SetDevicePowerAsync(bool wake)
		{
			Logger.LogInfo(MAINMODULE, wake ? "Waking devices." : "Shutting devices down: no radio link.");
			if (wake ? Settings.WakeupAmp : Settings.ShutdownAmp)
			{
				await (wake ? pluginManager.WakeupAmplifiersAsync() : pluginManager.ShutdownAmplifiersAsync());
				ForEachPlugin(null, null, gpio => gpio.SetAmpWakeup(wake));
			}

			if (wake ? Settings.WakeupTuner : Settings.ShutdownTuner)
				await (wake ? pluginManager.WakeupTunersAsync() : pluginManager.ShutdownTunersAsync());
		}

		private void OnRadioInfoReceived(object? sender, RadioInfoReceivedEventArgs e)
		{
			if (!eventsSuppressed)
				RadioInfoReceived?.Invoke(this, e);
		}

		/// <summary>
		/// Keeps the meter list of each client; the union goes to the VITA sender and /api/events.
		/// </summary>
		private void OnMeterListChanged(object? sender, MeterListChangedEventArgs e)
		{
			if (eventsSuppressed || sender is not RadioClient client)
				return;

			clientMeterLists[client] = e.MeterList;
			var union = new ConcurrentDictionary<string, MeterListItem>();
			foreach (var meter in clientMeterLists.Values.SelectMany(list => list))
				union[meter.Key] = meter.Value;

			meterList = union;
			vitaMeterSender.SetMeterList(union);
			MeterConfigChangedForWebSocket?.Invoke(this, GetMeterConfig());
		}

		/// <summary>
		/// Plugin readings go to /api/events by meter type name, and to the radio as VITA-49 for
		/// the meters registered with it.
		/// </summary>
		private void OnPluginMeterData(object? sender, MeterDataEventArgs e)
		{
			if (eventsSuppressed)
				return;

			var radioMeters = new Dictionary<string, double>();
			foreach (var reading in e.Readings)
			{
				string? meterId = RadioMeterId(reading.Key);
				if (meterId != null && meterList.ContainsKey(meterId))
					radioMeters[meterId] = reading.Value.Value;
			}

			if (radioMeters.Count > 0)
				vitaMeterSender.SendMeterData(radioMeters);

			MeterDataForWebSocket?.Invoke(this, new WsMeterData
			{
				PluginId = e.PluginId,
				IsTxMode = e.IsTxMode,
				Readings = e.Readings.ToDictionary(r => r.Key.ToString(), r => r.Value.Value)
			});
		}

		/// <summary>
		/// The radio's meter id of the interlock meter a plugin meter type feeds (power in watts,
		/// SWR as a ratio, temperature in °C, as the VITA sender converts them), or null while that
		/// meter is not registered.
		/// </summary>
		private string? RadioMeterId(MeterType type)
		{
			(RadioClient? client, string? alias) = type switch
			{
				MeterType.ForwardPower => (ampClient, la.pf.fh()),
				MeterType.SWR => (ampClient, la.pf.fi()),
				MeterType.Temperature => (ampClient, la.pf.fJ()),
				MeterType.TunerForwardPower => (tunerClient, la.pf.fH()),
				MeterType.TunerSWR => (tunerClient, la.pf.fI()),
				_ => (null, null),
			};

			MeterDefinition? meter = null;
			if (alias != null && client?.Interlock?.MeterRegistry.TryGetValue(alias, out meter) == true && meter.IsRegistered)
				return meter.MeterNumber.ToString(CultureInfo.InvariantCulture);
			return null;
		}

		/// <summary>
		/// Operate/standby changes go to the radio through the amplifier client, to the PGXL server
		/// and to the GPIO outputs.
		/// </summary>
		private void OnAmplifierStatusChanged(object? sender, AmplifierStatusEventArgs e)
		{
			AmpOperateState state = e.Status.OperateState;
			if (eventsSuppressed || state == lastAmpState)
				return;

			lastAmpState = state;
			pgxlServer.CurrentAmplifierState = ToPgxlState(state).ToString();
			ampClient.SendAmpOperateStatus(state, 1);
			ForEachPlugin(null, null, gpio => gpio.SetAmpOperateMode(state is AmpOperateState.Operate or AmpOperateState.Transmit));
		}

		private static PgxlAmplifierState ToPgxlState(AmpOperateState state) => state switch
		{
			AmpOperateState.Operate => PgxlAmplifierState.IDLE,
			AmpOperateState.Standby => PgxlAmplifierState.STANDBY,
			AmpOperateState.Transmit => PgxlAmplifierState.TRANSMIT_A,
			AmpOperateState.Fault => PgxlAmplifierState.FAULT,
			_ => PgxlAmplifierState.Unknown,
		};

		/// <summary>
		/// Inline/bypass goes to the radio through the tuner client and to the GPIO outputs; a tune
		/// in progress keys the radio's tune carrier.
		/// </summary>
		private void OnTunerStatusChanged(object? sender, TunerStatusEventArgs e)
		{
			if (eventsSuppressed)
				return;

			TunerStatusData status = e.Status;
			if (status.OperateState != lastTunerState)
			{
				lastTunerState = status.OperateState;
				tunerClient.SendTunerOperateStatus(status.OperateState);
				ForEachPlugin(null, null, gpio => gpio.SetTunerInline(status.OperateState == TunerOperateState.Inline));
			}

			if (status.TuningState != lastTuningState)
			{
				lastTuningState = status.TuningState;
				bool tuning = status.TuningState == TunerTuningState.TuningInProgress;
				ForEachPlugin(null, null, gpio => gpio.SetTunerTune(tuning));
				SetTuneCarrier(tuning);
			}
		}

		/// <summary>
		/// Keys or unkeys the radio's tune carrier; with TuneCycleWatchdogSeconds above 0 the
		/// watchdog ends a carrier the tuner does not end itself.
		/// </summary>
		private void SetTuneCarrier(bool on)
		{
			lock (tuneCarrierLock)
			{
				if (tuneCarrierOn == on)
					return;

				tuneCarrierOn = on;
				Link.SendTuneCarrierCommandToRadio(on);
				tuneCarrierTimer.Stop();
				if (on && Settings.TuneCycleWatchdogSeconds > 0)
				{
					tuneCarrierTimer.Interval = Settings.TuneCycleWatchdogSeconds * 1000;
					tuneCarrierTimer.Start();
				}
			}
		}

		private void OnTuneCarrierWatchdog(object? sender, System.Timers.ElapsedEventArgs e)
		{
			Logger.LogWarning(MAINMODULE, "Tune carrier watchdog expired, ending the tune.");
			ForEachPlugin(null, tuner => tuner.StopTune(), null);
			SetTuneCarrier(false);
		}

		private void OnDeviceDataChanged(object? sender, EventArgs e)
		{
			if (!eventsSuppressed && sender is IDevicePlugin plugin)
				DeviceDataForWebSocket?.Invoke(this, new WsDeviceData { Devices = [ToDeviceDataEntry(plugin)] });
		}

		private static WsDeviceDataEntry ToDeviceDataEntry(IDevicePlugin plugin)
		{
			return new WsDeviceDataEntry
			{
				DeviceId = plugin.Info.Id,
				DeviceName = plugin.Info.Name,
				Data = plugin.GetDeviceData().ToDictionary(d => d.Key, d => Convert.ToString(d.Value, CultureInfo.InvariantCulture) ?? string.Empty)
			};
		}

		private void OnPluginConnectionStateChanged(object? sender, PluginConnectionStateChangedEventArgs e)
		{
			if (eventsSuppressed || sender is not IDevicePlugin plugin)
				return;

			DeviceConnectionStateForWebSocket?.Invoke(this, new WsDeviceConnectionState
			{
				DeviceId = plugin.Info.Id,
				ConnectionState = e.CurrentState.ToString(),
				DisableControlsOnDisconnect = plugin.DisableControlsOnDisconnect
			});
		}

		/// <summary>
		/// What the radio sends the emulated amplifier; its client is tagged for replies and each
		/// line is answered with the amplifier's status line.
		/// </summary>
		private void OnPgxlDataReceived(object? sender, EmuAmpDataReceivedEventArgs e)
		{
			pgxlServer.AssignTagName(e.SourceClient, App.WHOAMI_AMP);
			Logger.LogPlaid(MAINMODULE, "PGXL client: " + e.ReceivedData);
			_ = pgxlServer.ReplyToClient(PgStatus.ToStatusString(new PgStatus { state = pgxlServer.CurrentAmplifierState }), App.WHOAMI_AMP);
		}

		/// <summary>
		/// What the radio sends the emulated tuner; its client is tagged for replies and each line
		/// is answered with the tuner's status line (bypass and tuning as the plugins last said).
		/// </summary>
		private void OnTgxlDataReceived(object? sender, EmuTunerDataReceivedEventArgs e)
		{
			tgxlServer.AssignTagName(e.SourceClient, App.WHOAMI_TUNER);
			Logger.LogPlaid(MAINMODULE, "TGXL client: " + e.ReceivedData);
			var status = new TgStatus
			{
				bypass = lastTunerState == TunerOperateState.Bypass ? "1" : "0",
				tuning = lastTuningState == TunerTuningState.TuningInProgress ? "1" : "0",
			};
			_ = tgxlServer.ReplyToClient(TgStatus.ToStatusString(status), App.WHOAMI_TUNER);
		}

		private void OnBridgeInjectToParser(object? sender, BridgeInjectToParserEventArgs e)
		{
			Logger.LogPlaid(MAINMODULE, $"Inject for {e.InjectData.WhoReceivedIt}: {e.InjectData.CommandData}");
		}

		private void OnSendToRadioViaServer(object? sender, BridgeSendInterlockStateToRadioViaServerEventArgs e)
		{
			if (e.Whoami != WhoAmI.TUNER)
				pgxlServer.CurrentAmplifierState = ToPgxlState(e.Ampoperatestate).ToString();
		}
	}
}
