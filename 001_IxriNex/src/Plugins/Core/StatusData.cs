using IxriNex.AMP;

namespace IxriNex.Plugins.Core;

/// <summary>
/// Generic amplifier status data.
/// </summary>
public class AmplifierStatusData
{
	/// <summary>
	/// Numeric fields default to zero, so a zero FaultCode, BandNumber or Antenna can mean "not
	/// reported yet" as well as a real zero.
	/// </summary>
	public AmpOperateState OperateState { get; set; }
	public bool IsPttActive { get; set; }
	public int Antenna { get; set; }
	public int BandNumber { get; set; }
	/// <summary>
	/// String fields start empty rather than null.
	/// </summary>
	public string BandName { get; set; } = string.Empty;
	public int FaultCode { get; set; }
	public string FaultInfo { get; set; } = string.Empty;
	public string FirmwareVersion { get; set; } = string.Empty;
	public string SerialNumber { get; set; } = string.Empty;
	public bool IsOverloaded { get; set; }
	public AmplifierStatusChange WhatChanged { get; set; }

	// Meter values
	public double ForwardPower { get; set; }
	public double SWR { get; set; }
	public double ReturnLoss { get; set; }
	public int Temperature { get; set; }
	public int PACurrent { get; set; }
	public double DrivePower { get; set; }
}

/// <summary>
/// Generic tuner status data.
/// </summary>
public class TunerStatusData
{
	/// <summary>
	/// Same defaults as the amplifier data: zero numbers and empty strings until a plugin fills
	/// them in.
	/// </summary>
	public TunerOperateState OperateState { get; set; }
	public TunerTuningState TuningState { get; set; }
	public int InductorValue { get; set; }
	public int Capacitor1Value { get; set; }
	public int Capacitor2Value { get; set; }
	public double LastSwr { get; set; }
	public string FirmwareVersion { get; set; } = string.Empty;
	public string SerialNumber { get; set; } = string.Empty;
	public TunerStatusChange WhatChanged { get; set; }

	// Meter values
	public double ForwardPower { get; set; }

	// Fault information
	public int FaultCode { get; set; }
	public string FaultInfo { get; set; } = string.Empty;
}

/// <summary>
/// Event args for amplifier status data updates.
/// </summary>
public class AmplifierStatusEventArgs : EventArgs
{
	/// <summary>
	/// The amplifier status data.
	/// </summary>
	public AmplifierStatusData Status { get; }

	/// <summary>
	/// The plugin ID that generated this data.
	/// </summary>
	public string PluginId { get; }

	/// <summary>
	/// Status is shared by reference between the publisher and all handlers, so a change made by
	/// any of them is seen by the rest.
	/// </summary>
	public AmplifierStatusEventArgs(AmplifierStatusData status, string pluginId)
	{
		this.Status = status;
		this.PluginId = pluginId;
	}
}

/// <summary>
/// Event args for tuner status data updates.
/// </summary>
public class TunerStatusEventArgs : EventArgs
{
	/// <summary>
	/// The tuner status data.
	/// </summary>
	public TunerStatusData Status { get; }

	/// <summary>
	/// The plugin ID that generated this data.
	/// </summary>
	public string PluginId { get; }

	/// <summary>
	/// Same sharing as the amplifier args: handlers get the publisher's own object.
	/// </summary>
	public TunerStatusEventArgs(TunerStatusData status, string pluginId)
	{
		this.Status = status;
		this.PluginId = pluginId;
	}
}
