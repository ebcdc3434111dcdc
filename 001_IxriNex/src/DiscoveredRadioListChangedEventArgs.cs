/*
 * Hands event handlers a string-keyed concurrent dictionary of radio discovery packets, storing
 * the caller's dictionary reference rather than a copy.
 */
using System.Collections.Concurrent;
using IxriNex.Common;

namespace IxriNex;

public class DiscoveredRadioListChangedEventArgs : EventArgs
{
    private ConcurrentDictionary<string, RadioDiscoveryPacket> _radioList = new ConcurrentDictionary<string, RadioDiscoveryPacket>();
    public ConcurrentDictionary<string, RadioDiscoveryPacket> RadioList
    {
        get => _radioList;
        private set => _radioList = value;
    }

    /// <summary>
    /// A null argument is stored as is, replacing the initializer's empty dictionary.
    /// </summary>
    public DiscoveredRadioListChangedEventArgs(ConcurrentDictionary<string, RadioDiscoveryPacket> radioList)
    {
        RadioList = radioList;
    }
}
