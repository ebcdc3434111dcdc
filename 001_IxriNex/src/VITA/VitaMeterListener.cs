using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace IxriNex.VITA;

/// <summary>
/// VITA-49 SmartSDR meter listener. Receives UDP packets on the given
/// port and decodes both VITA meter data packets and VITA meter-definition
/// context packets, so the meter catalog populates and samples are
/// reported with engineering values where the unit is known.
/// </summary>
public sealed class VitaMeterListener : IDisposable
{
    private readonly CancellationToken _emuToken;
    private readonly int _listenPort;
    private readonly UdpClient _udp;
    private readonly HashSet<ushort> _enabledMeterIds = new();
    private readonly ConcurrentDictionary<ushort, MeterContext> _contexts = new();
    private IPEndPoint? _radioEndpoint;

    public HashSet<ushort> EnabledMeterIds => _enabledMeterIds;
    public event EventHandler<MeterSample>? MeterSampleReceived;
    public event EventHandler<MeterContext>? MeterContextUpdated;
    public event EventHandler<Exception>? ListenerFaulted;

    public VitaMeterListener(int listenPort, CancellationToken emuToken, IPEndPoint? radioEndpointFilter = null)
    {
        _listenPort = listenPort;
        _udp = new UdpClient(_listenPort);
        // A 1 MiB receive buffer gives room for bursts of meter packets while the receive loop is
        // busy raising events.
        _udp.Client.ReceiveBufferSize = 1024 * 1024;
        _radioEndpoint = radioEndpointFilter;
        _emuToken = emuToken;
    }

    /// <summary>
    /// Optional: lets the listener restrict packets to the radio's UDP
    /// source address.
    /// </summary>
    public void SetRadioEndpointFilter(IPEndPoint endpoint)
    {
        _radioEndpoint = endpoint;
    }

    public void Start()
    {
        // The listen task is not kept or awaited; its faults reach callers only through
        // ListenerFaulted.
        _ = Task.Run(ListenAsync);
    }

    public void Stop()
    {
        try { _udp.Close(); } catch { }
    }

    public void Dispose() => Stop();

    public IReadOnlyDictionary<ushort, MeterContext> CurrentContexts => _contexts;

    private async Task ListenAsync()
    {
        try
        {
            while (!_emuToken.IsCancellationRequested)
            {
                UdpReceiveResult result;
                try
                {
                    result = await _udp.ReceiveAsync(_emuToken).ConfigureAwait(false);
                }
                catch (ObjectDisposedException)
                {
                    // Stop closes the socket, which surfaces here as a disposed object and ends
                    // the loop without raising ListenerFaulted.
                    break;
                }
                catch (OperationCanceledException)
                {
                    // A cancelled receive loops back to the while test, which then sees the token
                    // cancelled and exits.
                    continue;
                }
                catch (Exception)
                {
                    // Any other receive failure ends the listener silently; only decode errors and
                    // failures outside the loop reach ListenerFaulted.
                    break;
                }

                // Only filter by source address when a radio endpoint is set.
                if (_radioEndpoint is not null
                    && !result.RemoteEndPoint.Address.Equals(_radioEndpoint.Address))
                    continue;

                byte[]? buffer = result.Buffer;
                if (buffer == null || buffer.Length < 4) continue;

                try
                {
                    VitaHeader header = VitaHeader.Parse(buffer, buffer.Length);
                    int packetLengthBytes = header.PacketSizeWords * 4;
                    // A declared size larger than the datagram means a truncated packet, which is
                    // dropped before any payload offset is trusted.
                    if (packetLengthBytes > 0 && buffer.Length < packetLengthBytes) continue;

                    int payloadOffset = header.HeaderLengthBytes;
                    // A zero packet size falls back to the received datagram length; otherwise
                    // trailing bytes beyond the declared size are excluded. Example: 12 words
                    // gives 48 bytes, and a 28-byte header leaves a 20-byte payload.
                    int payloadLen = (packetLengthBytes > 0 ? packetLengthBytes : buffer.Length) - payloadOffset;
                    if (payloadLen <= 0) continue;

                    switch (header.PacketType)
                    {
                        case VitaPacketType.ExtensionWithoutStreamId:
                        case VitaPacketType.ExtensionWithStreamId:
                            DecodeMeterData(buffer, payloadOffset, payloadLen);
                            break;
                        case VitaPacketType.ContextWithoutStreamId:
                        case VitaPacketType.ContextWithStreamId:
                            DecodeMeterContext(buffer, payloadOffset, payloadLen);
                            break;
                    }
                }
                catch (Exception ex)
                {
                    // A bad packet is reported and skipped so one malformed datagram does not stop
                    // the listener.
                    ListenerFaulted?.Invoke(this, ex);
                }
            }
        }
        catch (Exception ex)
        {
            ListenerFaulted?.Invoke(this, ex);
        }
    }

