/*
 * Extends the shared plugin configuration with RX and TX polling intervals and a PTT watchdog
 * interval, all in milliseconds.
 */
using IxriNex.AMP;

namespace IxriNex.Plugins.Core
{
    public interface IAmplifierConfiguration : IPluginConfiguration
    {
        int PollingIntervalRxMs { get; set; }

        int PollingIntervalTxMs { get; set; }

        int PttWatchdogIntervalMs { get; set; }
    }
}
