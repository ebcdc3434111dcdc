using IxriNex.Common;
using IxriNex.RADIO;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using IxriNex.Helpers;

namespace IxriNex.VITA;

/// <summary>
///     Takes raw meter information and formats them in VITA-49 packets for Meter Extension,
///     adds necessary components, and launches the packets.
///     Metric information is kept in a concurrent dictionary that is replaced when the list of meters changes.
/// </summary>
public class VitaMeterSender : IDisposable
{
    // Dedicated semaphore to prevent overlapping packet generations
    private readonly SemaphoreSlim _meterSendSemaphore = new SemaphoreSlim(1, 1);
    private bool _disposed;

    /// <summary>
    ///     user-facing name for this class and the LogName field
    /// </summary>
    private const string LogName = "VitaMeterSender";
    
    private const uint StreamId = 0x88000000;
    private const uint Oui = 0x00001C2D;
    private const uint InformationClassCode = 0x0000534C;
    private const uint PacketClassCode = 32770;
    private readonly string _fullLogName;
    private string _ipAddress = string.Empty;
    private int _destinationPort;
    private int _port;
    private UdpClient? _udpSocket;

    private readonly CancellationToken _emuToken;
    private volatile bool _isPaused;
    private bool _emptyListWarned;
    private static byte _sequenceCount;
    private ConcurrentDictionary<string, MeterListItem> _meterList = new ();

    public VitaMeterSender(CancellationToken emuToken)
    {
        _emuToken = emuToken;
        _fullLogName = GetType().Name;
    }

    // sets local copy of meterList to the concurrent dictionary provided by the MeterService
    public void SetMeterList(ConcurrentDictionary<string, MeterListItem>? data)
    {
        if (data != null)
        {
            // The caller's dictionary reference is stored, not copied, so later changes made by
            // the caller are seen here. The swap is a single reference assignment.
            _meterList = data;
            var names = string.Join(", ", data.Values.Select(m => $"Name: {m.Name}, ID: {m.MeterId}"));
            Logger.LogVerbose(LogName, $"Meter list updated and set in VitaMeterSender [{data.Count} entries] {names}");
        }
        else
        {
            // Null resets to an empty list, so lookups never see null.
            _meterList = new ConcurrentDictionary<string, MeterListItem>();
            Logger.LogVerbose(LogName, "Meter list set to empty");
        }
    }

    public void Pause()
    {
        _isPaused = true;
        Logger.LogLudicrous(LogName, "Vita Meter Sending Paused");
    }

    /// <summary>
    ///     Sends a batch of meter data received from the MeterService
    /// </summary>
    /// <param name="meterData"></param>
    /// 
    public async void SendMeterData(Dictionary<string, double> meterData)
    {
        // paused, nothing to do
        if (_isPaused)
            return;

        // Warn only once while the meter list is empty
        if (_meterList == null || _meterList.Count < 1)
        {
            // This flag keeps the empty-list warning to once per empty period. It is cleared as
            // soon as meters exist.
            if (!_emptyListWarned)
            {
                Logger.LogVerbose(LogName, "MeterManager - Currently no Meters added to Meterlist - not sending metering yet");
                _emptyListWarned = true;
            }
            return;
        }

        _emptyListWarned = false; // reset warning, meters are now available

        if (meterData.Count == 0)
            return;

        // This method is async void, so every exception must be caught here. Nothing can reach the
        // caller.
        try
        {
            if (_disposed || _emuToken.IsCancellationRequested)
                return;

            // Requests the semaphore. This suspends execution (and late calls to SendMeterData) until the semaphore is available
            await _meterSendSemaphore.WaitAsync(_emuToken);
            try
            {
                await SendExtensionPacketAsync(meterData);
            }
            finally
            {
                // After sending finishes, free the semaphore so the next invocation may go
                _meterSendSemaphore.Release();
            }
        }
        catch (OperationCanceledException) { }
        catch (ObjectDisposedException) { /* ignore */ }
        catch (Exception e)
        {
            Logger.LogError(LogName,
                $"Unhandled error: " +
                Logger.GetAllExceptionMessages(e));
        }
        
    }

    // opens the UDP socket, gets the port for logping, and saves the destination
    public void Start(string ipAddress, int port)
    {
        UdpClient? socket = null;
        try
        {
            // Port 0 lets the OS pick a free local port. The chosen port is stored in _port.
            socket = new UdpClient(0);
            _port = ((IPEndPoint?)socket.Client.LocalEndPoint)?.Port ?? 0;
        }
        catch (Exception e)
        {
            Logger.LogError(LogName, "Start: Could not create UDP socket - " + Logger.GetAllExceptionMessages(e));
        }

        // The error is logged above and then thrown, so the caller sees that Start failed.
        if (socket == null)
        {
            throw new Exception("Could not create UDP socket");
        }

        _udpSocket = socket;
        _ipAddress = ipAddress;
        _destinationPort = port;
    }

   
    public void Stop()
    {
        if (_udpSocket != null)
        {
            _udpSocket.Close();
            _udpSocket = null;
        }

        Logger.LogLudicrous(LogName, "Stop: was called");
    }