    /// <summary>
    /// Decode a VITA-49 extension data payload. Each sample is
    /// 4 bytes — upper 16 bits are the meter id, lower 16 bits the signed
    /// raw value. The engineering-unit conversion comes from the matching
    /// MeterContext.
    /// </summary>
    private void DecodeMeterData(byte[] buffer, int payloadOffset, int payloadLen)
    {
        int end = payloadOffset + payloadLen;
        // The off + 3 < end test stops the loop at the last whole 4-byte word, so a trailing 1 to
        // 3 bytes of payload is ignored rather than read past the packet end.
        for (int off = payloadOffset; off + 3 < end; off += 4)
        {
            uint word = ReadU32Be(buffer, off);
            ushort meterId = (ushort)((word >> 16) & 0xFFFF);
            short rawValue = (short)(word & 0xFFFF);

            // An empty set means every meter is reported; once any id is added, only listed ids
            // pass. The set is read here on the receive task while callers may change it through
            // EnabledMeterIds.
            if (_enabledMeterIds.Count > 0 && !_enabledMeterIds.Contains(meterId)) continue;

            double? engineering = null;
            if (_contexts.TryGetValue(meterId, out MeterContext? meterCtx))
            {
                // Samples that arrive before a context packet for their id, or whose unit is
                // unknown, are still reported with only the raw value.
                engineering = ConvertToEngineeringUnits(rawValue, meterCtx.Unit);
            }

            var sample = new MeterSample
            {
                MeterId = meterId,
                RawValue = rawValue,
                EngineeringValue = engineering,
                UtcTimestamp = DateTime.UtcNow,
            };

            MeterSampleReceived?.Invoke(this, sample);
        }
    }

    /// <summary>
    /// Decode a VITA-49 extension context payload. The body is
    /// a sequence of whitespace-separated <c>&lt;id&gt;.&lt;property&gt;=&lt;value&gt;</c>
    /// tokens describing meter metadata. May contain multiple
    /// meters in a single packet; we accumulate them into the per-id
    /// MeterContext table.
    /// </summary>
    private void DecodeMeterContext(byte[] buffer, int payloadOffset, int payloadLen)
    {
        string text = ReadAsciiString(buffer, payloadOffset, payloadLen);
        if (string.IsNullOrWhiteSpace(text)) return;

        string[] pairs = text.Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        foreach (string pair in pairs)
        {
            int eq = pair.IndexOf('=');
            // eq <= 0 rejects tokens with no '=' and tokens with an empty key.
            if (eq <= 0) continue;
            string key = pair[..eq];
            string value = pair[(eq + 1)..];

            // Keys look like "<id>.<source>.<ordinal>.<attribute>".
            string[] keyParts = key.Split('.');
            if (keyParts.Length < 2) continue;
            if (!TryParseUShort(keyParts[0], out ushort meterId)) continue;

            MeterContext mc = _contexts.GetOrAdd(meterId, id => new MeterContext { MeterId = id });
            // Source and ordinal taken from the key are only written when still unset, so the
            // first key seen for an id wins unless an explicit src or ordinal attribute overwrites
            // it later. A two-part key holds no source, only the attribute.
            if (keyParts.Length >= 3 && string.IsNullOrEmpty(mc.Source)) mc.Source = keyParts[1];
            if (keyParts.Length >= 3 && mc.SourceOrdinal == 0 && TryParseInt(keyParts[2], out int ordinal))
                mc.SourceOrdinal = ordinal;
            // The attribute is always the last key segment, so a two-part key such as "7.nam" is
            // also accepted.
            string attribute = keyParts[^1].ToLowerInvariant();

            switch (attribute)
            {
                case "nam":
                    mc.Name = Unquote(value);
                    break;
                case "desc":
                    mc.Description = Unquote(value);
                    break;
                case "unit":
                    mc.Unit = value.Trim();
                    break;
                case "low":
                    mc.Low = ParseDouble(value);
                    break;
                case "hi":
                    mc.High = ParseDouble(value);
                    break;
                case "fps":
                    if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int fps))
                        mc.Fps = fps;
                    break;
                case "peak":
                    // Any peak value other than PEAK or P, in any case, clears the flag.
                    mc.Peak = value.Equals("PEAK", StringComparison.OrdinalIgnoreCase)
                           || value.Equals("P", StringComparison.OrdinalIgnoreCase);
                    break;
                case "src":
                    mc.Source = value.Trim();
                    break;
                case "ordinal":
                    if (TryParseInt(value, out int parsedOrdinal)) mc.SourceOrdinal = parsedOrdinal;
                    break;
            }

