/*
 * Lists the action names a GPIO output can be mapped to: seven string constants, plus AllActions,
 * an array of seven entries filled from calls on la.pf.
 */
namespace IxriNex.Plugins.PiGpio;

public static class GpioAction
{
    public const string Unused = "Unused";
    public const string AmpPtt = "Amp PTT";
    public const string AmpOperate = "Amp Operate/Standby";
    public const string TunerInline = "Tuner Inline/Bypass";
    public const string TunerTune = "Tuner Tune";
    public const string ClientsConnected = "Clients Connected";
    public const string AmpWakeup = "Amp Wakeup/Shutdown";
    /// <summary>
    /// Filled once when the type initializes, from la.pf calls rather than the constants above.
    /// Default output mappings use the same call as its first entry, la.pf.bc().
    /// </summary>
    public static readonly string[] AllActions = new string[]
    {
        la.pf.bc(),
        la.pf.bD(),
        la.pf.bd(),
        la.pf.bE(),
        la.pf.be(),
        la.pf.bF(),
        la.pf.bf()
    };
}
