using IxriNex.AMP;
using IxriNex.Common;
using System.Collections.Generic;
using System.Globalization;

namespace IxriNex.Plugins.Elecraft
{
    /// <summary>
    /// Reads the KPA500's replies ("^" + two-letter name + value + ";", e.g. "^WS500 015;"): power
    /// (ON), operate (OS), transmit (TQ), watts and SWR x10 (WS), temperature (TM), fault (FL), band
    /// (BN), fan (FC), serial number (SN) and firmware (RV).
    /// </summary>
    public class Kpa500ResponseParser
    {
        private const string TAG = "Kpa500ResponseParser";

        /// <summary>
        /// Numbers each reply carries, space-separated; SN and RV carry text instead.
        /// </summary>
        private static readonly Dictionary<string, int> NumberCounts = new()
        {
            ["ON"] = 1, ["OS"] = 1, ["TQ"] = 1, ["WS"] = 2, ["TM"] = 1, ["FL"] = 1, ["BN"] = 1, ["FC"] = 1, ["SN"] = 0, ["RV"] = 0
        };

        public class ParsedResponse
        {
            /// <summary>
            /// Reply name without the '^'; null when the reply was not understood.
            /// </summary>
            public string Key { get; set; }
            public string Value { get; set; } = string.Empty;
            public int[] Numbers { get; set; } = [];

            /// <summary>
            /// The amplifier's own transmit state, from TQ.
            /// </summary>
            public bool? DevicePttState { get; set; }

            /// <summary>
            /// From TQ: true when the amplifier is keyed in operate, so polling belongs on the fast TX
            /// channel; false when it is not.
            /// </summary>
            public bool? HighPriorityChannel { get; set; }

            public bool ModeChanged { get; set; }
            public bool TransmitStateChanged { get; set; }

            /// <summary>
            /// Ready means powered on without a fault.
            /// </summary>
            public bool ReadyChanged { get; set; }
        }

        /// <summary>
        /// A reply without its '^' or ';' (as a partial one), with an unknown name, or with a value that
        /// does not fit its name comes back with Key null and no flags. Change flags compare with the
        /// state before this reply is applied.
        /// </summary>
        public ParsedResponse Parse(string response, Kpa500StateManager state)
        {
            var parsed = new ParsedResponse();
            string reply = response.Trim();
            if (reply.Length < 4 || reply[0] != '^' || reply[^1] != ';'
                    || !NumberCounts.TryGetValue(reply.Substring(1, 2), out int count))
                return NotUnderstood(parsed, reply);

            string key = reply.Substring(1, 2);
            string value = reply[3..^1];
            string[] fields = count == 0 ? [] : value.Split(' ');
            if (count == 0 ? value.Length == 0 : fields.Length != count)
                return NotUnderstood(parsed, reply);

            var numbers = new int[count];
            for (int i = 0; i < count; i++)
            {
                if (!int.TryParse(fields[i], NumberStyles.None, CultureInfo.InvariantCulture, out numbers[i]))
                    return NotUnderstood(parsed, reply);
            }
            bool isSwitch = key is "ON" or "OS" or "TQ";
            if (isSwitch && numbers[0] > 1 || key == "BN" && numbers[0] >= Kpa500StateManager.Bands.Length)
                return NotUnderstood(parsed, reply);

            parsed.Key = key;
            parsed.Value = value;
            parsed.Numbers = numbers;

            var current = state.Status;
            bool ready = current.PowerOnState && current.FaultCode == 0;
            switch (key)
            {
                case "OS":
                    parsed.ModeChanged = current.AmpState != (numbers[0] == 1 ? AmpOperateState.Operate : AmpOperateState.Standby);
                    break;
                case "TQ":
                    parsed.DevicePttState = numbers[0] == 1;
                    parsed.TransmitStateChanged = current.PTTstate != (numbers[0] == 1);
                    parsed.HighPriorityChannel = numbers[0] == 1 && current.AmpState == AmpOperateState.Operate;
                    break;
                case "ON":
                    parsed.ReadyChanged = ready != (numbers[0] == 1 && current.FaultCode == 0);
                    break;
                case "FL":
                    parsed.ReadyChanged = ready != (current.PowerOnState && numbers[0] == 0);
                    break;
            }
            return parsed;
        }

        private static ParsedResponse NotUnderstood(ParsedResponse parsed, string reply)
        {
            Logger.LogVerbose(TAG, "Reply not understood: " + reply);
            return parsed;
        }
    }
}
