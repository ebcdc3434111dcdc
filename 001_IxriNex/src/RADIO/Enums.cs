/*
 * Meter units with None at 0, plus ReplyHandler, a callback taking an int seq, a uint resp_val and
 * a string s.
 */
namespace IxriNex.RADIO
{
    public enum MeterUnits
    {
        None = 0,
        Volts,
        Amps,
        Db,
        Dbfs,
        Dbm,
        RPM,
        DegreesF,
        DegreesC,
        SWR,
        Watts,
        Percent,
        Kat500_VFWD_Scaled,
    }

    public delegate void ReplyHandler(int seq, uint resp_val, string s);
}
