using System.Collections.Concurrent;
using System.Globalization;
using System.Net.Sockets;
using IxriNex.AMP;
using IxriNex.Common;
using IxriNex.Controllers;
using IxriNex.Helpers;
using IxriNex.RADIO;

namespace IxriNex.Interlock;

/// <summary>
/// The radio side of one <see cref="RadioClient"/>: builds and sends the registration commands,
/// matches replies to the commands that wait for them, and turns the radio's status lines into
/// events (PTT, TX frequency, TX mode, radio info, amplifier status for the emulated servers).
/// The radio API's words (prefixes, separator, status objects and keys) are hidden strings read
/// through <see cref="AdvancedLookups"/>.
/// </summary>
public abstract class InterlockBase : IDisposable
{
    private const string LogName = nameof(InterlockBase);

    /// <summary>
    /// Meters of every interlock, keyed by meter alias and shared, so the amplifier and the tuner
    /// interlock fill one registry; each interlock works on the entries whose InterlockAlias is
    /// its own name.
    /// </summary>
    protected static readonly ConcurrentDictionary<string, MeterDefinition> _meterRegistry = new();

    /// <summary>
    /// The live list handed out with <see cref="MeterListChanged"/>: every registered meter, keyed
    /// by the radio's meter number, which is the key the VITA meter sender sends under.
    /// </summary>
    private static readonly ConcurrentDictionary<string, MeterListItem> _meterList = new();

    private readonly ConcurrentDictionary<int, ReplyHandler> _pendingReplies = new();
    private readonly Dictionary<string, string> _sliceModes = new();
    private readonly string _whoAmI;
    private readonly RadioClient _radioClient;
    private readonly CancellationToken _emuToken;
    private TcpClient? _tcpClient;
    private string _amplifierHandle = string.Empty;
    private uint _interlockHandle;
    private bool _isPtt;
    private bool _isTuning;
    private int _txFrequencyHz;
    private string? _txSlice;
    private string? _txMode;
    private string? _radioSerial;
    private string? _radioNickname;
    private string? _radioCallsign;

    /// <summary>
    /// Sequence number of the command that creates the interlock on the radio; its reply carries
    /// the interlock handle.
    /// </summary>
    protected int interlockCreatedSeq;

    protected InterlockBase(string whoAmI, RadioClient radioClient, CancellationToken emuToken)
    {
        _whoAmI = whoAmI;
        _radioClient = radioClient;
        _emuToken = emuToken;
    }

    public event EventHandler<MeterListChangedEventArgs>? MeterListChanged;
    public event EventHandler? MeterDictionaryUpdated;
    public event EventHandler<SendAmplifierCommandEventArgs>? SendAmplifierCatCommand;
    public event EventHandler<RadioPttChangedEventArgs>? RadioPttChanged;
    public event EventHandler<RadioTXFrequencyChangeEventArgs>? RadioTransmitFrequencyChanged;
    public event EventHandler<RadioTXModeChangeEventArgs>? RadioTransmitModeChanged;
    public event EventHandler<BridgeInjectToParserEventArgs>? BridgeInjectToParser;
    public event EventHandler<BridgeSendInterlockStateToRadioViaServerEventArgs>? SendInterlockStateToRadioViaServer;
    public event EventHandler<RadioInfoReceivedEventArgs>? RadioInfoReceived;

    public IReadOnlyDictionary<string, MeterDefinition> MeterRegistry => _meterRegistry;

    /// <summary>
    /// The handle the radio gave this connection; empty until its line arrives.
    /// </summary>
    public string GetAmplifierHandleString => _amplifierHandle;

    /// <summary>
    /// Antennas offered when the interlock is created, read from the settings at each use.
    /// </summary>
    protected string validAntennas => Settings.ValidAntennas;

    /// <summary>
    /// Adds this interlock's meters to <see cref="_meterRegistry"/>, keeping entries that exist.
    /// </summary>
    protected abstract void BuildMeterDefinitions();

    /// <summary>
    /// Registers the interlock and its meters with the radio; called once per connection, before
    /// the client reads the radio's replies.
    /// </summary>
    public abstract Task RegisterWithRadio(string _ipEmuAddress, CancellationToken ct = default);

