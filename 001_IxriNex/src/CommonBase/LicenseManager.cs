using IxriNex.Common;

namespace IxriNex.CommonBase
{
    /// <summary>
    /// Public façade for license operations. Internal storage details are isolated behind <see cref="ILicenseStore"/>.
    /// </summary>
    public static class LicenseManager
    {
        /// <summary>
        /// A single shared store serves every call. The methods below cast it back to
        /// LicenseStorage to reach members they need.
        /// </summary>
        private static readonly ILicenseStore Store = new LicenseStorage();

        /// <summary>
        /// Generates the serial string from the user's serial number
        /// </summary>
        public static string ComputeSerialHash(string serial)
        {
            return SerialHashHelper.ComputeSerialHash(serial);
        }


        /// <summary>
        /// Sees if this is a valid serial, and if it is tells us how many days remain or -1.
        /// </summary>
        public static int TestDate(DateTime testdate)
        {
            try
            {
                // Any failure, including a failed cast, returns -10. That keeps errors
                // distinguishable from the -1 the summary gives for no days remaining.
                var storage = (LicenseStorage)Store;
                return storage.IsValidSerial(testdate);
            }
            catch
            {
                return -10;
            }
        }

        /// <summary>
        /// Creates a trial extension passkey for the specified date and serial.
        /// Note that only the 'day' of the date will be examind, not the time of day.
        /// </summary>
        public static string CreateTrialExtensionKey(DateTime thisdate, string serialString)
        {
            // The key is bound to both the date and the serial string. ExtendTrial checks both.
            return TrialExtensionKey.Create(thisdate, serialString);
        }

        /// <summary>
        /// Extends trial using a key that specifies how far to extend. Returns false if the specified key is invalid.
        /// </summary>
        public static bool ExtendTrial(string passkey, string serialString, DateTime currentDate)
        {
            try
            {
                // A key is accepted only if it parses, matches this serial ignoring case, and is
                // dated within 3 days of currentDate.
                bool isValidPasskey = TrialExtensionKey.TryParse(passkey, out DateTime passKeyDate, out string keyserialstring);
                if (!isValidPasskey)
                    return false;

                // the key must have been issued for this serial
                if (!string.Equals(keyserialstring, serialString, StringComparison.OrdinalIgnoreCase))
                    return false;

                // if the key date is more than 3 days away from today then its not valid
                DateTime thisDate = passKeyDate.Date;
                DateTime today = currentDate.Date;
                // Only calendar days are compared, in either direction. A key for the 10th is
                // accepted from the 7th through the 13th and rejected on the 14th.
                double datediff = Math.Abs((thisDate - today).TotalDays);
                if (datediff > 3)
                    return false;

                var storage = (LicenseStorage)Store;
                // The extension is recorded against currentDate, not the date carried in the key.
                return storage.ExtendTrial(currentDate.Date);
            }
            catch
            {
                // Any exception reads as an invalid key, so callers only ever see true or false.
                return false;
            }
        }

        /// <summary>
        /// Removes legacy registry/file artifacts. Safe to call on every startup.
        /// </summary>
        public static void CleanupLegacyArtifacts()
        {
            try
            {
                // Failures are swallowed so that a cleanup problem can never stop startup.
                var storage = (LicenseStorage)Store;
                storage.CleanupLegacyArtifacts();
            }
            catch { }
        }
    }
}
