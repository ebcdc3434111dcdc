/*
 * Packet types stored in a single byte. Each kind comes as a pair, and the odd value is the
 * WithStreamId form.
 */
namespace IxriNex.VITA
{
    public enum VitaPacketType : byte
    {
        SignalWithoutStreamId = 0,
        SignalWithStreamId = 1,
        ExtensionWithoutStreamId = 2,
        ExtensionWithStreamId = 3,
        ContextWithoutStreamId = 4,
        ContextWithStreamId = 5,
        CommandWithoutStreamId = 6,
        CommandWithStreamId = 7,
    }
}