    /// <summary>
    /// Starts a new connection: forgets the last one's state and adds the meter definitions.
    /// </summary>
    public void Initialize(TcpClient tcpClient)
    {
        ResetConnectionState();
        _tcpClient = tcpClient;
        BuildMeterDefinitions();
    }

    /// <summary>
    /// Forgets what belonged to the lost connection (handles, waiting replies, PTT, TX state).
    /// Registered meters are kept: registration sends only unregistered ones again.
    /// </summary>
    public void ResetConnectionState()
    {
        _tcpClient = null;
        _amplifierHandle = string.Empty;
        _interlockHandle = 0;
        interlockCreatedSeq = 0;
        _pendingReplies.Clear();
        _isPtt = false;
        _isTuning = false;
        _txFrequencyHz = 0;
        _txSlice = null;
        _txMode = null;
        _sliceModes.Clear();
    }

    /// <summary>
    /// The interlock handle from the reply to the interlock's create command; 0 until then.
    /// </summary>
    public uint GetInterlockHandle() => _interlockHandle;

    public int GetNextSeqNum() => _radioClient.GetNextSeqNum();

    /// <summary>
    /// Sends a command with the next sequence number; returns that number, or 0 when nothing was
    /// sent (no connection, or the send failed).
    /// </summary>
    public int SafeSendCtypeMsgToRadio4992(string message)
    {
        if (_tcpClient?.Connected != true)
            return 0;

        try
        {
            return _radioClient.SendCommandToRadioWithPrefix(GetNextSeqNum(), message);
        }
        catch (Exception ex)
        {
            Logger.LogError(LogName, $"{_whoAmI}: send failed: {ex.Message}");
            return 0;
        }
    }

    /// <summary>
    /// Sends a command under the given sequence number and calls the handler once with its reply.
    /// A command that could not be sent waits for nothing.
    /// </summary>
    protected void RegisterCommandLifeCycle(int seq, ReplyHandler handler, string command)
    {
        _pendingReplies[seq] = handler;
        if (_tcpClient?.Connected != true || _radioClient.SendCommandToRadioWithPrefix(seq, command) == 0)
            _pendingReplies.TryRemove(seq, out _);
    }

