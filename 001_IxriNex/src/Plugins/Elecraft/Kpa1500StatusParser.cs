using System.Collections.Generic;

namespace IxriNex.Plugins.Elecraft
{
    /// <summary>
    /// Reads one KPA1500 reply ("^OS1;": caret, two-letter command, value, semicolon) into
    /// Kpa1500Status. Unknown commands and malformed values leave the status as it was.
    /// </summary>
    public class Kpa1500StatusParser
    {
        /// <summary>
        /// What one reply changed. PTT and frequency are given whenever the reply carries them,
        /// changed or not.
        /// </summary>
        public class LastChange
        {
            internal bool? PttState;
            internal int? FrequencyKhz;
            internal bool OperateChanged;
            internal bool PttStateChanged;
            internal bool PttReadyChanged;
            internal bool OperateTunerChanged;
            internal bool TuneChanged;
            internal bool AntennasChanged;
            /// <summary>
            /// Any value other than the meter values changed.
            /// </summary>
            internal bool StateChanged;

            public bool? GetPttState() => PttState;
            public int? GetFrequencyKhz() => FrequencyKhz;
            public bool IsWhatOperateChanged() => OperateChanged;
            public bool IsPttStateChanged() => PttStateChanged;
            public bool IsPttReadyChanged() => PttReadyChanged;
            public bool IsWhatOperateTunerChanged() => OperateTunerChanged;
            public bool IsWhatTuneChanged() => TuneChanged;
            public bool IsAntennasChanged() => AntennasChanged;
        }

        public LastChange Parse(string data, Kpa1500Status status)
        {
            var changes = new LastChange();
            // Every trailing semicolon goes. At least four characters must remain: the caret, two
            // letters and one value character.
            var reply = data.Trim().TrimEnd(';');
            if (reply.Length < 4 || reply[0] != '^')
                return changes;

            var value = reply.Substring(3);
            // Only "1" or "0" count as a bit; "01" gives null, so the bit commands ignore that
            // reply.
            bool? bit = value == "1" ? true : value == "0" ? false : null;
            bool isNumber = int.TryParse(value, out var number);

            // A command whose guard fails matches no case, and the status stays as it was.
            switch (reply.Substring(1, 2))
            {
                case "OS" when bit.HasValue:
                    changes.OperateChanged = Update(ref status.Operate, bit.Value, changes);
                    break;
                case "TQ" when bit.HasValue:
                    // PTT is reported even when it did not change.
                    changes.PttState = bit;
                    changes.PttStateChanged = Update(ref status.Ptt, bit.Value, changes);
                    break;
                case "FL" when isNumber:
                    // The amplifier can be keyed only while no fault is active.
                    Update(ref status.FaultCode, number, changes);
                    // The fault code has no flag of its own; a change to it sets only
                    // StateChanged.
                    changes.PttReadyChanged = Update(ref status.PttReady, number == 0, changes);
                    break;
                case "AT" when bit.HasValue:
                    changes.OperateTunerChanged = Update(ref status.Inline, bit.Value, changes);
                    break;
                case "TU" when bit.HasValue:
                    changes.TuneChanged = Update(ref status.Tuning, bit.Value, changes);
                    break;
                case "AN" when isNumber:
                    changes.AntennasChanged = Update(ref status.Antenna, number, changes);
                    break;
                case "BN" when isNumber:
                    // A band change also sets only StateChanged.
                    Update(ref status.Band, number, changes);
                    break;
                case "FR" when isNumber:
                    changes.FrequencyKhz = number;
                    Update(ref status.FrequencyKhz, number, changes);
                    break;
                case "TM" when isNumber:
                    // Temperature and the WS values are set directly, so they never set
                    // StateChanged.
                    status.Temperature = number;
                    break;
                case "WS":
                    // Forward power in watts and SWR in tenths, separated by a space: "^WS1200 015;".
                    var parts = value.Split(' ');
                    if (parts.Length == 2 && int.TryParse(parts[0], out var watts) && int.TryParse(parts[1], out var swr))
                    {
                        status.ForwardPower = watts;
                        // SWR comes in tenths: "015" gives 1.5.
                        status.Swr = swr / 10.0;
                    }
                    break;
            }
            return changes;
        }

        /// <summary>
        /// Writes only when the value differs, and then marks StateChanged, so equal replies report
        /// no change.
        /// </summary>
        private static bool Update<T>(ref T field, T value, LastChange changes)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
                return false;
            field = value;
            changes.StateChanged = true;
            return true;
        }
    }
}
