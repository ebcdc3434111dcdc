using IxriNex.Common;

namespace IxriNex.Plugins.Core;

/// <summary>
/// Interface for device-specific plugins.
/// Each plugin communicates with a specific device type (amplifier, tuner, etc.).
/// </summary>
public interface IDevicePlugin : IDisposable
{
	/// <summary>
	/// Static information about this plugin.
	/// </summary>
	PluginInfo Info { get; }

	/// <summary>
	/// Current connection state.
	/// </summary>
	PluginConnectionState ConnectionState { get; }

	/// <summary>
	/// Initializes the plugin with the specified configuration.
	/// Must be called before StartAsync().
	/// </summary>
	/// <param name="configuration">Configuration for this plugin instance.</param>
	/// <param name="cancellationToken">Token for cancelling initialization.</param>
	Task InitializeAsync(IPluginConfiguration configuration, CancellationToken cancellationToken);

	/// <summary>
	/// Starts the plugin. Establishes connection and begins communication with device.
	/// </summary>
	Task StartAsync();

	/// <summary>
	/// Stops the plugin. Closes connection and stops all background tasks.
	/// </summary>
	Task StopAsync();

	/// <summary>
	/// Event fired when connection state changes.
	/// </summary>
	event EventHandler<PluginConnectionStateChangedEventArgs>? ConnectionStateChanged;

	/// <summary>
	/// Event fired when new meter data is available from the device.
	/// </summary>
	event EventHandler<MeterDataEventArgs>? MeterDataAvailable;

	/// <summary>
	/// Event fired when device-specific data changes (e.g., amplifier/tuner status).
	/// </summary>
	event EventHandler? DeviceDataChanged;

	/// <summary>
	/// Max amplifier output the plugin thinks is possible. Used to scale Power Out meter/scale.
	/// </summary>
	double MeterDisplayMaxPower { get; }

	/// <summary>
	/// Gets the maximum power value for the green zone (Amp Tx meter) in watts.
	/// Returns 0.0 to indicate default behavior should be used (Standby=500W, Operate=MeterDisplayMaxPower).
	/// </summary>
	double MeterGreenMaxPower => 0.0;

	/// <summary>
	/// Gets the maximum power value for the yellow zone transition (Amp Tx meter) in watts.
	/// Returns 0.0 to indicate default behavior should be used (Standby=500W, Operate=MeterDisplayMaxPower).
	/// </summary>
	double MeterYellowMaxPower => 0.0;

	/// <summary>
	/// Gets the power scale correction factor for radio-reported power (5-250W) in watts.
	/// If radio reports 100W with factor 1.5, displayed value will be 150W.
	/// Returns 1.0 (no scaling) by default.
	/// </summary>
	double RadioMeterPowerScale => 1.0;

	/// <summary>
	/// Wakes up the device (e.g., via WOL or serial command).
	/// Optional - not all plugins support this.
	/// </summary>
	Task WakeupDeviceAsync()
	{
		// The default completes at once and touches no device, so plugins without a wake path need
		// not override it and callers never get an exception from it.
		return Task.CompletedTask;
	}

	/// <summary>
	/// Shuts down the device.
	/// Optional - not all plugins support this.
	/// </summary>
	Task ShutdownDeviceAsync()
	{
		// Like wake-up, the default does nothing and completes at once.
		return Task.CompletedTask;
	}

	/// <summary>
	/// Gets device-specific current data as key-value pairs.
	/// Used by MeterManager and other components.
	/// </summary>
	Dictionary<string, object> GetDeviceData()
	{
		// A new empty dictionary on each call, so callers may change it freely; consumers must
		// allow for any key being absent.
		return [];
	}

	/// <summary>
	/// Sends a control command to the device.
	/// Used by settings UI and control buttons.
	/// </summary>
	bool SendDeviceCommand(string command)
	{
		// False means the command was not handled; without an override, every command is refused.
		return false;
	}

	/// <summary>
	/// Gets the device control definition for a plugin that supports UI-declared controls.
	/// Returns null if the plugin doesn't support radio button controls.
	/// </summary>
	DeviceControlDefinition? GetDeviceControlDefinition()
	{
		// Null tells the settings UI that this plugin declares no radio-button controls.
		return null;
	}

	/// <summary>
	/// Whether ixriNexAF controls should be disabled when the device disconnects. Default true.
	/// </summary>
	bool DisableControlsOnDisconnect => true;
}