    public void Dispose()
    {
        if (_disposed) return;
        // The flag is set first so repeated Dispose calls do nothing, and SendMeterData returns
        // early once it is set.
        _disposed = true;
        Stop();
        _meterSendSemaphore.Dispose();
    }

    /// <summary>
    ///     Formats meter data into Vita Extension packets and broadcasts them
    /// </summary>
    /// <param name="metersToSend"></param>
    public async Task SendExtensionPacketAsync(Dictionary<string, double> metersToSend)
    {
        byte[]? packetData;

        // sanity checks
        if (_udpSocket == null)
        {
            Logger.LogError(_fullLogName + ": No Radio Object in VitaFlexSlice", "UDP socket is not created for Sending");
            return;
        }

        if (metersToSend == null || metersToSend.Count == 0)
        {
            Logger.LogVerbose(_fullLogName + ": No Radio Object in Vita Meter transmit", "Meter update received with empty or null list");
            return;
        }

        // Create Extension Header using MeterList information
        var vitaMetricValuePayload = new List<uint>();

        foreach (var kvp in metersToSend)
        {
            var tempMeter = kvp.Key;
            // The key must parse as an unsigned integer. If it fails, tempMeterID stays 0 and the
            // meter is skipped below with a log entry.
            var parseResult = uint.TryParse(tempMeter, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out uint tempMeterID);

            var tempValue = kvp.Value;
            var tempValueInt = (short)kvp.Value;

            // Keys missing from the current meter list are dropped, and the rest of the batch is
            // still sent.
            if (!_meterList.ContainsKey(tempMeter))
            {
                Logger.LogError(LogName, $"Meter ID {tempMeter} not found in Meter list - Meter skipped for Extention Packet creation!");
                continue;
            }

            var meter = _meterList[tempMeter];

            // The Meter Information should always be in Watts, ampere, or volts

            var meterUnits = meter.Units;

            var valueBytes = new byte[2];
            short meterByteValue = 0;

            switch (meterUnits)
            {
                // A unitless meter still gets a word if its ID is above zero, with a value of 0.
                case MeterUnits.None:
                    meterByteValue = 0;
                    break;
                case MeterUnits.Dbm:
                    valueBytes = PowerConversion.ConvertWattsToDbmEncoded(tempValue);
                    // On a little-endian host the returned bytes are reversed, so ToInt16 reads
                    // them as a big-endian value.
                    if (BitConverter.IsLittleEndian)
                        Array.Reverse(valueBytes);
                    meterByteValue = BitConverter.ToInt16(valueBytes, 0);
                    break;
                case MeterUnits.Db:
                    valueBytes = SwrConversion.ConvertSwrToRlEncoded(tempValue);
                    if (BitConverter.IsLittleEndian)
                        Array.Reverse(valueBytes);
                    meterByteValue = BitConverter.ToInt16(valueBytes, 0);
                    break;
                case MeterUnits.DegreesC:
                    // Temperature is sent as fixed point with 6 fractional bits, so 25.5 °C * 64 =
                    // 1632. The short cast truncates toward zero.
                    tempValue *= 64;
                    tempValueInt = (short)tempValue;
                    // The bytes are written low byte first and read back with ToInt16 in host
                    // order.
                    valueBytes[0] = (byte)(tempValueInt & 0xFF);
                    valueBytes[1] = (byte)((tempValueInt >> 8) & 0xFF);
                    meterByteValue = BitConverter.ToInt16(valueBytes, 0);
                    break;
            }

            // An ID of 0, whether parsed or from a failed parse, is never sent.
            if (tempMeterID > 0)
            {
                // Each word holds the low 16 bits of the meter ID in the upper half and the value
                // in the lower half. For example, ID 7 with value -1 gives 0x0007FFFF. The ushort
                // cast keeps a negative value from sign-extending into the ID bits.
                uint meterValue = (((tempMeterID & 0xFFFF) << 16) | (ushort)meterByteValue);

                vitaMetricValuePayload.Add(meterValue);
            }
            else
            {
                Logger.LogLudicrous(_fullLogName, $"Software did not find meter ID for {tempMeter} - init value: {meterByteValue} before send");
            }
        }

        if (vitaMetricValuePayload.Count == 0)
        {
            Logger.LogVerbose(LogName, "No Metrics to send!");
            return;
        }

        // Combine both arrays into a single packet using new VITA 49 header

        try
        {
            var headerSize = 4;

            // Create VITA 49 header for extension packets with stream ID and class ID
            var header = VitaHeader.Create(
                VitaPacketType.ExtensionWithStreamId,
                true,
                (ushort)(headerSize + vitaMetricValuePayload.Count),
                StreamId,
                ((ulong)Oui << 32) | ((ulong)InformationClassCode << 16) | PacketClassCode);

            var vitaHeaderArray = GetVitaHeaderBytes(header);

            var vitaMetricsArray = new byte[vitaMetricValuePayload.Count * 4];

            for (var i = 0; i < vitaMetricValuePayload.Count; i++)
            {
                var valueBytes = BitConverter.GetBytes(vitaMetricValuePayload[i]);

                if (BitConverter.IsLittleEndian)
                    Array.Reverse(valueBytes);

                // one 32 bit word per meter: meter ID in the upper 16 bits, value in the lower 16 bits
                Array.Copy(valueBytes, 0, vitaMetricsArray, i * 4, 4);
            }

            packetData = new byte[vitaHeaderArray.Length + vitaMetricsArray.Length];
            // The layout is the header bytes followed by one 4-byte word per meter.
            Array.Copy(vitaHeaderArray, 0, packetData, 0, vitaHeaderArray.Length);
            Array.Copy(vitaMetricsArray, 0, packetData, vitaHeaderArray.Length, vitaMetricsArray.Length);
        }
        catch (Exception e)
        {
            Logger.LogError(LogName, $"Error creating extension packet: {Logger.GetAllExceptionMessages(e)}");
            return;
        }

        try
        {
            // The socket is checked again because Stop may clear it while the packet is being
            // built; it is read once, so a Stop after the check cannot null it before the send.
            var udpSocket = _udpSocket;
            if (udpSocket != null)
                await udpSocket.SendAsync(packetData, packetData.Length, _ipAddress, _destinationPort);
        }
        catch (Exception e)
        {
            Logger.LogError(LogName, $"Error sending extension packet: {Logger.GetAllExceptionMessages(e)}");
        }
    }

