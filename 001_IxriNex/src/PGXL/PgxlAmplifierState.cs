/*
 * Amplifier states numbered 0 to 7 in declaration order, with Unknown set explicitly to 7.
 */
namespace IxriNex.PGXL
{
    public enum PgxlAmplifierState
    {
        POWERUP = 0,
        SELFCHECK,
        STANDBY,
        IDLE,
        TRANSMIT_A,
        TRANSMIT_B,
        FAULT,
        Unknown = 7
    }
}
