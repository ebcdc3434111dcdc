/*
 * Holds one plugin's saved settings: whether it is enabled, its capability flags, how it connects
 * over TCP or a serial port, and free-form extra settings. DataContract and DataMember mark every
 * property for data-contract serialization, and the property initializers give the values used
 * when an entry is built in code. CreateDefault builds an entry for a plugin ID, and HasCapability
 * tests its flags.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace IxriNex.Common
{
    [DataContract]
    public class PluginConfigurationEntry
    {
        [DataMember]
        public string PluginId { get; set; } = string.Empty;

        [DataMember]
        public bool Enabled { get; set; } = true;

        [DataMember]
        public PluginCapabilityType Capability { get; set; }

        [DataMember]
        public PluginConnectionType ConnectionType { get; set; }

        [DataMember]
        public string IpAddress { get; set; } = "127.0.0.1";

        [DataMember]
        public int Port { get; set; } = 1500;

        [DataMember]
        public int ReconnectDelayMs { get; set; } = 5000;

        [DataMember]
        public string SerialPort { get; set; } = "COM1";

        [DataMember]
        public int BaudRate { get; set; } = 38400;

        [DataMember]
        public bool TcpSupported { get; set; } = true;

        [DataMember]
        public bool SerialSupported { get; set; }

        [DataMember]
        public bool WolSupported { get; set; }

        [DataMember]
        public bool DisableControlsOnDisconnect { get; set; } = true;

        /// <summary>
        /// Per-plugin device-specific settings (e.g. WakeDevice, WakeKeys) stored as
        /// generic key-value pairs so PluginConfigurationEntry does not depend on
        /// DeviceSettings from pgtgservice.
        /// </summary>
        [DataMember]
        public Dictionary<string, object> CustomSettings { get; set; }

        /// <summary>
        /// Sets the ID and capability; the other values set here match the property initializers,
        /// and CustomSettings stays null.
        /// </summary>
        public static PluginConfigurationEntry CreateDefault(string pluginId, PluginCapabilityType capability = PluginCapabilityType.None)
        {
            return new PluginConfigurationEntry
            {
                PluginId = pluginId,
                Enabled = true,
                Capability = capability,

                IpAddress = "127.0.0.1",
                Port = 1500,
                ReconnectDelayMs = 5000
            };
        }

        /// <summary>
        /// Every bit of the argument must be set in Capability, so a combined argument needs all of
        /// its flags.
        /// </summary>
        public bool HasCapability(PluginCapabilityType capability)
        {
            return (Capability & capability) == capability;
        }
    }
}
