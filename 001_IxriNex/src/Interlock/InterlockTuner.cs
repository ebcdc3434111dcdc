using la;
using IxriNex.Common;
using IxriNex.Helpers;
using IxriNex.RADIO;

namespace IxriNex.Interlock;

/// <summary>
/// Tuner interlock: defines the tuner meters and registers them with the radio.
/// </summary>
public class InterlockTuner : InterlockBase
{
    // Fields
    private readonly string _interlockName;
    private readonly string _className;
    private RadioClient _myRadio;
    private readonly InterlockAmp _ampInterlock;
    private const int MeterRegistrationTimeoutSeconds = 60;
    private readonly TaskCompletionSource<bool> _meterRegistrationCompleted = new();
    public Task<bool> MeterRegistrationCompleted => _meterRegistrationCompleted.Task;

    //delay constants
    private const int METER_SEND_DELAY_MS = 1000;

    /// <summary>
    /// Initializes the tuner interlock and watches the meter registry for completed registrations.
    /// </summary>
    public InterlockTuner(string whoAmI, RadioClient radioClient, CancellationToken emuToken, InterlockAmp? ampInterlock = null) : base(whoAmI, radioClient, emuToken)
    {
        _interlockName = whoAmI;
        _myRadio = radioClient;
        _className = GetType().Name;
        // The null-forgiving operator only silences the warning; the field can still hold null,
        // which is why the wait in RegisterWithRadio checks it first.
        _ampInterlock = ampInterlock!;  // null means "no Amp Interlock registered"
        MeterDictionaryUpdated += OnMeterDictionaryUpdated;
    }

    private void OnMeterDictionaryUpdated(object? sender, EventArgs args)
    {
        // Completes only when exactly two meters carry this interlock's alias and both are
        // registered; a missing or extra entry keeps it waiting.
        var ownMeters = MeterRegistry.Count(e => e.Value.InterlockAlias == _interlockName);
        var ownRegistered = MeterRegistry.Count(e => e.Value.InterlockAlias == _interlockName && e.Value.IsRegistered);
        if (ownMeters == 2 && ownRegistered == 2)
        {
            // The watcher task in RegisterWithRadio may also set the result; whichever comes first
            // wins and later TrySetResult calls are ignored.
            _meterRegistrationCompleted.TrySetResult(true);
            OnMeterListChanged();
            // Unsubscribe after firing to prevent unbounded delegate accumulation.
            MeterDictionaryUpdated -= OnMeterDictionaryUpdated;
        }
    }

    /// <summary>
    /// Defines the tuner meters.
    /// </summary>
    protected override void BuildMeterDefinitions()
    {
        // TryAdd keeps an existing entry with the same alias, so a repeat build leaves its
        // registration state untouched.
        _meterRegistry.TryAdd(pf.fH(), new MeterDefinition
        {
            MeterAlias = pf.fH(),
            InterlockAlias = pf.ak(),
            SequenceKey = 0,
            MeterNumber = 0,
            MeterName = pf.hX(),
            MeterType = pf.aJ(),
            MinValue = 30,
            MaxValue = 63.01,
            Units = pf.Ei()
        });
        // SequenceKey stays 0 until RegisterWithRadio stores the request's sequence number in it.
        _meterRegistry.TryAdd(pf.fI(), new MeterDefinition
        {
            MeterAlias = pf.fI(),
            InterlockAlias = pf.ak(),
            SequenceKey = 0,
            MeterNumber = 0,
            MeterName = pf.hx(),
            MeterType = pf.aJ(),
            MinValue = 0.35,
            MaxValue = 60,
            Units = pf.EJ()
        });
    }

