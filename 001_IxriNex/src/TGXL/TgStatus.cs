/*
 * Holds a tuner status snapshot as string properties and flattens it into one space-separated
 * "name=value" line. Every property is a string with a default, so a fresh instance already yields
 * a full line. ToStatusString finds the properties by reflection, so a newly added public string
 * property is emitted with no further change.
 */
using System.Reflection;
using System.Text;

namespace IxriNex.TGXL
{
    public class TgStatus
    {
        #region Properties
        public string fwd { get; set; } = "0";
        public string peak { get; set; } = "0";
        public string max { get; set; } = "0";
        public string swr { get; set; } = "1.00";

        // Band A
        public string pttA { get; set; } = "0";
        public string bandA { get; set; } = "0";
        public string modeA { get; set; } = "0";
        /// <summary>
        /// Read from shared settings when each instance is created, not when the status is
        /// serialised.
        /// </summary>
        public string flexA { get; set; } = IxriNex.Common.Settings.LastRadioConnectedName;
        public string freqA { get; set; } = "0";
        public string bypassA { get; set; } = "0";
        public string bypassRxA { get; set; } = "0";
        public string antA { get; set; } = "0";

        // Band B
        public string pttB { get; set; } = "0";
        public string bandB { get; set; } = "0";
        public string modeB { get; set; } = "0";
        public string flexB { get; set; } = string.Empty;
        public string freqB { get; set; } = "1825";
        public string bypassB { get; set; } = "0";
        public string bypassRxB { get; set; } = "0";
        public string antB { get; set; } = "0";

        // General state
        public string state { get; set; } = "READY";
        public string active { get; set; } = "READY";
        public string tuning { get; set; } = "0";
        public string bypass { get; set; } = "0";

        // Tuner
        public string ag { get; set; } = "0";
        public string relayC1 { get; set; } = "0";
        public string relayL { get; set; } = "0";
        public string relayC2 { get; set; } = "0";
        #endregion

        #region Static helpers
        /// <summary>
        /// Serialises a TgStatus object to a space-delimited list of "Name=Value" tokens,
        /// in the same order the properties are declared above.
        /// Example:
        /// fwd=0 peak=0 max=0 swr=1.00 pttA=0 ...
        /// </summary>
        public static string ToStatusString(TgStatus data)
        {
            // A null argument yields an empty string rather than an exception.
            if (data == null) return string.Empty;

            StringBuilder sb = new StringBuilder();

            PropertyInfo[] props = typeof(TgStatus).GetProperties(BindingFlags.Public | BindingFlags.Instance);

            bool first = true;
            foreach (PropertyInfo p in props)
            {
                // Non-string properties are skipped; every property shown is a string, so none are
                // dropped at present.
                if (p.PropertyType != typeof(string)) continue;

                // A null or empty value gives a bare token, for example "flexB=" with nothing
                // after the equals sign, as flexB's default produces.
                string? val = p.GetValue(data) as string;

                // The first flag puts exactly one space between tokens, with none leading or
                // trailing.
                if (!first) sb.Append(' ');
                sb.Append($"{p.Name}={val}");
                first = false;
            }

            return sb.ToString();
        }
        #endregion
    }
}