            // The event fires once per token, not once per meter, so a packet with five attributes
            // for one id raises it five times with the same, partly filled context.
            MeterContextUpdated?.Invoke(this, mc);
        }
    }

    private static string Unquote(string s)
    {
        if (string.IsNullOrEmpty(s)) return s;
        s = s.Trim();
        if (s.Length >= 2 && s[0] == '"' && s[^1] == '"') return s.Substring(1, s.Length - 2);
        return s;
    }

    private static bool TryParseUShort(string s, out ushort result)
    {
        s = s.Trim();
        if (s.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
        {
            // Hex ids are parsed as uint first so values above 0xFFFF are rejected instead of
            // wrapping.
            if (uint.TryParse(s[2..], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint hexValue) && hexValue <= ushort.MaxValue)
            {
                result = (ushort)hexValue;
                return true;
            }

            result = 0;
            return false;
        }

        return ushort.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out result);
    }

    private static bool TryParseInt(string s, out int result)
    {
        s = s.Trim();
        if (s.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            return int.TryParse(s[2..], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out result);
        return int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out result);
    }

    private static double? ParseDouble(string s)
    {
        return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : (double?)null;
    }

    private static string ReadAsciiString(byte[] buffer, int offset, int length)
    {
        // Trim trailing NULs (padding to a 32-bit boundary).
        int end = offset + length;
        int trim = end;
        while (trim > offset && buffer[trim - 1] == 0) trim--;
        // Math.Max guards the case where the whole payload is NUL padding, giving an empty string.
        return Encoding.ASCII.GetString(buffer, offset, Math.Max(0, trim - offset));
    }

    private static uint ReadU32Be(byte[] buffer, int offset)
    {
        return ((uint)buffer[offset] << 24)
             | ((uint)buffer[offset + 1] << 16)
             | ((uint)buffer[offset + 2] << 8)
             | ((uint)buffer[offset + 3]);
    }

    /// <summary>
    /// Convert SmartSDR's signed 16-bit raw VITA meter value to engineering
    /// units based on the unit string from the meter context.
    /// </summary>
    private static double? ConvertToEngineeringUnits(short raw, string unit)
    {
        if (string.IsNullOrEmpty(unit)) return null;
        // Values are scaled by a factor of 128 for dBm/dB meters
        // (e.g. raw -13312 = -104 dBm) and for SWR.
        return unit.Trim().ToLowerInvariant() switch
        {
            "dbm" or "db" => raw / 128.0,        // dBm
            "swr" or "vswr" => raw / 128.0,
            _ => null,
        };
    }
}