    /// <summary>
    /// Registers the meters with the radio.
    /// </summary>
    public override async Task RegisterWithRadio(string _ipEmuAddress, CancellationToken ct = default)
    {
        // Amp Interlock meters must appear before Tuner meters in the registry.
        // The timeout lets the Tuner proceed even if Amp registration stalls.
        // Skip the wait when _ampInterlock is null.
        if (_ampInterlock is not null)
        {
            // WhenAny never throws here: an amp result of false, the timeout or a cancelled delay
            // all simply let the tuner continue.
            await Task.WhenAny(_ampInterlock.MeterRegistrationCompleted, Task.Delay(TimeSpan.FromSeconds(30), ct));
        }

        try
        {
            string cmd1 = $"{la.pf.kD()}{_ipEmuAddress}{la.pf.kd()}{Settings.TgxlPort}{la.pf.kM()}{StringExtensions.QuoteIfNeeded(Settings.TunerSerialNumber)}{la.pf.km()}";
            SafeSendCtypeMsgToRadio4992(cmd1);
            SafeSendCtypeMsgToRadio4992(la.pf.kj());
            SafeSendCtypeMsgToRadio4992(la.pf.kN());

            // Register Tuner with radio only; Amp registers itself independently.
            if (Settings.FlexApiInterlockEnable)
            {
                string registerInterlock = $"{la.pf.kk()}{validAntennas}{la.pf.fl()}";
                registerInterlock += $"{la.pf.kn()}{StringExtensions.QuoteIfNeeded(Settings.TunerName)}{la.pf.fl()}";
                registerInterlock += $"{la.pf.kO()}{StringExtensions.QuoteIfNeeded(Settings.TunerSerialNumber)}";
                interlockCreatedSeq = SafeSendCtypeMsgToRadio4992(registerInterlock);
            }

            //request meter registrations one after another
            List<MeterDefinition> unregMeters = _meterRegistry.Values.Where(e => e.InterlockAlias == _interlockName && !e.IsRegistered).ToList();
            // Zero when every meter is already registered, in which case the watcher below
            // completes on its first check.
            int expectedRegistrations = unregMeters.Count;

            foreach (MeterDefinition meterUnreg in unregMeters)
            {
                ct.ThrowIfCancellationRequested();
                int reqNum = GetNextSeqNum();
                string reqMeter = $"{la.pf.kF()}{meterUnreg.MeterName}{la.pf.kf()}{meterUnreg.MeterType}" +
                                  $"{la.pf.kG()}{meterUnreg.MinValue}{la.pf.kg()}{meterUnreg.MaxValue}{la.pf.kH()}{meterUnreg.Units}";
                meterUnreg.SequenceKey = reqNum;
                meterUnreg.CommandSentAt = DateTime.UtcNow;
                RegisterCommandLifeCycle(reqNum, HandleRequestMeterBlockingReply, reqMeter);
                Logger.LogLudicrous(_className, $"{la.pf.kh()}{meterUnreg.MeterAlias}{la.pf.kI()}{reqNum}");

                // Spaces requests one second apart, so two meters take about two seconds;
                // cancellation here throws and lands in the catch below.
                await Task.Delay(METER_SEND_DELAY_MS, ct);
            }

            //fire and forget to check the success of every pending meter request on this interlock
            _ = Task.Run(async () =>
            {
                try
                {
                    var deadline = DateTime.UtcNow.AddSeconds(MeterRegistrationTimeoutSeconds);
                    // Polls every 50 ms for up to MeterRegistrationTimeoutSeconds (60 s), so at most
                    // about 1200 checks.
                    while (DateTime.UtcNow < deadline && !ct.IsCancellationRequested)
                    {
                        // Only the meters requested above count, not ones registered earlier.
                        int registered = unregMeters.Count(e => e.IsRegistered);
                        if (registered >= expectedRegistrations)
                        {
                            _meterRegistrationCompleted.TrySetResult(true);
                            break;
                        }
                        await Task.Delay(50, ct);
                    }
                    // Also reached after the break, where the result is already true and this call
                    // has no effect.
                    _meterRegistrationCompleted.TrySetResult(false); // timed out
                }
                catch (OperationCanceledException)
                {
                    Logger.LogLudicrous(_className, la.pf.LB());
                    _meterRegistrationCompleted.TrySetResult(false);
                }
                catch (Exception ex)
                {
                    Logger.LogError(_className, la.pf.La() + ex);
                    _meterRegistrationCompleted.TrySetResult(false);
                }
            }, ct);
        }
        // Catch OCE separately so cancellation during shutdown logs as a normal event
        // rather than as an error.
        catch (OperationCanceledException)
        {
            Logger.LogLudicrous(_className, la.pf.ko());
            _meterRegistrationCompleted.TrySetResult(false);
            return;
        }
        catch (Exception ex)
        {
            Logger.LogError(_className, la.pf.kP() + ex);
            _meterRegistrationCompleted.TrySetResult(false);
        }

        // A non-cancellation error above still reaches the keepalive; only cancellation skips it.
        if (ct.IsCancellationRequested)
        {
            return;
        }

        // Fire-and-forget PING to keep the TCP connection alive.
        if (Settings.PingKeepaliveEnable)
        {
            SafeSendCtypeMsgToRadio4992(la.pf.kl());
        }
    }
}
