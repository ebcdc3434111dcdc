/*
 * Mirrors amplifier and tuner actions to remote GPIO outputs by turning each action into a text
 * command sent through an IxriNexPiGpioClient. InitializeAsync builds the client and the PTT
 * watchdog timer, StartAsync connects, and StopAsync and Dispose tear them down, so
 * InitializeAsync must run before StartAsync. Each public setter calls SendOutputState, which
 * sends one command to every output channel whose configured mapping equals that action. While PTT
 * is keyed, the timer resends the keyed value on each tick until the release, and a shared lock
 * orders the tick and the release sends.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using IxriNex.Common;
using IxriNex.Plugins.Core;

namespace IxriNex.Plugins.PiGpio;

[PluginInfo(
    "ixrinex.pigpio",
    "IxriNex PiGpio",
    Version = "1.0.0",
    Manufacturer = "IxriNex",
    Capability = PluginCapability.Gpio,
    Description = "GPIO output controller - mirrors amp/tuner actions to remote GPIO pins",
    UiSections = PluginUiSection.Tcp | PluginUiSection.Reconnect | PluginUiSection.GpioAction)]
public class IxriNexPiGpioPlugin : IGpioOutputPlugin
{
    public const string PluginId = "ixrinex.pigpio";

    // Plugin metadata
    private readonly PluginInfo _info = new()
    {
        Id = PluginId,
        Name = "IxriNex PiGpio",
        Version = "1.0.0",
        Manufacturer = "IxriNex",
        Capability = PluginCapability.Gpio,
        Description = "GPIO output controller - mirrors amp/tuner actions to remote GPIO pins",
        ConfigurationType = typeof(IxriNexPiGpioConfiguration),
        UiSections = PluginUiSection.Tcp | PluginUiSection.Reconnect | PluginUiSection.GpioAction
    };

    // State
    private const string LogSource = "IxriNexPiGpioPlugin";
    /// <summary>
    /// Kept from construction; StartAsync checks it before connecting and InitializeAsync passes it
    /// to every client it creates.
    /// </summary>
    private readonly CancellationToken _pluginCancellationToken;
    private IxriNexPiGpioClient _client;
    private IxriNexPiGpioConfiguration _configuration;
    /// <summary>
    /// Created in InitializeAsync, disposed and set to null by StopAsync, and rebuilt by StartAsync
    /// if it is null, so a restart after a stop still has a watchdog.
    /// </summary>
    private System.Timers.Timer _pttWatchdogTimer;
    /// <summary>
    /// Read by each watchdog tick under _pttLock, so setting it to false stops later ticks from
    /// resending the keyed value.
    /// </summary>
    private bool _isPttActive;
    // Held by a watchdog tick from its check to its send and by the release's send, so a tick
    // cannot send its keyed value after the release value.
    private readonly object _pttLock = new();
    /// <summary>
    /// Makes StopAsync run its work only once and tells Dispose whether it still needs to call
    /// StopAsync; StartAsync clears it again.
    /// </summary>
    private bool _isStopped;
    private bool _disposed;

    // Events
    public event EventHandler<PluginConnectionStateChangedEventArgs> ConnectionStateChanged;
    public event EventHandler<MeterDataEventArgs> MeterDataAvailable;
    public event EventHandler DeviceDataChanged;

    public PluginInfo Info => _info;
    /// <summary>
    /// Reports Disconnected when no client exists yet, or when Dispose has cleared it.
    /// </summary>
    public PluginConnectionState ConnectionState => _client?.ConnectionState ?? PluginConnectionState.Disconnected;
    public double MeterDisplayMaxPower => 0.0; // Not used

    public IxriNexPiGpioPlugin(CancellationToken cancellationToken)
    {
        _pluginCancellationToken = cancellationToken;
    }

    #region IDevicePlugin Implementation

    public Task InitializeAsync(IPluginConfiguration configuration, CancellationToken cancellationToken)
    {
        // A base configuration of another type is copied field by field into a new plugin
        // configuration; fields it lacks, such as the watchdog interval and output mappings, keep
        // that class's defaults.
        _configuration = configuration as IxriNexPiGpioConfiguration ?? new IxriNexPiGpioConfiguration
        {
            IpAddress = configuration.IpAddress,
            Port = configuration.Port,
            Enabled = configuration.Enabled,
            ReconnectDelayMs = configuration.ReconnectDelayMs,
            ConnectionType = configuration.ConnectionType
        };

        _client = new IxriNexPiGpioClient(_pluginCancellationToken);
        _client.StateChanged += OnClientStateChanged;

        // Watchdog timer to keep pulsing PTT GPIO high while PTT is active
        _pttWatchdogTimer = new System.Timers.Timer(_configuration.PttWatchdogMs)
        {
            AutoReset = true
        };
        _pttWatchdogTimer.Elapsed += OnPttWatchdogElapsed;

        IxriNex.Common.Logger.LogInfo(LogSource, $"IxriNex-PiGpio plugin initialized - TCP target: {_configuration.IpAddress}:{_configuration.Port}");

        // Only entries whose value is not "None" count, the same test
        // VerifyHardwareConnectionAsync uses to choose channels to query.
        int mappingCount = 0;
        foreach (var kvp in _configuration.OutputMappings)
        {
            if (kvp.Value != "None")
            {
                Logger.LogInfo(LogSource, $"  {kvp.Key} -> {kvp.Value}");
                mappingCount++;
            }
        }
        Logger.LogInfo(LogSource, $"Mapped {mappingCount} output(s) to GPIO channels");

        return Task.CompletedTask;
    }

    public async Task StartAsync()
    {
        // Both fields are set only by InitializeAsync, so calling StartAsync before it throws.
        if (_client == null || _configuration == null)
        {
            throw new InvalidOperationException("Plugin not initialized. Call InitializeAsync first.");
        }

        if (_pluginCancellationToken.IsCancellationRequested)
        {
            IxriNex.Common.Logger.LogInfo(LogSource, "Client shutting down, skipping connect");
            return;
        }

        // Defensive: reset stopped flag in case plugin was reused after previous shutdown
        _isStopped = false;

        // Removing the handler first keeps it attached exactly once, whether or not StopAsync
        // detached it earlier.
        _client.StateChanged -= OnClientStateChanged;
        _client.StateChanged += OnClientStateChanged;

        if (_pttWatchdogTimer == null)
        {
            _pttWatchdogTimer = new System.Timers.Timer(_configuration.PttWatchdogMs)
            {
                AutoReset = true
            };
            _pttWatchdogTimer.Elapsed += OnPttWatchdogElapsed;
        }

        await _client.ConnectAsync(_configuration.IpAddress, _configuration.Port);

        if (!_pluginCancellationToken.IsCancellationRequested)
        {
            IxriNex.Common.Logger.LogInfo(LogSource, "IxriNex-PiGpio plugin started, connection attempt started asynchronously");
        }
    }

    public async Task StopAsync()
    {
        if (_isStopped)
        {
            return; // Already stopped, prevent duplicate calls
        }

        IxriNex.Common.Logger.LogInfo(LogSource, "Stopping IxriNex-PiGpio plugin...");

        // Stop the watchdog timer
        if (_pttWatchdogTimer != null)
        {
            _pttWatchdogTimer.Elapsed -= OnPttWatchdogElapsed;
            _pttWatchdogTimer.Stop();
            _pttWatchdogTimer.Dispose();
            _pttWatchdogTimer = null;
        }

        // The handler is removed first, so state changes during the final INFO queries and
        // reconnection cancel raise no ConnectionStateChanged events.
        if (_client != null)
        {
            _client.StateChanged -= OnClientStateChanged;
            // Runs before CancelAllReconnection so the queries still go out over the live
            // connection.
            await VerifyHardwareConnectionAsync();
            _client.CancelAllReconnection();
        }

        _isStopped = true;
        IxriNex.Common.Logger.LogInfo(LogSource, "IxriNex-PiGpio plugin stopped");
    }

    public void Dispose()
    {
        if (_disposed) return;

        _disposed = true;

        if (!_isStopped)
        {
            try
            {
                // Synchronously stop to ensure clean shutdown
                StopAsync().Wait(TimeSpan.FromSeconds(5));
            }
            catch (Exception ex)
            {
                IxriNex.Common.Logger.LogError(LogSource, $"Error during plugin disposal: {ex.Message}");
            }
        }

        // After a completed StopAsync the timer is already null; this handles a stop that timed
        // out or threw.
        if (_pttWatchdogTimer != null)
        {
            _pttWatchdogTimer.Elapsed -= OnPttWatchdogElapsed;
            _pttWatchdogTimer.Stop();
            _pttWatchdogTimer.Dispose();
            _pttWatchdogTimer = null;
        }

        if (_client != null)
        {
            _client.StateChanged -= OnClientStateChanged;
            _client.CancelAllReconnection();
            _client.Dispose();
            _client = null;
        }
    }

    #endregion

    #region IGpioOutputPlugin Implementation

    /// <summary>
    /// Keying sends 15 at once and starts the repeating watchdog; releasing stops the timer and
    /// sends 0 to every channel mapped to AmpPtt.
    /// </summary>
    public void SetAmpPtt(bool ptt)
    {
        // Set before the lock is taken, so any tick that gets the lock after this sees false and
        // sends nothing.
        _isPttActive = ptt;

        if (ptt)
        {
            // Fire 15 immediately, then start watchdog
            SendOutputState(GpioAction.AmpPtt, 15);
            _pttWatchdogTimer?.Start();
        }
        else
        {
            _pttWatchdogTimer?.Stop();
            // A tick already inside the lock finishes its send of 15 first, so 0 is always the
            // last PTT value sent.
            lock (_pttLock)
                SendOutputState(GpioAction.AmpPtt, 0);
        }
    }

    /// <summary>
    /// The boolean setters send 1 for true and 0 for false to the channels mapped to their action.
    /// </summary>
    public void SetAmpOperateMode(bool operate)
    {
        SendOutputState(GpioAction.AmpOperate, operate ? 1 : 0);
    }

    public void SetTunerInline(bool inline)
    {
        SendOutputState(GpioAction.TunerInline, inline ? 1 : 0);
    }

    public void SetTunerTune(bool tuning)
    {
        SendOutputState(GpioAction.TunerTune, tuning ? 1 : 0);
    }

    public void SetFrequencyHz(int frequencyHz)
    {
        // Not applicable to GPIO plugin
    }

    public void SetTransmitMode(string mode)
    {
        // Not applicable to GPIO plugin
    }

    public void SetClientsConnected(bool connected)
    {
        SendOutputState(GpioAction.ClientsConnected, connected ? 1 : 0);
    }

    public void SetAmpWakeup(bool active)
    {
        SendOutputState(GpioAction.AmpWakeup, active ? 1 : 0);
    }

    #endregion

    #region PTT Watchdog

    /// <summary>
    /// Fires every PttWatchdogMs milliseconds because AutoReset is true; the check and send share
    /// one lock hold with the release's send.
    /// </summary>
    private void OnPttWatchdogElapsed(object sender, System.Timers.ElapsedEventArgs e)
    {
        lock (_pttLock)
        {
            if (_isPttActive)
            {
                SendOutputState(GpioAction.AmpPtt, 15);
            }
        }
    }

    #endregion

    #region Private Methods

    /// <summary>
    /// Scans every mapping rather than looking one up, so several channels mapped to the same
    /// action each get a command, and an action with no mapped channel sends nothing.
    /// </summary>
    private void SendOutputState(string mappingValue, int value)
    {
        if (_client == null || _configuration == null)
            return;

        foreach (var kvp in _configuration.OutputMappings)
        {
            if (kvp.Value == mappingValue)
            {
                string outputChannel = kvp.Key;
                // For a channel key ch1 mapped to AmpPtt and value 15 this gives "PLAY ch1 15 ",
                // with a trailing space.
                string command = $"PLAY {outputChannel} {value} ";
                _client.SendImmediate(command);
                Logger.LogPlaid(LogSource, $"Enqueued resilient RPC: {command}");
            }
        }
    }

    private async Task VerifyHardwareConnectionAsync()
    {
        if (_client == null || _configuration == null)
            return;

        // With no live connection the queries are skipped entirely and StopAsync goes straight on.
        if (!_client.IsConnected)
        {
            return;
        }

        Logger.LogInfo(LogSource, "Verifying hardware connection with INFO query on output channels...");
        foreach (var kvp in _configuration.OutputMappings)
        {
            if (kvp.Value != "None")
            {
                string outputChannel = kvp.Key;
                string command = $"INFO {outputChannel} ";
                // Channels are queried one at a time, each awaited before the next; a refused
                // query is logged as failed and the loop continues.
                bool accepted = await _client.SendWhenConnectedAsync(command);
                Logger.LogPlaid(LogSource, $"Verification INFO RPC {(accepted ? "successful" : "failed")}: {command}");
            }
        }
    }

    /// <summary>
    /// The old state is read through ConnectionState from the client at the moment the event is
    /// handled.
    /// </summary>
    private void OnClientStateChanged(PluginConnectionState newState)
    {
        var oldState = ConnectionState;
        ConnectionStateChanged?.Invoke(this, new PluginConnectionStateChangedEventArgs(oldState, newState));

        if (newState == PluginConnectionState.Connected)
        {
            IxriNex.Common.Logger.LogInfo(LogSource, "Connected to IxriNex-PiGpio server");
        }
        else if (newState == PluginConnectionState.Disconnected)
        {
            IxriNex.Common.Logger.LogInfo(LogSource, "Disconnected from IxriNex-PiGpio server");
        }
    }

    #endregion
}
