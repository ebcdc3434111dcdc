using System;
using IxriNex.AMP;

namespace IxriNex
{
/// <summary>
/// Event arguments for KPA500 amp status updates.
/// </summary>
public class KpaStatusChangedEventArgs : EventArgs
{
    /// <summary>
    /// Gets the status data from the amplifier.
    /// </summary>
    private readonly KpaPolledStatusData _statusData;
    public KpaPolledStatusData StatusData => _statusData;

    /// <summary>
    /// The status object is stored by reference; changes made to it by one handler are visible to
    /// other handlers.
    /// </summary>
    public KpaStatusChangedEventArgs(KpaPolledStatusData statusData)
    {
        _statusData = statusData;
    }
}
}
