/*
 * Defines two event argument types: one exposing a string-to-string field map that any holder can
 * replace, and one carrying a string-keyed concurrent meter list set only through its constructor.
 */
using System.Collections.Concurrent;

namespace IxriNex;

public class RadioDiscoveryEventArgs : EventArgs
{
    /// <summary>
    /// Starts as an empty map; the public setter can replace it, including with null.
    /// </summary>
    private Dictionary<string, string> _fields = new Dictionary<string, string>();
    public Dictionary<string, string> Fields
    {
        get => _fields;
        set => _fields = value;
    }
}

public class MeterListChangedEventArgs : EventArgs
{
    private ConcurrentDictionary<string, IxriNex.RADIO.MeterListItem> _meterList = new ConcurrentDictionary<string, IxriNex.RADIO.MeterListItem>();
    public ConcurrentDictionary<string, IxriNex.RADIO.MeterListItem> MeterList
    {
        get => _meterList;
        private set => _meterList = value;
    }

    public MeterListChangedEventArgs(ConcurrentDictionary<string, IxriNex.RADIO.MeterListItem> meterList)
    {
        MeterList = meterList;
    }
}
