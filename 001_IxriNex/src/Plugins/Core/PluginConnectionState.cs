/*
 * Plugin link states, with Disconnected at 0 and therefore the default.
 */
using IxriNex.AMP;
using IxriNex.RADIO;

namespace IxriNex.Plugins.Core
{
    public enum PluginConnectionState
    {
        Disconnected,
        Connecting,
        Connected,
        Reconnecting,
        Error
    }
}
