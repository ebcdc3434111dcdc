using IxriNex.AMP;
using IxriNex.Plugins.Core;
using IxriNex.RADIO;
using System.Collections.Generic;
using System.Linq;

namespace IxriNex.Plugins.Elecraft
{
    /// <summary>
    /// What the KPA500's replies reported: typed in Settings, and each reply's last value under its
    /// name ("OS", "WS", "FC", ...) as the device data for /api/device. Thread-safe.
    /// </summary>
    public class Kpa500StateManager
    {
        /// <summary>
        /// Indexed by the KPA500's band number (^BN): band name and edges in kHz.
        /// </summary>
        internal static readonly (string Name, int LowKhz, int HighKhz)[] Bands =
        {
            ("160m", 1800, 2000), ("80m", 3500, 4000), ("60m", 5330, 5410), ("40m", 7000, 7300),
            ("30m", 10100, 10150), ("20m", 14000, 14350), ("17m", 18068, 18168), ("15m", 21000, 21450),
            ("12m", 24890, 24990), ("10m", 28000, 29700), ("6m", 50000, 54000)
        };

        private readonly object _lock = new();
        private readonly Dictionary<string, string> _deviceData = new();
        private bool _radioPtt;

        /// <summary>
        /// The amplifier's state as its replies gave it; read by the parser and the command sender.
        /// </summary>
        public KpaPolledStatusData Settings { get; } = new();

        public bool DeviceIsOn => Settings.PowerOnState;

        /// <summary>
        /// Records the radio's PTT; true only when it changed, so a repeated PTT is not sent again.
        /// </summary>
        public bool SetTransmitting(bool isPtt)
        {
            lock (_lock)
            {
                bool changed = _radioPtt != isPtt;
                _radioPtt = isPtt;
                return changed;
            }
        }

        /// <summary>
        /// Applies an understood reply; true when its value differs from the last one under its name.
        /// </summary>
        public bool UpdateFromResponse(Kpa500ResponseParser.ParsedResponse parsed)
        {
            if (parsed.Key == null)
                return false;

            int n = parsed.Numbers.Length > 0 ? parsed.Numbers[0] : 0;
            lock (_lock)
            {
                switch (parsed.Key)
                {
                    case "ON": Settings.PowerOnState = n == 1; break;
                    case "OS": Settings.AmpState = n == 1 ? AmpOperateState.Operate : AmpOperateState.Standby; break;
                    case "TQ": Settings.PTTstate = n == 1; break;
                    case "WS": Settings.FWD = n; Settings.SWR = parsed.Numbers[1] / 10.0; break;
                    case "TM": Settings.TEMP = n; break;
                    case "FL": Settings.FaultCode = n; break;
                    case "BN": Settings.BandNumber = n; Settings.BandName = Bands[n].Name; break;
                    case "FC": Settings.FanSpeed = n; break;
                    case "SN": Settings.SerialNumber = parsed.Value; break;
                }

                bool changed = !_deviceData.TryGetValue(parsed.Key, out var old) || old != parsed.Value;
                _deviceData[parsed.Key] = parsed.Value;
                return changed;
            }
        }

        /// <summary>
        /// Drops the live part of the state as the link goes away: PTT released on both sides, no
        /// forward power, no SWR.
        /// </summary>
        public void ClearConnectionLost()
        {
            lock (_lock)
            {
                _radioPtt = false;
                Settings.PTTstate = false;
                Settings.FWD = 0;
                Settings.SWR = 0;
            }
        }

        public AmplifierStatusData GetStatusData()
        {
            lock (_lock)
            {
                return new AmplifierStatusData
                {
                    OperateState = Settings.AmpState,
                    IsPttActive = Settings.PTTstate,
                    BandNumber = Settings.BandNumber,
                    BandName = Settings.BandName,
                    FaultCode = Settings.FaultCode,
                    FirmwareVersion = _deviceData.GetValueOrDefault("RV", string.Empty),
                    SerialNumber = Settings.SerialNumber,
                    ForwardPower = Settings.FWD,
                    SWR = Settings.SWR,
                    Temperature = Settings.TEMP
                };
            }
        }

        /// <summary>
        /// A copy: raw reply values by reply name.
        /// </summary>
        public Dictionary<string, object> GetDeviceData()
        {
            lock (_lock)
                return _deviceData.ToDictionary(kv => kv.Key, kv => (object)kv.Value);
        }

        /// <summary>
        /// A new snapshot each call, since MeterDataEventArgs keeps the dictionary it is given.
        /// </summary>
        public IReadOnlyDictionary<MeterType, MeterReading> GetMeterReadings()
        {
            lock (_lock)
            {
                return new Dictionary<MeterType, MeterReading>
                {
                    [MeterType.ForwardPower] = new MeterReading(MeterType.ForwardPower, Settings.FWD, MeterUnits.Watts),
                    [MeterType.SWR] = new MeterReading(MeterType.SWR, Settings.SWR, MeterUnits.SWR),
                    [MeterType.Temperature] = new MeterReading(MeterType.Temperature, Settings.TEMP, MeterUnits.DegreesC)
                };
            }
        }
    }
}
