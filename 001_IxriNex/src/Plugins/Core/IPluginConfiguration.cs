/*
 * Settings every plugin carries: an id, an enabled flag, and a connection type with TCP address
 * and port or serial port and baud rate. It also holds a reconnect delay in milliseconds, TCP,
 * serial and Wol support flags, and switches for skipping wakeup and disabling controls on
 * disconnect.
 */
using IxriNex.Common;

namespace IxriNex.Plugins.Core
{
    public interface IPluginConfiguration
    {
        string PluginId { get; set; }

        bool Enabled { get; set; }

        PluginConnectionType ConnectionType { get; set; }

        string IpAddress { get; set; }

        int Port { get; set; }

        string SerialPort { get; set; }

        int BaudRate { get; set; }

        int ReconnectDelayMs { get; set; }

        bool TcpSupported { get; set; }

        bool SerialSupported { get; set; }

        bool WolSupported { get; set; }

        bool SkipDeviceWakeup { get; set; }

        bool DisableControlsOnDisconnect { get; set; }
    }
}
