/*
 * Lists interlock states and meter sanity issue kinds; Idle and NumberMismatch are each the zero
 * default.
 */
using IxriNex.RADIO;

namespace IxriNex.Interlock
{
    public enum InterlockState
    {
        Idle,
        WarmingUp,
        Ready,
        Lockout,
        Fault,
        Disabled
    }

    public enum MeterSanityIssueKind
    {
        NumberMismatch,
        MissingFromRadio,
        DuplicateOnRadio,
        OrphanOnRadio,
    }
}
