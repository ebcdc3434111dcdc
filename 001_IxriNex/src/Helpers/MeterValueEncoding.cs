namespace IxriNex.Helpers;

/// <summary>
/// Power in watts as dBm for a VITA meter word: 16-bit fixed point with 7 fraction bits, big-endian
/// (1 W = 30 dBm = 3840). 0 W gives the lowest value the word holds.
/// </summary>
public static class PowerConversion
{
	public static byte[] ConvertWattsToDbmEncoded(double watts) =>
		MeterValueEncoding.EncodeFixed7(10.0 * Math.Log10(watts) + 30.0);
}

/// <summary>
/// SWR as return loss in dB for a VITA meter word, encoded like <see cref="PowerConversion"/>.
/// SWR 1.0 gives the highest value the word holds; an SWR below 1 (no reading) gives 0.
/// </summary>
public static class SwrConversion
{
	public static byte[] ConvertSwrToRlEncoded(double swr) =>
		MeterValueEncoding.EncodeFixed7(20.0 * Math.Log10((swr + 1.0) / (swr - 1.0)));
}

internal static class MeterValueEncoding
{
	/// <summary>
	/// value * 128 clamped to the short range and truncated toward zero; NaN gives 0.
	/// </summary>
	internal static byte[] EncodeFixed7(double value)
	{
		var raw = double.IsNaN(value) ? (short)0 : (short)Math.Clamp(value * 128.0, short.MinValue, short.MaxValue);
		return [(byte)(raw >> 8), (byte)raw];
	}
}
