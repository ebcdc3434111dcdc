/*
 * Meter kinds with explicit values; an integer in a gap such as 6 to 9 or 13 to 19 casts to an
 * unnamed value.
 */
namespace IxriNex.Plugins.Core
{
    public enum MeterType
    {
        ForwardPower = 0,

        ReturnLoss = 1,

        Temperature = 2,

        PACurrent = 3,
        DrivePower = 4,

        SWR = 5,

        TunerForwardPower = 10,
        TunerReturnLoss = 11,
        TunerSWR = 12,
        Efficiency = 20,
    }
}
