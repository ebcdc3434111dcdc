/*
 * Holds a tuner plugin's connection and behavior settings as plain properties, each reading and
 * writing its own private field, so a new instance starts with the defaults set on those fields.
 */
using IxriNex.Common;
using IxriNex.Plugins.Core;

namespace IxriNex.Plugins.Elecraft
{
    /// <summary>
    /// One set of properties serves both ITunerConfiguration and IPluginConfiguration, and no
    /// setter checks or changes the value it is given.
    /// </summary>
    public class Kat500Configuration : ITunerConfiguration, IPluginConfiguration
    {
        private string pluginId = string.Empty;
        public string PluginId { get => pluginId; set => pluginId = value; }
        
        private bool enabled;
        public bool Enabled { get => enabled; set => enabled = value; }
        
        /// <summary>
        /// Defaults to Auto, not to a fixed transport.
        /// </summary>
        private PluginConnectionType connectionType = PluginConnectionType.Auto;
        public PluginConnectionType ConnectionType { get => connectionType; set => connectionType = value; }
        
        private string ipDeviceAddress = string.Empty;
        /// <summary>
        /// The public name IpAddress reads and writes this field, which stays empty until assigned.
        /// </summary>
        public string IpAddress { get => ipDeviceAddress; set => ipDeviceAddress = value; }
        
        /// <summary>
        /// The default of 4501 stays in place even while IpAddress is empty.
        /// </summary>
        private int port = 4501;
        public int Port { get => port; set => port = value; }

        private string serialPort = string.Empty;
        public string SerialPort { get => serialPort; set => serialPort = value; }
        
        /// <summary>
        /// The default of 38400 is stored as given and is not checked against any list of serial
        /// rates.
        /// </summary>
        private int baudRate = 38400;
        public int BaudRate { get => baudRate; set => baudRate = value; }
        
        private int reconnectDelayMs = 5000;
        public int ReconnectDelayMs { get => reconnectDelayMs; set => reconnectDelayMs = value; }
        
        private bool tcpSupported = true;
        public bool TcpSupported { get => tcpSupported; set => tcpSupported = value; }
        
        private bool serialSupported = true;
        public bool SerialSupported { get => serialSupported; set => serialSupported = value; }
        
        private bool wolSupported = false;
        public bool WolSupported { get => wolSupported; set => wolSupported = value; }
        
        private bool skipDeviceWakeup = false;
        public bool SkipDeviceWakeup { get => skipDeviceWakeup; set => skipDeviceWakeup = value; }

        private bool disableControlsOnDisconnect = true;
        public bool DisableControlsOnDisconnect { get => disableControlsOnDisconnect; set => disableControlsOnDisconnect = value; }
        
        /// <summary>
        /// The default is 30000, and zero or negative values are stored unchanged.
        /// </summary>
        private int tuneTimeoutMs = 30000;
        public int TuneTimeoutMs { get => tuneTimeoutMs; set => tuneTimeoutMs = value; }
    }
}
