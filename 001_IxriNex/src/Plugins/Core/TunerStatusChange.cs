/*
 * Tuner change kinds; RelayValuesChanged is 3, General is 4 and FaultOccurred is 5, whatever their
 * declaration order.
 */
using IxriNex.AMP;

namespace IxriNex.Plugins.Core
{
    public enum TunerStatusChange
    {
        None,
        OperateStateChanged,
        TuningStateChanged,
        RelayValuesChanged,
        FaultOccurred = 5,
        General = 4
    }
}
