/*
 * Adds a tune timeout in milliseconds to the shared plugin settings.
 */
namespace IxriNex.Plugins.Core
{
    public interface ITunerConfiguration : IPluginConfiguration
    {
        int TuneTimeoutMs { get; set; }
    }
}
