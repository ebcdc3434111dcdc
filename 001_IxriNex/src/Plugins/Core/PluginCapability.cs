/*
 * Bit flags for what a plugin offers; AmplifierAndTuner equals 3, and Amplifier | Gpio would be 5.
 */
using System;

namespace IxriNex.Plugins.Core
{
    [Flags]
    public enum PluginCapability
    {
        None                    = 0,
        Amplifier               = 1,
        Tuner                   = 2,
        AmplifierAndTuner       = Amplifier | Tuner,
        Gpio                    = 4,
        FrequencyModeMonitoring = 8,
    }
}
