using IxriNex.AMP;
using IxriNex.Plugins.Core;
using IxriNex.RADIO;
using System.Collections.Generic;

namespace IxriNex.Plugins.Elecraft
{
    /// <summary>
    /// The last values the KPA1500 reported, written by Kpa1500StatusParser, read as amplifier
    /// status, tuner status, device data and meter readings.
    /// </summary>
    public class Kpa1500Status
    {
        internal bool Operate;
        internal bool Ptt;
        internal bool PttReady;
        internal int FaultCode;
        internal int Band;
        internal int Antenna;
        internal bool Inline;
        internal bool Tuning;
        internal int FrequencyKhz;
        internal double ForwardPower;
        internal double Swr;
        internal int Temperature;
        private bool _radioPtt;

        public bool IsInOperate() => Operate;

        /// <summary>
        /// Records the radio's PTT; true only when it differs from the last one recorded.
        /// </summary>
        public bool SetRadioPtt(bool isPtt)
        {
            if (_radioPtt == isPtt)
                return false;
            _radioPtt = isPtt;
            return true;
        }

        /// <summary>
        /// Zeroes power and SWR and drops PTT, for the last meter report before the link goes
        /// down.
        /// </summary>
        public void ClearForDisconnect()
        {
            ForwardPower = 0;
            Swr = 0;
            Ptt = false;
        }

        /// <summary>
        /// Meter values (power, SWR, temperature) change on every TX poll and are left out, so
        /// /api/device is told only of state changes.
        /// </summary>
        public bool HasDeviceDataChanged(Kpa1500StatusParser.LastChange changes) => changes.StateChanged;

        public AmplifierStatusData GetStatus() => new AmplifierStatusData
        {
            OperateState = FaultCode != 0 ? AmpOperateState.Fault : Ptt ? AmpOperateState.Transmit : Operate ? AmpOperateState.Operate : AmpOperateState.Standby,
            IsPttActive = Ptt,
            Antenna = Antenna,
            BandNumber = Band,
            FaultCode = FaultCode,
            ForwardPower = ForwardPower,
            SWR = Swr,
            Temperature = Temperature
        };

        public TunerStatusData GetTunerStatus() => new TunerStatusData
        {
            OperateState = Inline ? TunerOperateState.Inline : TunerOperateState.Bypass,
            TuningState = Tuning ? TunerTuningState.TuningInProgress : TunerTuningState.NotTuning,
            LastSwr = Swr,
            ForwardPower = ForwardPower,
            FaultCode = FaultCode
        };

        public Dictionary<string, object> GetDeviceData() => new Dictionary<string, object>
        {
            ["Operate"] = Operate,
            ["Ptt"] = Ptt,
            ["FaultCode"] = FaultCode,
            ["Band"] = Band,
            ["Antenna"] = Antenna,
            ["Inline"] = Inline,
            ["Tuning"] = Tuning,
            ["FrequencyKhz"] = FrequencyKhz,
            ["ForwardPower"] = ForwardPower,
            ["Swr"] = Swr,
            ["Temperature"] = Temperature
        };

        public IReadOnlyDictionary<MeterType, MeterReading> GetMeterReadings() => new Dictionary<MeterType, MeterReading>
        {
            [MeterType.ForwardPower] = new MeterReading(MeterType.ForwardPower, ForwardPower, MeterUnits.Watts),
            [MeterType.SWR] = new MeterReading(MeterType.SWR, Swr, MeterUnits.SWR),
            [MeterType.Temperature] = new MeterReading(MeterType.Temperature, Temperature, MeterUnits.DegreesC)
        };
    }
}