    /// <summary>
    /// Reply to a meter's create command: a zero response value carries the radio's meter number.
    /// </summary>
    protected void HandleRequestMeterBlockingReply(int seq, uint resp_val, string s)
    {
        var meter = _meterRegistry.Values.FirstOrDefault(m => m.SequenceKey == seq);
        if (meter == null)
            return;

        meter.ResponseReceivedAt = DateTime.UtcNow;
        if (resp_val != 0 || !StringHelper.TryParseInteger(s, out var meterNumber) || meterNumber < 1)
        {
            Logger.LogError(LogName, $"{_whoAmI}: meter {meter.MeterAlias} not registered, response {resp_val:X} {s}");
            return;
        }

        meter.MeterNumber = meterNumber;
        Logger.LogVerbose(LogName, $"{_whoAmI}: meter {meter.MeterAlias} registered as {meterNumber}");
        MeterDictionaryUpdated?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Publishes the registered meters: number, name, source type, range and units. Units come
    /// from the unit strings the meter definitions use: power in dBm, return loss in dB,
    /// temperature in degrees C, the three units the VITA meter sender encodes.
    /// </summary>
    protected void OnMeterListChanged()
    {
        _meterList.Clear();
        foreach (var meter in _meterRegistry.Values.Where(m => m.IsRegistered))
        {
            var id = meter.MeterNumber.ToString(CultureInfo.InvariantCulture);
            _meterList[id] = new MeterListItem
            {
                MeterId = id,
                Src = meter.MeterType,
                Name = meter.MeterName,
                Desc = meter.MeterAlias,
                Low = meter.MinValue,
                High = meter.MaxValue,
                Units = meter.Units == la.pf.Ei() ? MeterUnits.Dbm
                    : meter.Units == la.pf.EJ() ? MeterUnits.Db
                    : meter.Units == la.pf.Ej() ? MeterUnits.DegreesC
                    : MeterUnits.None,
            };
        }

        MeterListChanged?.Invoke(this, new MeterListChangedEventArgs(_meterList));
    }

    /// <summary>
    /// Asks the radio for its meter list and logs where it disagrees with this interlock's
    /// registered meters.
    /// </summary>
    public void RequestMeterListSanityCheck()
    {
        if (OwnMeters().Any(m => m.IsRegistered))
            RegisterCommandLifeCycle(GetNextSeqNum(), HandleMeterListReply, AdvancedLookups.s("MeterListCommand"));
    }

    private void HandleMeterListReply(int seq, uint resp_val, string s)
    {
        var registered = OwnMeters().Where(m => m.IsRegistered).ToList();
        if (resp_val != 0 || registered.Count == 0)
            return;

        var radioEntries = MeterListParser.ParseMeterListResponse(s, registered[0].MeterType).Values;
        foreach (var issue in MeterRegistrySanityChecker.Compare(registered, radioEntries, _interlockHandle))
            Logger.LogWarning(LogName, $"{_whoAmI}: {issue}");
    }

    private IEnumerable<MeterDefinition> OwnMeters() => _meterRegistry.Values.Where(m => m.InterlockAlias == _whoAmI);

    /// <summary>
    /// One line from the radio: a reply goes to the command waiting for it, a status line to the
    /// status events, the connection's handle line sets <see cref="GetAmplifierHandleString"/>.
    /// </summary>
    public void ParseResponseFromRadio(string line)
    {
        if (_emuToken.IsCancellationRequested || string.IsNullOrEmpty(line))
            return;

        if (TryStripPrefix(line, AdvancedLookups.s("Response Prefix"), out var rest))
            ParseReply(rest);
        else if (TryStripPrefix(line, AdvancedLookups.s("Status Prefix"), out rest))
            ParseStatus(rest);
        else if (TryStripPrefix(line, AdvancedLookups.s("Info Prefix"), out rest) && _amplifierHandle.Length == 0)
            _amplifierHandle = rest.Trim();
        else
            Logger.LogLudicrous(LogName, $"{_whoAmI}: not handled: {line}");
    }

    private static bool TryStripPrefix(string line, string prefix, out string rest)
    {
        rest = line.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ? line[prefix.Length..] : string.Empty;
        return rest.Length > 0;
    }

    /// <summary>
    /// Reply: sequence number, hexadecimal response value and message, split by the separator.
    /// </summary>
    private void ParseReply(string reply)
    {
        var parts = reply.Split(AdvancedLookups.s("Separator1"), 3);
        if (!StringHelper.TryParseInteger(parts[0], out var seq))
            return;

        uint.TryParse(parts.Length > 1 ? parts[1] : string.Empty, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var respVal);
        var message = parts.Length > 2 ? parts[2].Trim() : string.Empty;

        if (seq == interlockCreatedSeq && respVal == 0 && uint.TryParse(message, NumberStyles.Integer, CultureInfo.InvariantCulture, out var handle))
        {
            _interlockHandle = handle;
            Logger.LogVerbose(LogName, $"{_whoAmI}: interlock handle {handle}");
        }

        if (_pendingReplies.TryRemove(seq, out var handler))
            handler(seq, respVal, message);
    }

    /// <summary>
    /// Status: the handle of the client that caused it, the separator, then the object word, an
    /// optional id and key=value pairs.
    /// </summary>
    private void ParseStatus(string status)
    {
        var parts = status.Split(AdvancedLookups.s("Separator1"), 2);
        if (parts.Length < 2)
            return;

        var words = parts[1].Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0)
            return;

        var id = words.Length > 1 && !words[1].Contains('=') ? words[1] : string.Empty;
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var pair in words.Select(w => w.Split('=', 2)).Where(p => p.Length == 2))
            values[pair[0]] = pair[1];

