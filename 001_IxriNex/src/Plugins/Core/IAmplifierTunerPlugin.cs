namespace IxriNex.Plugins.Core
{
    /// <summary>
    /// A device that is both amplifier and tuner, such as the KPA1500.
    /// </summary>
    public interface IAmplifierTunerPlugin : IAmplifierPlugin, ITunerPlugin
    {
    }

    public interface IAmplifierTunerConfiguration : IAmplifierConfiguration, ITunerConfiguration
    {
    }
}
