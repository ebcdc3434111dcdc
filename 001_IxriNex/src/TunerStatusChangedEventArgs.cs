using System;
using IxriNex.AMP;

namespace IxriNex
{
/// <summary>
/// Event arguments for TunerStatus amp status updates.
/// </summary>
public class TunerStatusChangedEventArgs : EventArgs
{
    /// <summary>
    /// Gets the status data from the amplifier.
    /// </summary>
    private readonly KpaPolledStatusData _statusData;
    public KpaPolledStatusData StatusData => _statusData;

    /// <summary>
    /// This carries KpaPolledStatusData, the same type the amplifier status events use, even though
    /// it reports tuner status.
    /// </summary>
    public TunerStatusChangedEventArgs(KpaPolledStatusData statusData)
    {
        _statusData = statusData;
    }
}
}
