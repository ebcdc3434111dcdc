using IxriNex.AMP;
using IxriNex.Common;
using System;

namespace IxriNex.Plugins.Core
{
    /// <summary>
    /// Control surface for the "GPIO Output" plugin — drives physical GPIO pins
    /// based on amp / tuner / radio state. Pure sink: it never raises telemetry
    /// events and never reports back.
    /// </summary>
    public interface IGpioOutputPlugin : IDevicePlugin, IDisposable
    {
        /// <summary>
        /// The setters only push state in; there is nothing to read back.
        /// </summary>
        void SetAmpPtt(bool ptt);

        void SetAmpOperateMode(bool operate);

        void SetTunerInline(bool inline);

        void SetTunerTune(bool tuning);

        /// <summary>
        /// Takes Hz, unlike the kHz setters on the amplifier and tuner plugins; convert before
        /// calling.
        /// </summary>
        void SetFrequencyHz(int frequencyHz);

        void SetTransmitMode(string mode);

        void SetClientsConnected(bool connected);

        /// <summary>
        /// Drive the wake-signal pin HIGH (active=true) or LOW (active=false).
        /// </summary>
        void SetAmpWakeup(bool active);
    }
}
