namespace IxriNex.AMP;

/// <summary>
/// Some telemetry data that was measured by the amplifier.
/// </summary>
public class AmpTelemetry
{
	/// <summary>
	/// Fields other than ledQuery start as null until Data() is called, so reading a property on a
	/// fresh instance can return null.
	/// </summary>
	private string modelSerialNumber;
	private string ledQuery = string.Empty;
	private string forwardPower;
	private string reflectedPower;
	private string inputPower;
	private string ampEfficiency;
	private string returnLoss;
	private string SWR;
	private string ampCurrent;
	private string ampVoltage;
	private string ampTemperature;

	/// <summary>
	/// Gets or sets the model and serial number of the amplifier.
	/// </summary>
	public string SerialNumber
	{
		get => modelSerialNumber;
		set => modelSerialNumber = value;
	}

	/// <summary>
	/// Gets or sets the forward power in the RF path.
	/// </summary>
	public string FwdPower
	{
		get => forwardPower;
		set => forwardPower = value;
	}

	/// <summary>
	/// Gets or sets the reflected power in the RF path.
	/// </summary>
	public string RefPower
	{
		get => reflectedPower;
		set => reflectedPower = value;
	}

	/// <summary>
	/// Gets or sets the input power to the amplifier.
	/// </summary>
	public string InputPower
	{
		get => inputPower;
		set => inputPower = value;
	}

	/// <summary>
	/// Gets or sets the return loss value for the amplifier output.
	/// </summary>
	public string ReturnLoss
	{
		get => returnLoss;
		set => returnLoss = value;
	}

	/// <summary>
	/// Gets or sets the calculated SWR ratio for amplifier operation.
	/// </summary>
	public string Swr
	{
		get => SWR;
		set => SWR = value;
	}

	/// <summary>
	/// Gets or sets the current consumption of the amplifier's output stage.
	/// </summary>
	public string PaCurrent
	{
		get => ampCurrent;
		set => ampCurrent = value;
	}

	/// <summary>
	/// Gets or sets the supply voltage at the amplifier's output stage.
	/// </summary>
	public string PaVoltage
	{
		get => ampVoltage;
		set => ampVoltage = value;
	}

	/// <summary>
	/// Gets or sets the measured temperature of the amplifier's output stage.
	/// </summary>
	public string PaTemp
	{
		get => ampTemperature;
		set => ampTemperature = value;
	}

	/// <summary>
	/// Gets or sets the measured efficiency of the amplifier.
	/// </summary>
	public string Efficiency
	{
		get => ampEfficiency;
		set => ampEfficiency = value;
	}

	/// <summary>
	/// Gets or sets the LED status query response.
	/// </summary>
	public string LedQuery
	{
		get => ledQuery;
		set => ledQuery = value;
	}

	/// <summary>
	/// Resets the measured values to empty strings.
	/// </summary>
	public void Data()
	{
		SerialNumber = string.Empty;
		FwdPower = string.Empty;
		RefPower = string.Empty;
		InputPower = string.Empty;
		ReturnLoss = string.Empty;
		Swr = string.Empty;
		PaCurrent = string.Empty;
		PaVoltage = string.Empty;
		PaTemp = string.Empty;
		Efficiency = string.Empty;
	}
}
