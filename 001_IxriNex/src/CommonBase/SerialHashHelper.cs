using System.Security.Cryptography;
using System.Text;

namespace IxriNex.CommonBase
{
    public static class SerialHashHelper
    {
        /// <summary>
        /// The registration code of a radio serial as Settings.LicenseHashes holds it: the SHA-256
        /// of the trimmed serial, 64 upper-case hex characters.
        /// </summary>
        public static string ComputeSerialHash(string serial)
        {
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(serial.Trim())));
        }
    }
}
