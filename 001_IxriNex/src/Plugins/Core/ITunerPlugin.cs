/*
 * Tuner plugin contract: status is read with GetTunerStatus or received through
 * TunerStatusChanged. Callers set inline on or off, start and stop tuning, and pass in frequency
 * (kHz), PTT and mode.
 */
using IxriNex.AMP;
using System;

namespace IxriNex.Plugins.Core
{
    public interface ITunerPlugin : IDevicePlugin, IDisposable
    {
        TunerStatusData GetTunerStatus();

        event EventHandler<TunerStatusEventArgs> TunerStatusChanged;

        void SetInline(bool inline);

        void StartTune();

        void StopTune();

        void SetFrequencyKhz(int frequencyKhz);

        void SetRadioPtt(bool isPtt);

        void SetTransmitMode(string mode);
    }
}
