using System;
using IxriNex.AMP;

namespace IxriNex
{
/// <summary>
/// Event arguments for KPA500/KAT500 operate/standby status updates.
/// </summary>
public class AmpOperateStandbyStatusEventArgs : EventArgs
{
    /// <summary>
    /// Gets the operate/standby status data from the amplifier.
    /// </summary>
    private readonly AmpOperateStandbyStatus _ampOperateStandbyStatus;
    public AmpOperateStandbyStatus AmpOperateStandbyStatusData => _ampOperateStandbyStatus;

    /// <summary>
    /// The value is fixed at construction, so every handler of one raise sees the same
    /// operate/standby state.
    /// </summary>
    public AmpOperateStandbyStatusEventArgs(AmpOperateStandbyStatus ampOperateStandbyStatus)
    {
        _ampOperateStandbyStatus = ampOperateStandbyStatus;
    }
}
}