        var statusObject = words[0];
        if (Is(statusObject, "InterlockStatusObject"))
            OnInterlockStatus(values);
        else if (Is(statusObject, "TransmitStatusObject"))
            _isTuning = values.TryGetValue(AdvancedLookups.s("TransmitTuneKey"), out var tune) ? tune == "1" : _isTuning;
        else if (Is(statusObject, "SliceStatusObject"))
            OnSliceStatus(id, values);
        else if (Is(statusObject, "RadioStatusObject"))
            OnRadioStatus(values);
        else if (Is(statusObject, "AmplifierStatusObject"))
            OnAmplifierStatus(values);
    }

    private static bool Is(string word, string key) => string.Equals(word, AdvancedLookups.s(key), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Interlock state (transmitting or not) gives PTT and keys or unkeys the amplifier; the TX
    /// frequency comes in MHz.
    /// </summary>
    private void OnInterlockStatus(Dictionary<string, string> values)
    {
        if (values.TryGetValue(AdvancedLookups.s("InterlockStateKey"), out var state))
        {
            var isPtt = Is(state, "InterlockStateTransmitting");
            if (isPtt != _isPtt)
            {
                _isPtt = isPtt;
                RadioPttChanged?.Invoke(this, new RadioPttChangedEventArgs(isPtt));
                var command = !isPtt ? AmpCommand.RX : _isTuning ? AmpCommand.TXforTuneCarrier : AmpCommand.TX;
                SendAmplifierCatCommand?.Invoke(this, new SendAmplifierCommandEventArgs(command));
            }
        }

        if (values.TryGetValue(AdvancedLookups.s("InterlockTxFrequencyKey"), out var mhz)
            && StringHelper.TryParseDouble(mhz, out var frequencyMhz))
        {
            var hz = (int)Math.Round(frequencyMhz * 1_000_000);
            if (hz != _txFrequencyHz)
            {
                _txFrequencyHz = hz;
                RadioTransmitFrequencyChanged?.Invoke(this, new RadioTXFrequencyChangeEventArgs(hz));
            }
        }
    }

    /// <summary>
    /// The mode of the slice that transmits; slices report their mode and TX flag separately.
    /// </summary>
    private void OnSliceStatus(string slice, Dictionary<string, string> values)
    {
        if (values.TryGetValue(AdvancedLookups.s("SliceTxKey"), out var tx) && tx == "1")
            _txSlice = slice;
        if (values.TryGetValue(AdvancedLookups.s("SliceModeKey"), out var mode))
            _sliceModes[slice] = mode;

        if (slice == _txSlice && _sliceModes.TryGetValue(slice, out mode) && mode != _txMode)
        {
            _txMode = mode;
            RadioTransmitModeChanged?.Invoke(this, new RadioTXModeChangeEventArgs(mode));
        }
    }

    private void OnRadioStatus(Dictionary<string, string> values)
    {
        var known = values.TryGetValue(AdvancedLookups.s("RadioSerialKey"), out var serial);
        known |= values.TryGetValue(AdvancedLookups.s("RadioNicknameKey"), out var nickname);
        known |= values.TryGetValue(AdvancedLookups.s("RadioCallsignKey"), out var callsign);
        if (!known)
            return;

        _radioSerial = serial ?? _radioSerial;
        _radioNickname = nickname ?? _radioNickname;
        _radioCallsign = callsign ?? _radioCallsign;
        RadioInfoReceived?.Invoke(this, new RadioInfoReceivedEventArgs(_radioSerial, _radioNickname, _radioCallsign));
    }

    /// <summary>
    /// What the radio sets on its amplifier record goes to the emulated server's parser, and an
    /// operate change is sent back to the radio through that server.
    /// </summary>
    private void OnAmplifierStatus(Dictionary<string, string> values)
    {
        var who = _whoAmI == AdvancedLookups.s("Tuner Handle") ? WhoAmI.TUNER : WhoAmI.AMP;
        var data = new BridgeInjectData
        {
            CommandData = string.Join(' ', values.Select(v => $"{v.Key}={v.Value}")),
            WhoReceivedIt = who.ToString(),
        };
        BridgeInjectToParser?.Invoke(this, new BridgeInjectToParserEventArgs(data));

        if (values.TryGetValue(AdvancedLookups.s("AmplifierOperateKey"), out var operate))
        {
            var state = operate == "1" ? AmpOperateState.Operate : AmpOperateState.Standby;
            SendInterlockStateToRadioViaServer?.Invoke(this, new BridgeSendInterlockStateToRadioViaServerEventArgs(state, who));
        }
    }

    /// <summary>
    /// Takes this interlock's meters out of the shared registry and meter list, so the next
    /// interlock under the same name registers them anew.
    /// </summary>
    public void Dispose()
    {
        ResetConnectionState();
        foreach (var meter in OwnMeters().ToList())
        {
            _meterRegistry.TryRemove(meter.MeterAlias, out _);
            _meterList.TryRemove(meter.MeterNumber.ToString(CultureInfo.InvariantCulture), out _);
        }

        GC.SuppressFinalize(this);
    }
}
