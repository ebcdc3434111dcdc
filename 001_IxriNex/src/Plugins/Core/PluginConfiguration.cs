using IxriNex.Common;

namespace IxriNex.Plugins.Core;

/// <summary>
/// Base configuration for all plugins.
/// </summary>
public class PluginConfiguration : IPluginConfiguration
{
	/// <summary>
	/// Unique identifier for this plugin instance.
	/// </summary>
	public string PluginId { get; set; } = string.Empty;

	/// <summary>
	/// Whether this plugin is enabled.
	/// </summary>
	public bool Enabled { get; set; } = true;

	/// <summary>
	/// IP address to connect to (for TCP plugins).
	/// </summary>
	public string IpAddress { get; set; } = "127.0.0.1";

	/// <summary>
	/// Port number to connect to (for TCP plugins).
	/// </summary>
	public int Port { get; set; } = 1500;

	/// <summary>
	/// Connection transport: Tcp or Serial.
	/// </summary>
	public PluginConnectionType ConnectionType { get; set; } = PluginConnectionType.Tcp;

	/// <summary>
	/// Serial port name when ConnectionType is Serial (e.g., "COM1").
	/// </summary>
	public string SerialPort { get; set; } = "COM1";

	/// <summary>
	/// Baud rate when ConnectionType is Serial.
	/// </summary>
	public int BaudRate { get; set; } = 38400;

	/// <summary>
	/// Whether this plugin supports TCP connection. Default true.
	/// Set false for serial-only plugins.
	/// </summary>
	public bool TcpSupported { get; set; } = true;

	/// <summary>
	/// Whether this plugin supports serial connection. Default false.
	/// Set true by plugins that implement a serial transport.
	/// </summary>
	public bool SerialSupported { get; set; } = false;

	/// <summary>
	/// Whether this plugin supports Wake-on-LAN. Default false.
	/// Set true by plugins that can send WOL magic packets.
	/// </summary>
	public bool WolSupported { get; set; } = false;

	/// <summary>
	/// Mirrored from <see cref="PluginSerialSetting.SkipDeviceWakeup"/> at config apply time.
	/// Returns true when the active serial connection is a GENIUS Router pass-through path.
	/// </summary>
	public bool SkipDeviceWakeup { get; set; } = false;

	/// <summary>
	/// Reconnection interval in milliseconds (for TCP plugins).
	/// </summary>
	public int ReconnectDelayMs { get; set; } = 5000;

	/// <summary>
	/// Whether ixriNexAF controls should be disabled when the device disconnects.
	/// Windows/Mac plugins control hardware directly, so this defaults to true.
	/// Android plugins use UDP/TCP protocol to remote devices and may override to false.
	/// </summary>
	public bool DisableControlsOnDisconnect { get; set; } = true;
}

/// <summary>
/// Configuration for amplifier plugins.
/// </summary>
public class AmplifierConfiguration : PluginConfiguration, IAmplifierConfiguration
{
	/// <summary>
	/// Gets or sets the amplifier polling interval during RX/Standby mode in milliseconds.
	/// </summary>
	public int PollingIntervalRxMs { get; set; } = 1000;

	/// <summary>
	/// Gets or sets the amplifier polling interval during TX/Operate mode in milliseconds.
	/// </summary>
	public int PollingIntervalTxMs { get; set; } = 20;

	/// <summary>
	/// Gets or sets the PTT watchdog interval in milliseconds.
	/// If PTT remains active beyond this interval, the system will revert to RX mode.
	/// </summary>
	public int PttWatchdogIntervalMs { get; set; } = 10000;
}

/// <summary>
/// Configuration for tuner plugins.
/// </summary>
public class TunerConfiguration : PluginConfiguration, ITunerConfiguration
{
	/// <summary>
	/// Gets or sets the tuner tune timeout in milliseconds (how long to wait for tuning to complete).
	/// </summary>
	public int TuneTimeoutMs { get; set; } = 30000;
}

/// <summary>
/// Configuration for amplifier+tuner combined devices (like Pikatronics).
/// </summary>
public class AmplifierTunerConfiguration : PluginConfiguration, IAmplifierTunerConfiguration
{
	/// <summary>
	/// Gets or sets the amplifier polling interval during RX/Standby mode in milliseconds.
	/// </summary>
	public int PollingIntervalRxMs { get; set; } = 1000;

	/// <summary>
	/// Gets or sets the amplifier polling interval during TX/Operate mode in milliseconds.
	/// </summary>
	public int PollingIntervalTxMs { get; set; } = 20;

	/// <summary>
	/// Gets or sets the PTT watchdog interval in milliseconds.
	/// If PTT remains active beyond this interval, the system will revert to RX mode.
	/// </summary>
	public int PttWatchdogIntervalMs { get; set; } = 10000;

	/// <summary>
	/// Gets or sets the tuner tune timeout in milliseconds (how long to wait for tuning to complete).
	/// </summary>
	public int TuneTimeoutMs { get; set; } = 30000;
}

/// <summary>
/// Represents a single meter reading.
/// </summary>
public class MeterReading
{
	/// <summary>
	/// Type of meter.
	/// </summary>
	public MeterType Type { get; set; }

	/// <summary>
	/// Current value.
	/// </summary>
	public double Value { get; set; }

	/// <summary>
	/// Units of the value.
	/// </summary>
	public RADIO.MeterUnits Units { get; set; }

	/// <summary>
	/// Timestamp of the reading.
	/// </summary>
	public DateTime Timestamp { get; set; } = DateTime.UtcNow;

	/// <summary>
	/// Left empty so serializers and object initializers can build readings; Timestamp still gets
	/// the creation time from its initializer.
	/// </summary>
	public MeterReading()
	{
	}

	public MeterReading(MeterType type, double value, RADIO.MeterUnits units)
	{
		this.Type = type;
		this.Value = value;
		this.Units = units;
		// The timestamp is when this object was built in UTC, not when the device took the
		// measurement.
		this.Timestamp = DateTime.UtcNow;
	}
}

/// <summary>
/// Event args for meter data updates.
/// </summary>
public class MeterDataEventArgs : EventArgs
{
	/// <summary>
	/// Collection of current meter readings.
	/// </summary>
	public IReadOnlyDictionary<MeterType, MeterReading> Readings { get; }

	/// <summary>
	/// Whether this represents TX mode data.
	/// </summary>
	public bool IsTxMode { get; }

	/// <summary>
	/// The plugin ID that generated this data.
	/// </summary>
	public string PluginId { get; }

	/// <summary>
	/// The dictionary is kept by reference, not copied; if the caller's underlying collection is
	/// mutable, later changes show up in handlers, so pass a snapshot.
	/// </summary>
	public MeterDataEventArgs(IReadOnlyDictionary<MeterType, MeterReading> readings, bool isTxMode, string pluginId)
	{
		this.Readings = readings;
		this.IsTxMode = isTxMode;
		// PluginId is not checked, so a null or empty id reaches subscribers unchanged.
		this.PluginId = pluginId;
	}
}
