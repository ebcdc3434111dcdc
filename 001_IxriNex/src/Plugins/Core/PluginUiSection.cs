/*
 * Bit flags naming configuration UI sections. Each one is a distinct power of two, so Tcp |
 * Reconnect is 5.
 */
using System;

namespace IxriNex.Plugins.Core
{
    [Flags]
    public enum PluginUiSection
    {
        None         = 0,
        Tcp          = 1,
        Serial       = 2,
        Reconnect    = 4,
        Wol          = 8,
        TcpMultiplex = 16,
        GpioAction   = 32,
        Protocol     = 64,
        Shutdown     = 128,
    }
}
