using System.Globalization;

namespace IxriNex.Helpers;

/// <summary>
/// Number parsing for radio replies, which use the invariant culture ('.' as decimal point).
/// </summary>
public static partial class StringHelper
{
	public static bool TryParseInteger(string? text, out int value) =>
		int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);

	public static bool TryParseDouble(string? text, out double value) =>
		double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
}
