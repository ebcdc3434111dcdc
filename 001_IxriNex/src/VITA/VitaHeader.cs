namespace IxriNex.VITA;

using System;

/// <summary>
/// Parsed view of a VITA-49 packet header. Offsets are 0-based relative to the packet buffer.
/// Reference: VITA-49.0 packet header words
/// </summary>
public class VitaHeader
{
    /// <summary>
    /// The decoded VITA packet type derived from the header nibble.
    /// </summary>
    public VitaPacketType PacketType
    {
        get;
        private set;
    }

    /// <summary>
    /// Indicates whether the optional 64-bit Class ID field is present.
    /// </summary>
    public bool C
    {
        get;
        private set;
    }

    /// <summary>
    /// Packet size expressed in 32-bit words as encoded in the header.
    /// </summary>
    public ushort PacketSizeWords
    {
        get;
        private set;
    }

    /// <summary>
    /// Optional Stream Identifier carried in the header (present for packet types with a stream ID).
    /// </summary>
    public uint? StreamId
    {
        get;
        private set;
    }

    /// <summary>
    /// Optional 64-bit Class ID when the C bit is set (OUI + Class Code fields).
    /// </summary>
    public ulong? ClassId
    {
        get;
        private set;
    }

    /// <summary>
    /// Total combined length of all header fields (including Class ID when present).
    /// </summary>
    public int HeaderLengthBytes
    {
        get;
        private set;
    }

    /// <summary>
    /// Parses a VITA header from a buffer. Assumes big-endian encoding.
    /// </summary>
    /// <param name="buffer">Source buffer.</param>
    /// <param name="length">Number of valid bytes.</param>
    /// <returns>Parsed header instance.</returns>
    public static VitaHeader Parse(byte[] buffer, int length)
    {
        if (length < 4)
            throw new ArgumentException("Length must be at least 4 bytes.");

        // Word 0 carries the packet type in bits 31-28, the Class ID flag in bit 27, and the size
        // in words in bits 15-0.
        uint w0 = ReadU32BE(buffer, 0);

        VitaPacketType packetType = (VitaPacketType)((w0 >> 28) & 0x0Fu);
        bool hasClassId = ((w0 >> 27) & 0x1u) != 0u;
        // The size counts 32-bit words, so 0x0010 means 16 words, which is 64 bytes for the whole
        // packet.
        ushort packetSizeWords = (ushort)(w0 & 0xFFFFu);

        // Parsing continues after the fixed 4-byte word 0; offset ends up as the total header
        // length.
        int offset = 4;
        uint? streamId = null;

        // Only the four with-stream-ID packet types carry a 4-byte stream ID word right after word
        // 0.
        switch (packetType)
        {
            case VitaPacketType.SignalWithStreamId:
            case VitaPacketType.ExtensionWithStreamId:
            case VitaPacketType.ContextWithStreamId:
            case VitaPacketType.CommandWithStreamId:
                if (length < offset + 4)
                    throw new ArgumentException("Buffer too small for Stream ID field.");
                streamId = ReadU32BE(buffer, offset);
                offset += 4;
                break;
            default:
                break;
        }

        ulong? classId = null;
        if (hasClassId)
        {
            // Class ID follows any stream ID. With both present, the header is 4 + 4 + 8 = 16
            // bytes.
            if (length < offset + 8)
                throw new ArgumentException("Buffer too small for Class ID field.");

            uint ouiClass = ReadU32BE(buffer, offset);
            offset += 4;
            uint classCode = ReadU32BE(buffer, offset);
            offset += 4;
            // The first word goes into the upper 32 bits and the class code into the lower 32
            // bits.
            classId = ((ulong) ouiClass << 32) | classCode;
        }

        // The timestamps follow: a 4-byte integer one when TSI (bits 23-22) is set and an 8-byte
        // fractional one when TSF (bits 21-20) is set.
        if (((w0 >> 22) & 0x3u) != 0u)
            offset += 4;
        if (((w0 >> 20) & 0x3u) != 0u)
            offset += 8;

        return new VitaHeader
        {
            PacketType = packetType,
            C = hasClassId,
            PacketSizeWords = packetSizeWords,
            StreamId = streamId,
            ClassId = classId,
            HeaderLengthBytes = offset
        };
    }

    /// <summary>
    /// The caller must make sure off + 3 is inside the buffer; Parse checks this against length
    /// before each call.
    /// </summary>
    private static uint ReadU32BE(byte[] b, int off)
    {
        return ((uint) b[off] << 24)
            | ((uint) b[off + 1] << 16)
            | ((uint) b[off + 2] << 8)
            | (uint) b[off + 3];
    }

    /// <summary>
    /// Builds a Header instance based on packet metadata.
    /// </summary>
    public static VitaHeader Create(VitaPacketType packetType, bool hasClassId, ushort packetSizeWords, uint? streamId, ulong? classId)
    {
        int size = 4; // Header word 0
        // Stream ID presence here follows streamId alone, not packetType, unlike Parse.
        if (streamId.HasValue) size += 4;
        if (hasClassId) size += 8;

        return new VitaHeader
        {
            PacketType = packetType,
            C = hasClassId,
            PacketSizeWords = packetSizeWords,
            StreamId = streamId,
            ClassId = classId,
            HeaderLengthBytes = size
        };
    }
}
