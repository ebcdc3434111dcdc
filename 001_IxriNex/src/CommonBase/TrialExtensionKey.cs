using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace IxriNex.CommonBase
{
    /// <summary>
    /// A trial-extension key: the hex of the day ("yyyyMMdd") followed by the serial, then the first
    /// eight hex characters of that text's SHA-256 as a check, so a mistyped or altered key is
    /// refused.
    /// </summary>
    public static class TrialExtensionKey
    {
        /// <summary>
        /// Create puts the date first, so TryParse reads it back from the first eight characters
        /// and the rest is the serial.
        /// </summary>
        private const string DateFormat = "yyyyMMdd";
        private const int CheckLength = 8;

        public static string Create(DateTime date, string serial)
        {
            string payload = Convert.ToHexString(Encoding.UTF8.GetBytes(date.ToString(DateFormat, CultureInfo.InvariantCulture) + serial));
            return payload + Check(payload);
        }

        public static bool TryParse(string key, out DateTime date, out string serial)
        {
            date = default;
            serial = string.Empty;
            key = key?.Trim() ?? string.Empty;
            // The check takes the last eight characters and the payload is hex pairs, so a key
            // must be longer than eight and even in length.
            if (key.Length <= CheckLength || key.Length % 2 != 0)
                return false;

            string payload = key.Substring(0, key.Length - CheckLength);
            if (!string.Equals(Check(payload), key.Substring(payload.Length), StringComparison.OrdinalIgnoreCase))
                return false;

            string text;
            try
            {
                text = Encoding.UTF8.GetString(Convert.FromHexString(payload));
            }
            catch (FormatException)
            {
                return false;
            }

            // Only text longer than the date is accepted, so a parsed serial is never empty.
            if (text.Length <= DateFormat.Length
                || !DateTime.TryParseExact(text.Substring(0, DateFormat.Length), DateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
                return false;

            serial = text.Substring(DateFormat.Length);
            return true;
        }

        /// <summary>
        /// Convert.ToHexString gives upper case, and the payload is upper-cased before hashing, so
        /// a key typed in lower case still passes.
        /// </summary>
        private static string Check(string payload) =>
            Convert.ToHexString(SHA256.HashData(Encoding.ASCII.GetBytes(payload.ToUpperInvariant()))).Substring(0, CheckLength);
    }
}
