using System;

namespace IxriNex.Common
{
    /// <summary>
    /// Capabilities of a configured plugin, stored as numbers in SettingsConfig.json; the values
    /// match IxriNex.Plugins.Core.PluginCapability.
    /// </summary>
    [Flags]
    public enum PluginCapabilityType
    {
        None = 0,
        Amplifier = 1,
        Tuner = 2,
        AmplifierAndTuner = Amplifier | Tuner,
        Gpio = 4,
        FrequencyModeMonitoring = 8,
    }

    /// <summary>
    /// Transport a plugin uses to reach its device.
    /// </summary>
    public enum PluginConnectionType
    {
        Tcp,
        SerialPort,
        Auto,
    }

    public enum AmplifierModel
    {
        KPA_1500,
    }

    public enum AmplifierBrand
    {
        Elecraft,
    }
}
