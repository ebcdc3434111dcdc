namespace IxriNex.AMP;

/// <summary>
/// This is a structure that is used to return information about 
/// the amplifier's operating status.
/// </summary>
public class AmpOperateStandbyStatus
{
	/// <summary>
	/// These strings start as null; callers must set them before reading if they need non-null
	/// values.
	/// </summary>
	private string identity;
	private string serialNumber;
	private OperateStandbyMode ampOperateMode;
	/// <summary>
	/// Kept next to the current mode so consumers can detect an Operate/Standby transition from one
	/// status object.
	/// </summary>
	private OperateStandbyMode formerOperateMode;

	/// <summary>
	/// The Identity of the amplifier - for example K1001.
	/// </summary>
	public string Identity
	{
		get => identity;
		set => identity = value;
	}

	/// <summary>
	/// The serial number of the amplifier.
	/// </summary>
	public string SerialNumber
	{
		get => serialNumber;
		set => serialNumber = value;
	}

	/// <summary>
	/// The Operate/Standby state of the amplifier - note this is NOT the desired state,
	/// but the actual amplifier state - for example 'O' for Operate, or 'S' for Standby.
	/// </summary>
	public OperateStandbyMode OperateMode { get => ampOperateMode; set => ampOperateMode = value; }

	/// <summary>
	/// The Operate/Standby state the amplifier was in before its current state.
	/// </summary>
	public OperateStandbyMode PriorOperateMode { get => formerOperateMode; set => formerOperateMode = value; }
}
