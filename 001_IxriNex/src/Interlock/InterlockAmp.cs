/*
 * Registers an amplifier interlock and its three meters with the radio, then reports through a
 * one-shot task whether those meters came back registered. BuildMeterDefinitions fills the shared
 * meter registry. RegisterWithRadio sends an opening message and one request per pending meter,
 * spaced a second apart, then starts a background poll and goes on to send the remaining setup
 * commands without waiting. Both the poll and the dictionary-updated handler read the meters'
 * IsRegistered flags, which are set outside this class, and either can complete
 * MeterRegistrationCompleted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using IxriNex.Common;
using IxriNex.RADIO;

namespace IxriNex.Interlock
{
    public class InterlockAmp : InterlockBase
    {
        private readonly string _whoAmI;

        private readonly string _className;

        private RadioClient _radioClient;

        /// <summary>
        /// Set through TrySetResult from the dictionary handler, the poll loop and the catch
        /// blocks, so the first result wins and later calls are ignored. Its waiters (the amplifier's
        /// client loop, which then stays in its read loop, and the tuner interlock) run on their own
        /// threads, so one cannot keep the other from resuming.
        /// </summary>
        private readonly TaskCompletionSource<bool> _meterRegistrationCompleted = new(TaskCreationOptions.RunContinuationsAsynchronously);

        /// <summary>
        /// Deadline for the background poll, counted from when the poll starts, which is after all
        /// meter requests and their spacing delays.
        /// </summary>
        private const int MeterRegistrationTimeoutSeconds = 60;

        /// <summary>
        /// Pause after each meter request; with three pending meters the requests take about three
        /// seconds before the poll begins.
        /// </summary>
        private const int MeterCommandDelayMs = 1000;

        public Task<bool> MeterRegistrationCompleted
        {
            get { return _meterRegistrationCompleted.Task; }
        }

        public InterlockAmp(string whoAmI, RadioClient radioClient, CancellationToken emuToken) : base(whoAmI, radioClient, emuToken)
        {
            _whoAmI = whoAmI;
            _radioClient = radioClient;
            // Uses the runtime type name, so a subclass logs under its own name.
            _className = GetType().Name;
            // The handler removes itself after the first complete set, so this subscription raises
            // the meter-list change at most once per instance.
            MeterDictionaryUpdated += OnMeterDictionaryUpdated;
        }

        protected override void BuildMeterDefinitions()
        {
            // TryAdd leaves an entry with the same alias untouched, so calling this again does not
            // reset SequenceKey or registration state. Each entry starts with SequenceKey 0;
            // RegisterWithRadio assigns the real one.
            _meterRegistry.TryAdd(la.pf.fh(), new MeterDefinition
            {
                MeterAlias = la.pf.fh(), InterlockAlias = la.pf.aJ(), SequenceKey = 0, MeterNumber = 0, MeterName = la.pf.hX(), MeterType = la.pf.aJ(), MinValue = 30.0, MaxValue = 63.0, Units = la.pf.Ei()
            });
            _meterRegistry.TryAdd(la.pf.fi(), new MeterDefinition
            {
                MeterAlias = la.pf.fi(), InterlockAlias = la.pf.aJ(), SequenceKey = 0, MeterNumber = 0, MeterName = la.pf.hx(), MeterType = la.pf.aJ(), MinValue = 0.3, MaxValue = 60.0, Units = la.pf.EJ()
            });
            _meterRegistry.TryAdd(la.pf.fJ(), new MeterDefinition
            {
                MeterAlias = la.pf.fJ(), InterlockAlias = la.pf.aJ(), SequenceKey = 0, MeterNumber = 0, MeterName = la.pf.hY(), MeterType = la.pf.aJ(), MinValue = 20.0, MaxValue = 100.0, Units = la.pf.Ej()
            });
        }

        private void OnMeterDictionaryUpdated(object? sender, EventArgs e)
        {
            // Both counts scan the whole registry on every update. The fixed 3 corresponds to the
            // three definitions built above; with any other number of own meters this path never
            // fires.
            int ownMeters = MeterRegistry.Count(IsOwnMeter);
            int ownRegistered = MeterRegistry.Count(IsOwnRegisteredMeter);
            if (ownMeters == 3 && ownRegistered == 3)
            {
                _meterRegistrationCompleted.TrySetResult(result: true);
                OnMeterListChanged();
                MeterDictionaryUpdated -= OnMeterDictionaryUpdated;
            }
        }

        public override async Task RegisterWithRadio(string _ipEmuAddress, CancellationToken ct = default)
        {
            // The opening message carries the emulator address, the amplifier port and the quoted
            // serial number, and goes out before any meter request.
            base.SafeSendCtypeMsgToRadio4992($"{la.pf.kD()}{_ipEmuAddress}{la.pf.kd()}{Settings.PgxlPort}{la.pf.kE()}{StringExtensions.QuoteIfNeeded(Settings.AmpSerialNumber)}{la.pf.ke()}");
            try
            {
                // Snapshot of meters still unregistered, also ones refused or left unanswered on
                // an earlier link; meters already registered are not sent again. If none are
                // left, expected is 0 and the poll below reports true on its first check.
                List<MeterDefinition> unregisteredMeters = _meterRegistry.Values.Where((MeterDefinition e) => e.InterlockAlias == _whoAmI && !e.IsRegistered).ToList();
                int expected = unregisteredMeters.Count;
                foreach (MeterDefinition meter in unregisteredMeters)
                {
                    // Cancellation is checked before each request, and it can also interrupt the
                    // delay. Either case lands in the OperationCanceledException catch below,
                    // which completes the task with false and returns without sending the setup
                    // commands.
                    ct.ThrowIfCancellationRequested();
                    int seq = GetNextSeqNum();
                    string command = $"{la.pf.kF()}{meter.MeterName}{la.pf.kf()}{meter.MeterType}{la.pf.kG()}{meter.MinValue}{la.pf.kg()}{meter.MaxValue}{la.pf.kH()}{meter.Units}";
                    // Stamped before the lifecycle is registered under the same seq, so the meter
                    // carries the sequence number its request goes out under.
                    meter.SequenceKey = seq;
                    meter.CommandSentAt = DateTime.UtcNow;
                    base.RegisterCommandLifeCycle(seq, new ReplyHandler(base.HandleRequestMeterBlockingReply), command);
                    Logger.LogLudicrous(_className, $"{la.pf.kh()}{meter.MeterAlias}{la.pf.kI()}{seq}");
                    await Task.Delay(MeterCommandDelayMs, ct);
                }
                // The poll is not awaited; RegisterWithRadio proceeds at once to the setup
                // commands below. With a 60 s deadline and a 50 ms step, the loop checks roughly
                // 1200 times at most. If two of three meters register, registered stays 2 < 3 and
                // the deadline completes the task with false.
                Task.Run(async () =>
                {
                    try
                    {
                        DateTime deadline = DateTime.UtcNow.AddSeconds(MeterRegistrationTimeoutSeconds);
                        while (DateTime.UtcNow < deadline && !ct.IsCancellationRequested)
                        {
                            // Counts only the meters requested above, so meters registered
                            // earlier cannot complete the wait for the ones still pending.
                            int registered = unregisteredMeters.Count((e) => e.IsRegistered);
                            if (registered >= expected)
                            {
                                _meterRegistrationCompleted.TrySetResult(result: true);
                                return;
                            }
                            await Task.Delay(50, ct);
                        }
                        _meterRegistrationCompleted.TrySetResult(result: false);
                    }
                    catch (OperationCanceledException)
                    {
                        Logger.LogLudicrous(_className, la.pf.LA());
                        _meterRegistrationCompleted.TrySetResult(result: false);
                    }
                    catch (Exception ex)
                    {
                        Logger.LogError(_className, $"{la.pf.La()}{ex}");
                        _meterRegistrationCompleted.TrySetResult(result: false);
                    }
                }, ct);
            }
            catch (OperationCanceledException)
            {
                Logger.LogLudicrous(_className, la.pf.ki());
                _meterRegistrationCompleted.TrySetResult(result: false);
                return;
            }
            catch (Exception ex)
            {
                Logger.LogError(_className, $"{la.pf.kJ()}{ex}");
                _meterRegistrationCompleted.TrySetResult(result: false);
            }
            // Reached after the poll is started or after a non-cancellation error; in the error
            // case the setup commands are still sent.
            if (ct.IsCancellationRequested)
                return;
            
            base.SafeSendCtypeMsgToRadio4992(la.pf.kj());
            base.SafeSendCtypeMsgToRadio4992(la.pf.kK());
            // The sequence number returned for this command is kept in interlockCreatedSeq, unlike
            // the other sends here, whose results are discarded.
            if (Settings.FlexApiInterlockEnable)
                interlockCreatedSeq = SafeSendCtypeMsgToRadio4992($"{la.pf.kk()}{validAntennas}{la.pf.kL()}{StringExtensions.QuoteIfNeeded(Settings.AmplifierName)}{la.pf.r()}{StringExtensions.QuoteIfNeeded(Settings.AmpSerialNumber)}");
            if (Settings.PingKeepaliveEnable)
                base.SafeSendCtypeMsgToRadio4992(la.pf.kl());
            return;
        }

        /// <summary>
        /// Selects registry entries whose interlock alias equals this instance's name;
        /// OnMeterDictionaryUpdated counts them with it.
        /// </summary>
        private bool IsOwnMeter(KeyValuePair<string, MeterDefinition> e)
        {
            return e.Value.InterlockAlias == _whoAmI;
        }

        /// <summary>
        /// Same alias filter as IsOwnMeter, narrowed to entries already marked registered.
        /// </summary>
        private bool IsOwnRegisteredMeter(KeyValuePair<string, MeterDefinition> e)
        {
            return e.Value.InterlockAlias == _whoAmI && e.Value.IsRegistered;
        }
    }
}
