using IxriNex.AMP;
using IxriNex.Plugins.Core;
using IxriNex.RADIO;
using System.Collections.Generic;
using System.Linq;

namespace IxriNex.Plugins.Elecraft
{
    /// <summary>
    /// What the KPA500's replies reported: typed in Status, and each reply's last value under its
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
        public KpaPolledStatusData Status { get; } = new();

        public bool DeviceIsOn => Status.PowerOnState;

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
                    case "ON": Status.PowerOnState = n == 1; break;
                    case "OS": Status.AmpState = n == 1 ? AmpOperateState.Operate : AmpOperateState.Standby; break;
                    case "TQ": Status.PTTstate = n == 1; break;
                    case "WS": Status.FWD = n; Status.SWR = parsed.Numbers[1] / 10.0; break;
                    case "TM": Status.TEMP = n; break;
                    case "FL": Status.FaultCode = n; break;
                    case "BN": Status.BandNumber = n; Status.BandName = Bands[n].Name; break;
                    case "FC": Status.FanSpeed = n; break;
                    case "SN": Status.SerialNumber = parsed.Value; break;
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
                Status.PTTstate = false;
                Status.FWD = 0;
                Status.SWR = 0;
            }
        }

        public AmplifierStatusData GetStatusData()
        {
            lock (_lock)
            {
                return new AmplifierStatusData
                {
                    OperateState = Status.AmpState,
                    IsPttActive = Status.PTTstate,
                    BandNumber = Status.BandNumber,
                    BandName = Status.BandName,
                    FaultCode = Status.FaultCode,
                    FirmwareVersion = _deviceData.GetValueOrDefault("RV", string.Empty),
                    SerialNumber = Status.SerialNumber,
                    ForwardPower = Status.FWD,
                    SWR = Status.SWR,
                    Temperature = Status.TEMP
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
                    [MeterType.ForwardPower] = new MeterReading(MeterType.ForwardPower, Status.FWD, MeterUnits.Watts),
                    [MeterType.SWR] = new MeterReading(MeterType.SWR, Status.SWR, MeterUnits.SWR),
                    [MeterType.Temperature] = new MeterReading(MeterType.Temperature, Status.TEMP, MeterUnits.DegreesC)
                };
            }
        }
    }
}
