/*
 * Holds one snapshot of polled amplifier and tuner status as a mutable set of properties. The
 * constructor fills it with neutral starting values, and callers then overwrite whichever fields
 * their data supplies. The class itself does no parsing, validation or locking.
 */
namespace IxriNex.AMP;

/// <summary>
/// Every property reads and writes its backing field directly, so whatChanged is only a stored
/// value and is not recomputed when other properties are assigned.
/// </summary>
public class KpaPolledStatusData
{
	/// <summary>
	/// The constructor does not set this, so a new instance reports IsVitaDataPopulated as false
	/// until a caller sets it.
	/// </summary>
	private bool VitaReceived;
	private KpaWhatChanged whatsChanged;
	private TunerOperateState tunerMode;
	private AmpOperateState ampMode;
	private TunerTuningState tunerState;
	private string identity;
	private string serialnumber;
	private int faultCode;
	private string lastFaultInfo;
	private bool overload;
	private int antenna;
	private bool ATUenabled;
	private int band;
	private string bandname;
	private int attstatus;
	private string attreason;
	private string atustatus;
	private string lcdcontent;
	private int fanspeed;
	private int odflag;
	private bool onstate;
	private double fwd;
	private double swr;
	private double rl;
	private int temp;
	private int pacurr;
	private double drive;
	private bool ptt;

	public bool IsVitaDataPopulated { get => VitaReceived; set => VitaReceived = value; }

	/// <summary>
	/// The constructor leaves this at the enum's default zero value, unlike the three state enums,
	/// which are set explicitly.
	/// </summary>
	public KpaWhatChanged whatChanged { get => whatsChanged; set => whatsChanged = value; }

	public TunerOperateState TunerState { get => tunerMode; set => tunerMode = value; }

	public AmpOperateState AmpState { get => ampMode; set => ampMode = value; }

	public TunerTuningState TunerTuningState { get => tunerState; set => tunerState = value; }

	public string Identity { get => identity; set => identity = value; }

	public string SerialNumber { get => serialnumber; set => serialnumber = value; }

	public int FaultCode { get => faultCode; set => faultCode = value; }

	public string LastFaultInfo { get => lastFaultInfo; set => lastFaultInfo = value; }

	public bool Overload { get => overload; set => overload = value; }

	public int Antenna { get => antenna; set => antenna = value; }

	public bool AtuEnabled { get => ATUenabled; set => ATUenabled = value; }

	public int BandNumber { get => band; set => band = value; }

	public string BandName { get => bandname; set => bandname = value; }

	public int AttenuatorStatus { get => attstatus; set => attstatus = value; }

	public string AttenuatorReason { get => attreason; set => attreason = value; }

	public string AtuStatus { get => atustatus; set => atustatus = value; }

	public string LcdContent { get => lcdcontent; set => lcdcontent = value; }

	public int FanSpeed { get => fanspeed; set => fanspeed = value; }

	public int OverdriveCode { get => odflag; set => odflag = value; }

	public bool PowerOnState { get => onstate; set => onstate = value; }

	public double FWD { get => fwd; set => fwd = value; }

	public double SWR { get => swr; set => swr = value; }

	public double RL { get => rl; set => rl = value; }

	public int TEMP { get => temp; set => temp = value; }

	public int PAcurrent { get => pacurr; set => pacurr = value; }

	public double Drive { get => drive; set => drive = value; }

	public bool PTTstate { get => ptt; set => ptt = value; }

	/// <summary>
	/// A fresh instance returns empty strings rather than null from its string properties, so
	/// callers can use them before any data arrives. The setters still accept null afterwards.
	/// </summary>
	public KpaPolledStatusData()
	{
		Identity = string.Empty;
		SerialNumber = string.Empty;
		LastFaultInfo = string.Empty;
		AttenuatorReason = string.Empty;
		AtuStatus = string.Empty;
		LcdContent = string.Empty;
		BandName = string.Empty;
		Overload = false;
		AtuEnabled = false;
		FaultCode = 0;
		Antenna = 0;
		BandNumber = 0;
		FanSpeed = 0;
		OverdriveCode = 0;
		AttenuatorStatus = 0;
		PowerOnState = false;
		FWD = 0.0;
		SWR = 0.0;
		// RL is the only numeric reading that starts at a non-zero value; FWD, SWR, Drive and the
		// integer readings start at zero.
		RL = 99.0;
		TEMP = 0;
		PAcurrent = 0;
		Drive = 0.0;
		// All three state enums start as Unknown until a caller assigns a real state.
		AmpState = AmpOperateState.Unknown;
		TunerState = TunerOperateState.Unknown;
		TunerTuningState = TunerTuningState.Unknown;
	}
}
