/*
 * Kinds of amplifier status change, numbered from 0 (None) through 7 (General) in declaration
 * order.
 */
using IxriNex.AMP;

namespace IxriNex.Plugins.Core
{
        public enum AmplifierStatusChange
    {
        None,
        OperateStateChanged,
        PttStateChanged,
        PttReady,
        FaultOccurred,
        AntennaChanged,
        BandChanged,
        General
    }
}
