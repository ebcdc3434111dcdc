using IxriNex.Plugins.Core;

namespace IxriNex.Plugins.Elecraft
{
    /// <summary>
    /// The amplifier-and-tuner settings plus the TCP sharing settings; defaults are those of
    /// SettingsConfig.json. With sharing enabled the plugin listens on TcpMultiplexListenPort and
    /// reaches the device through that listener, like every other sharing client.
    /// </summary>
    public class Kpa1500Configuration : AmplifierTunerConfiguration
    {
        public bool TcpMultiplexServerEnable { get; set; } = false;

        public int TcpMultiplexListenPort { get; set; } = 1500;

        public int TcpMultiplexMaxConnections { get; set; } = 5;

        public int TcpMultiplexRequestTimeoutMs { get; set; } = 5000;
    }
}
