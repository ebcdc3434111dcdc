/*
 * Declares the amplifier and tuner state enums, the connection and data-source enums, change kinds
 * and amp commands. Each enum here has Unknown, General or RX as its first member at value 0, so a
 * default or uninitialized value lands there.
 */
namespace IxriNex.AMP
{
    /// <summary>
    /// The values run from Unknown 0 to TRANSMIT_B 4. These do not line up with PgxlAmplifierState:
    /// an integer cast of PgxlAmplifierState.IDLE (3) gives TRANSMIT_A here.
    /// </summary>
    public enum OperateStandbyMode
    {
        Unknown,

        IDLE,
        STANDBY,
        TRANSMIT_A,
        TRANSMIT_B,
    }

    public enum AmpOperateState
    {
        Unknown,

        Operate,
        Standby,
        Transmit,
        Fault,
    }

    public enum TunerOperateState
    {
        Unknown,

        Inline,
        Bypass,
    }

    public enum TunerTuningState
    {
        Unknown,

        NotTuning,
        TuningInProgress,
    }

    public enum ConnectionStatus
    {
        Unknown = 0,
        Disconnected,
        Connected,
        Error,
    }

    public enum SourceOfStatusData
    {
        Unknown = 0,
        FromAmp,
        FromTuner,
        FromRadio,
    }

    public enum KpaWhatChanged
    {
        General = 0,
        AmpOperateState,
        TunerOperateState,
        TunerTuningState,
        TunerLorCchanged,
        PTTchanged,
        PTTready,
    }

    public enum AmpCommand
    {
        RX = 0,
        TX,
        TXforTuneCarrier,
    }
}
