using System;
using IxriNex.AMP;

namespace IxriNex
{
/// <summary>
/// Event arguments for KPA500 amp status updates.
/// </summary>
public class AmpStatusReceivedEventArgs : EventArgs
{
    /// <summary>
    /// Gets the status data from the amplifier.
    /// </summary>
    private readonly KpaPolledStatusData _ampStatusData;
    public KpaPolledStatusData AmpStatusData => _ampStatusData;

    /// <summary>
    /// The status object is stored by reference; changes made to it by one handler are visible to
    /// other handlers.
    /// </summary>
    public AmpStatusReceivedEventArgs(KpaPolledStatusData ampStatusData)
    {
        _ampStatusData = ampStatusData;
    }
}
}