    #region Private Methods

    /// <summary>
    /// Converts the VITA 49 header to binary format
    /// </summary>
    private static byte[] GetVitaHeaderBytes(VitaHeader header)
    {
        // The counter is 4 bits wide and wraps, so 15 becomes 16 & 0x0F = 0. It is static, so
        // every instance shares one sequence.
        _sequenceCount = (byte)((++_sequenceCount) & 0x0F);
        
        var bytes = new byte[header.HeaderLengthBytes];

        // First word contains packet type, class ID flag, packet count, and packet size
        uint firstWord = 0;

        // Packet type: Extension Data With Stream ID = 0x30000000
        firstWord |= 0x30000000;

        // This bit marks the class ID field as present.
        if (header.C)
            firstWord |= 0x08000000; // C field present

        // Packet count (4 bits)
        firstWord |= (uint)((_sequenceCount & 0x0F) << 16);

        // Packet size (16 bits)
        firstWord |= header.PacketSizeWords & 0xFFFFu;

        // Convert to big-endian
        var firstWordBytes = BitConverter.GetBytes(firstWord);
        // VITA-49 words go on the wire big-endian.
        if (BitConverter.IsLittleEndian)
            Array.Reverse(firstWordBytes);
        Array.Copy(firstWordBytes, 0, bytes, 0, 4);

        // Stream ID (4 bytes)
        if (header.StreamId != null)
        {
            var streamIdBytes = BitConverter.GetBytes((uint)header.StreamId);
            if (BitConverter.IsLittleEndian)
                Array.Reverse(streamIdBytes);
            Array.Copy(streamIdBytes, 0, bytes, 4, 4);
        }

             // Class ID (8 bytes)
        if (header.ClassId != null)
        {
            var classIdBytes = BitConverter.GetBytes((long)header.ClassId);
            if (BitConverter.IsLittleEndian)
                Array.Reverse(classIdBytes);
            Array.Copy(classIdBytes, 0, bytes, 8, 8);
        }

        return bytes;
    }

    private static void CalculateVitaExtensionHeader(byte[] packet)
    {
        var numWordsInArray = packet.Length / 4;

        var metricsHeaderLenthInWords = 4;
        var metricPairStartIndex = 4;
        var metricListLength = numWordsInArray - metricsHeaderLenthInWords;
        var metricListEndIndex = metricListLength;

        for (var i = 0; i < numWordsInArray; i++)
        {
            var value32Bit = (uint)IPAddress.NetworkToHostOrder(BitConverter.ToInt32(packet, i * 4));

            if (i >= metricPairStartIndex)
            {
                var metricPairIndex = i - metricPairStartIndex;
                var meterNumberValue = (ushort)((value32Bit >> 16) & 0xFFFF);
                var meterValue = (ushort)((value32Bit) & 0xFFFF);
            }
        }
    }

    #endregion
}
