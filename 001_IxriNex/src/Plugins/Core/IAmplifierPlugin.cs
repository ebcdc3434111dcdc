/*
 * Amplifier plugin contract: status is pulled through GetStatus or pushed through StatusChanged.
 * Callers feed in the frequency in kHz, the radio connection, operate mode, PTT, transmit mode and
 * AmpCommand values.
 */
using IxriNex.AMP;
using IxriNex.Common;
using System;

namespace IxriNex.Plugins.Core
{
    public interface IAmplifierPlugin : IDevicePlugin, IDisposable
    {
        AmplifierStatusData GetStatus();

        event EventHandler<AmplifierStatusEventArgs> StatusChanged;

        void SendPriorityCommand(AmpCommand command);

        void SetFrequencyKhz(int frequencyKhz);

        void SetRadioConnected(bool connected);

        void SetOperateMode(bool operate);

        void SetRadioPtt(bool isPtt);

        void SetTransmitMode(string mode);
    }
}
