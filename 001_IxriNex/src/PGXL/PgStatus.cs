/*
 * Holds a fixed set of amplifier telemetry values as strings with preset defaults and turns an
 * instance into one line of name=value pairs. ToStatusString reads the public instance properties
 * by reflection, so a public string property added to the class appears in the output without
 * further changes. The two flex defaults read Settings in instance field initializers, so each new
 * PgStatus takes the settings current at the moment it is constructed.
 */
using System.Text;
using System.Reflection;
using IxriNex.Common;

namespace IxriNex.PGXL;

// Minimal PGXL status model required by the project. This class implements
// commonly used members referenced across the codebase.
public class PgStatus
{
	public string state { get => this._state; set => this._state = value; }
	public string bandA { get => this._bandA; set => this._bandA = value; }
	public string bandB { get => this._bandB; set => this._bandB = value; }
	public string bsrcA { get => this._bsrcA; set => this._bsrcA = value; }
	public string bsrcB { get => this._bsrcB; set => this._bsrcB = value; }
	public string bsrcAutoA { get => this._bsrcAutoA; set => this._bsrcAutoA = value; }
	public string bsrcAutoB { get => this._bsrcAutoB; set => this._bsrcAutoB = value; }
	public string flexA { get => this._flexA; set => this._flexA = value; }
	public string flexB { get => this._flexB; set => this._flexB = value; }
	public string Vac { get => this._Vac; set => this._Vac = value; }
	public string Vdd { get => this._Vdd; set => this._Vdd = value; }
	public string Id { get => this._Id; set => this._Id = value; }
	public string PeakId { get => this._PeakId; set => this._PeakId = value; }
	public string Fwd { get => this._Fwd; set => this._Fwd = value; }
	public string PeakFwd { get => this._PeakFwd; set => this._PeakFwd = value; }
	public string Swr { get => this._Swr; set => this._Swr = value; }
	public string Temp { get => this._Temp; set => this._Temp = value; }
	public string CntFreq { get => this._CntFreq; set => this._CntFreq = value; }
	public string Cat1Freq { get => this._Cat1Freq; set => this._Cat1Freq = value; }
	public string Cat2Freq { get => this._Cat2Freq; set => this._Cat2Freq = value; }
	public string HlTemp { get => this._HlTemp; set => this._HlTemp = value; }
	public string BiasA { get => this._BiasA; set => this._BiasA = value; }
	public string BiasB { get => this._BiasB; set => this._BiasB = value; }
	public string FanMode { get => this._FanMode; set => this._FanMode = value; }
	public string MefFa { get => this._MefFa; set => this._MefFa = value; }

	private string _state = "STANDBY";
	private string _bandA = "160";
	private string _bandB = "160";
	private string _bsrcA = "TX";
	private string _bsrcB = "TX";
	private string _bsrcAutoA = "80";
	private string _bsrcAutoB = "80";
	/// <summary>
	/// Truncated through StringExtensions.Left to its first 13 characters; a later change to the
	/// setting does not reach instances already built.
	/// </summary>
	private string _flexA = StringExtensions.Left(Settings.LastRadioConnectedName, 13);
	private string _flexB = "SN:" + StringExtensions.Left(Settings.AmpSerialNumber, 3);
	private string _Vac = "8888";
	private string _Vdd = "0040";
	/// <summary>
	/// Paired values carry an inner space, so the emitted line also holds spaces inside values, as
	/// in "Id=0500 0500".
	/// </summary>
	private string _Id = "0500 0500";
	private string _PeakId = "0500 0500";
	private string _Fwd = "1500 1500";
	private string _PeakFwd = "1500 1500";
	private string _Swr = "0";
	private string _Temp = "0";
	private string _HlTemp = "52";
	private string _CntFreq = "7.227000003 14.150000000";
	private string _Cat1Freq = "7.227000003 14.150000000";
	private string _Cat2Freq = "7.227000003 14.150000000";
	private string _BiasA = "0902 0903 0904 0900";
	private string _BiasB = "0902 0903 0904 0900";
	private string _FanMode = "NORMAL";
	private string _MefFa = "0";

	// Convert object properties into the telemetry string format expected by the client
	public static string ToStatusString(PgStatus data)
	{
		// A null argument gives an empty string rather than an exception.
		if (data == null) return string.Empty;
		var sb = new StringBuilder();
		var props = typeof(PgStatus).GetProperties(BindingFlags.Public | BindingFlags.Instance);
		// preserve element order as declared in the class (PropertyInfo list reflects declaration order in practice)
		bool first = true;
		foreach (var p in props)
		{
			// we only emit string properties
			if (p.PropertyType != typeof(string)) continue;
			// A property set to null is written as "name=" with nothing after the equals sign.
			var s = p.GetValue(data, null) as string;
			// The separator goes before every pair but the first, so the line has no leading or
			// trailing space, for example "state=STANDBY bandA=160 bandB=160".
			if (!first) sb.Append(' ');
			// Keep the original camelCase property names the PGXL clients expect
			sb.Append($"{p.Name}={s}");
			first = false;
		}
		return sb.ToString();
	}
}
