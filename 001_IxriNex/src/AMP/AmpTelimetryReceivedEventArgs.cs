using System;

namespace IxriNex.AMP;

/// <summary> 
/// The event arguments for the event that indicates that telemetry data
/// was received from the amplifier.
/// </summary>
public class AmpTelimetryReceivedEventArgs : EventArgs
{
	/// <summary>
	/// The args hold a reference to the telemetry object rather than a copy, so handlers see later
	/// changes made to it.
	/// </summary>
	private readonly AmpTelemetry _telemetryData;

	/// <summary>
	/// Gets the telemetry data that was created based on processing the data
	/// that the amplifier returned based on the query.
	/// </summary>
	public AmpTelemetry AmpTelemetryData => _telemetryData;

	/// <summary>
	/// Initializes a new instance of the AmpTelimetryReceivedEventArgs class.
	/// </summary>
	/// <param name="ampTelemetryData">The telemetry data structure from the amplifier.</param>
	public AmpTelimetryReceivedEventArgs(AmpTelemetry ampTelemetryData) => _telemetryData = ampTelemetryData;
}
