/*
 * Keeps a TCP connection to the radio for one named role and runs a background loop that connects,
 * registers the interlock, reads text lines and passes allowed ones to the interlock parser. After
 * three failed passes in a row the loop stops. Start builds the client, timers and token
 * registration, subscribes to interlock events and launches the loop. Stop waits for the loop,
 * unsubscribes and disposes everything. Outgoing text is framed by SendCommandToRadioWithPrefix
 * and written by SendToRadio only while isConnected is set. The loop, the timer callbacks and
 * callers' threads all share isRunning, isConnected, tcpClient and networkStream.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using IxriNex.Helpers;
using IxriNex.AMP;
using IxriNex.Common;
using IxriNex.Interlock;
using IxriNex.Plugins;
using IxriNex.RADIO;

namespace IxriNex.RADIO;

/// <summary>
///     Manages the client communication with the radio device.
///     Handles connecting, sending ping messages, reconnecting, and
///     sending/receiving arbitrary commands. Uses SeqNum to track commands
///     and responses.
/// </summary>
public class RadioClient : DisposableBase
{
    /// <summary>
    /// Static, so every RadioClient instance draws numbers from one counter. Starting at 100 makes
    /// the first GetNextSeqNum return 101.
    /// </summary>
    private static int seqNum = 100;

    // Operational flags that are expected to be updated by other threads.
    private readonly CancellationToken emuToken;
    /// <summary>
    /// Compared with the tuner and bridge handle lookups to choose the interlock type and the
    /// bridge-only event subscriptions. It is also appended to the log category.
    /// </summary>
    private readonly string whoAmI;
    /// <summary>
    /// Replaced for each connection attempt. The loop's finally block closes, disposes and nulls
    /// it, and the next pass creates a new one.
    /// </summary>
    private TcpClient tcpClient;
    private NetworkStream networkStream;
    private System.Timers.Timer pingTimer; // Heartbeat ping timer
    private System.Timers.Timer meterTimer; // Meter resend timer
    private CancellationTokenRegistration tokenRegistration;
    private Task clientLoopTask;
    /// <summary>
    /// Cleared by Stop, by both disconnect methods and by the loop when it gives up. The loop and
    /// Start both read it.
    /// </summary>
    private bool isRunning; // user intends to run
    /// <summary>
    /// Set only after ConnectAsync succeeds and cleared on any failure. The send path and both
    /// timer callbacks check it before touching the stream.
    /// </summary>
    private bool isConnected; // connected (socket healthy)
    private bool verbose;
    private bool suppressNextToast;
    private int intPort;
    /// <summary>
    /// Counts sends attempted while not connected. Only the first two in a streak are logged, and a
    /// successful write resets it to zero.
    /// </summary>
    private int sendFailureCount; // For backoff
    private string strIpAddress;
    // SeqNum range constants
    private const int SEQNUM_MIN = 100;
    /// <summary>
    /// Sequence numbers stay within 100..999. GetNextSeqNum wraps from 999 back to 100.
    /// </summary>
    private const int SEQNUM_MAX = 999;
    /// <summary>
    /// Milliseconds between pings to the radio
    /// </summary>
    private const int PING_INTERVAL_MS = 3 * 1000;
    /// <summary>
    /// Milliseconds between meter list keep-alive checks
    /// </summary>
    private const int METER_INTERVAL_MS = 10 * 60 * 1000;
    /// <summary>
    /// Sent through the numbered command path by SendTuneCarrierCommandToRadio, so each carries a
    /// fresh sequence number.
    /// </summary>
    private const string TUNE_ON_COMMAND = "transmit tune on";
    private const string TUNE_OFF_COMMAND = "transmit tune off";
    /// <summary>
    /// Milliseconds betweeen reconnection attempts
    /// </summary>
    private const int RECONNECT_DELAY_MS = 10 * 1000;
    /// <summary>
    /// Number of failed attempts before reconnecting is given up
    /// </summary>
    private const int RETRY_LIMIT = 3;
    /// <summary>
    /// Counts consecutive loop passes that ended without a new connection. It is reset to zero on
    /// every successful connect and compared with RETRY_LIMIT.
    /// </summary>
    private int connectFailureCount;

    /// Guards against processing amp data after Disconnect is initiated
    private volatile bool isDisconnecting;
    /// <summary>
    /// Chosen once in the constructor, then disposed and nulled by Stop. Every method that uses it
    /// checks it for null first.
    /// </summary>
    private InterlockBase interlock;
    /// <summary>
    /// The previous state passed to SendAmpOperateStatus. A toast is sent only when stage 1 sees
    /// the state flip relative to this value.
    /// </summary>
    private AmpOperateState lastOperateState;
    // Event subscriptions
    private EventHandler<RadioTXFrequencyChangeEventArgs> txFrequencyHandler;
    private EventHandler<RadioTXModeChangeEventArgs> txModeHandler;
    private EventHandler<SendAmplifierCommandEventArgs> ampCommandHandler;
    private EventHandler<RadioInfoReceivedEventArgs> radioInfoHandler;
    private EventHandler<RadioPttChangedEventArgs> pttHandler;
    /// <summary>
    /// When positive, it delays the first ping timer start and also lengthens the first meter timer
    /// interval by four times its value.
    /// </summary>
    private readonly int pingTimerStartDelayMs;

    /// <summary>
    /// The continuation that starts the ping timer late. It is cancelled through pingStartDelayCts
    /// on Start or Stop.
    /// </summary>
    private Task pingStartDelayTask;
    private CancellationTokenSource pingStartDelayCts;
    /// <summary>
    /// Held by the loop's finally block while it tears down the current socket and stream.
    /// </summary>
    private readonly object cleanupLock = new();
    /// <summary>
    /// Completed at most once, by the first connection that reaches registration, because
    /// TrySetResult ignores later calls.
    /// </summary>
    private readonly TaskCompletionSource<bool> registrationCompletion = new();
    /// <summary>
    /// Log category for this instance. The constructor appends a separator and whoAmI.
    /// </summary>
    private readonly string theChatter = AdvancedLookups.s("Radio Client Chatter");

    public RadioClient(string whoAmI, CancellationToken emuToken, int pingTimerStartDelayMs = 0,
        InterlockAmp ampInterlockForCoordination = null)
    {
        this.whoAmI = whoAmI;
        theChatter = theChatter + AdvancedLookups.s("Chatter Separator") + this.whoAmI;
        this.emuToken = emuToken;
        this.pingTimerStartDelayMs = pingTimerStartDelayMs;
        isRunning = false;
        isConnected = false;

        // The tuner role gets a tuner interlock that is also given the amp interlock for
        // coordination. Every other role gets an amp interlock, and the coordination argument is
        // not used.
        if (this.whoAmI == AdvancedLookups.s("Tuner Handle"))
        {
            interlock = new InterlockTuner(whoAmI, this, this.emuToken, ampInterlockForCoordination);
            return;
        }

        interlock = new InterlockAmp(whoAmI, this, this.emuToken);
    }

    public InterlockBase Interlock => interlock;

    /// <summary>
    ///     False once the client was stopped or gave up reconnecting.
    /// </summary>
    public bool IsRunning => isRunning;

    /// <summary>
    /// Completes after the first registration attempt. The result is true only if meter
    /// registration reported success within five seconds.
    /// </summary>
    public Task RegistrationCompleted => registrationCompletion.Task;

    public bool Verbose
    {
        get => verbose;
        set => verbose = value;
    }

    public event EventHandler<MeterListChangedEventArgs> MeterListChanged;
    public event EventHandler<EmuAmpDataReceivedEventArgs> DataReceived;
    public event EventHandler<ConnectionStatusChangedEventArgs> RadioConnectionStatusChanged;
    public event EventHandler<RadioTXFrequencyChangeEventArgs> RadioTXFrequencyChanged;
    public event EventHandler<RadioTXModeChangeEventArgs> RadioTXModeChanged;
    public event EventHandler<SendAmplifierCommandEventArgs> SendAmplifierCatCommand;
    public event EventHandler<BridgeInjectToParserEventArgs> BridgeInjectToParser;
    public event EventHandler<BridgeSendInterlockStateToRadioViaServerEventArgs> SendToRadioViaServer;
    public event EventHandler<RadioInfoReceivedEventArgs> RadioInfoReceived;
    public event EventHandler<RadioPttChangedEventArgs> RadioPttChanged;

    /// <summary>
    /// Re-raises the interlock's meter list event with this client as sender.
    /// </summary>
    private void OnInterlockMeterListChanged(object sender, MeterListChangedEventArgs e)
    {
        MeterListChanged?.Invoke(this, e);
    }

    protected virtual void OnDataReceived(EmuAmpDataReceivedEventArgs e)
    {
        DataReceived?.Invoke(this, e);
    }

    protected virtual void RaiseRadioConnectionStatusChanged(ConnectionStatus status,
        SourceOfStatusData sourceOfStatusData)
    {
        // Once PrepareForDisconnect or Stop has set isDisconnecting, Disconnected notifications
        // from the ending loop are logged and dropped. Connected notifications still go out.
        if (isDisconnecting && status == ConnectionStatus.Disconnected)
        {
            Logger.LogLudicrous(theChatter, AdvancedLookups.s("Disconnect Status Suppressed During Shutdown"));
            return;
        }

        var args = new ConnectionStatusChangedEventArgs(status, sourceOfStatusData);
        RadioConnectionStatusChanged?.Invoke(this, args);
    }

    protected virtual void OnBridgeInjectToParser(BridgeInjectToParserEventArgs args)
    {
        BridgeInjectToParser?.Invoke(this, args);
    }

    protected virtual void OnSendToRadioViaServer(BridgeSendInterlockStateToRadioViaServerEventArgs args)
    {
        SendToRadioViaServer?.Invoke(this, args);
    }

    /// <summary>
    /// Arms or disarms the one-shot flag that SendToastMessageToRadio checks.
    /// </summary>
    public void SuppressNextToastMessage(bool value)
    {
        suppressNextToast = value;
    }

    /// <summary>
    /// With true, hooks every interlock event this client forwards and starts the timers. Start
    /// calls it only after creating pingTimer and meterTimer, so the timers exist when it runs.
    /// With false, it removes the same handlers using the delegates stored in the fields, then
    /// nulls those fields.
    /// </summary>
    private void SubscribeEvents(bool subscribe)
    {
        if (subscribe)
        {
            // Copied to a local before use. The block below reads the field directly.
            var currentInterlock = interlock;
            if (currentInterlock != null)
            {
                currentInterlock.MeterListChanged += OnInterlockMeterListChanged;
            }

            if (interlock != null)
            {
                ampCommandHandler = OnInterlockSendAmplifierCatCommand;
                interlock.SendAmplifierCatCommand += ampCommandHandler;
                pttHandler = OnInterlockRadioPttChanged;
                interlock.RadioPttChanged += pttHandler;
                txFrequencyHandler = OnInterlockRadioTransmitFrequencyChanged;
                interlock.RadioTransmitFrequencyChanged += txFrequencyHandler;
                txModeHandler = OnInterlockRadioTransmitModeChanged;
                interlock.RadioTransmitModeChanged += txModeHandler;

                // Only the bridge role forwards parser injection, state-to-server and radio info
                // events.
                if (whoAmI == AdvancedLookups.s("Bridge Handle"))
                {
                    interlock.BridgeInjectToParser += OnInterlockBridgeInjectToParser;
                    interlock.SendInterlockStateToRadioViaServer += OnInterlockSendToRadioViaServer;
                    radioInfoHandler = OnInterlockRadioInfoReceived;
                    interlock.RadioInfoReceived += radioInfoHandler;
                }
            }

            // The ping timer gets its handler and starts only when the keep-alive setting is on.
            // The meter timer below starts either way.
            if (Settings.PingKeepaliveEnable && pingTimer != null)
            {
                pingTimer.Elapsed += OnPingTimerElapsed;
                // For example, with a 2000 ms delay the timer starts about two seconds after
                // subscription, so the first ping goes out about five seconds in (2000 plus the
                // 3000 ms interval).
                if (pingTimerStartDelayMs > 0)
                {
                    pingStartDelayCts = new CancellationTokenSource();
                    var delayToken = pingStartDelayCts.Token;
                    pingStartDelayTask = Task.Delay(pingTimerStartDelayMs, delayToken).ContinueWith(_ =>
                    {
                        // Read into a local because Stop may null the field while the delayed
                        // continuation runs. The timer is started only if the delay was not
                        // cancelled and it is not already running.
                        var timer = pingTimer;
                        if (!delayToken.IsCancellationRequested && timer != null && !timer.Enabled)
                        {
                            timer.Start();
                        }
                    }, delayToken);
                }
                else
                {
                    pingTimer.Start();
                }
            }

            // The meter timer starts with no delay, but its first interval was already lengthened
            // in Start.
            if (meterTimer != null)
            {
                meterTimer.Elapsed += OnMeterTimerElapsed;
                meterTimer.Start();
            }

            return;
        }

        // The delegates stored during subscription are removed here, so the same instances come
        // off each interlock event.
        if (interlock != null)
        {
            interlock.MeterListChanged -= OnInterlockMeterListChanged;
            interlock.SendAmplifierCatCommand -= ampCommandHandler;
            ampCommandHandler = null;
            interlock.RadioPttChanged -= pttHandler;
            pttHandler = null;
            interlock.RadioTransmitFrequencyChanged -= txFrequencyHandler;
            txFrequencyHandler = null;
            interlock.RadioTransmitModeChanged -= txModeHandler;
            txModeHandler = null;

            if (whoAmI == AdvancedLookups.s("Bridge Handle"))
            {
                interlock.BridgeInjectToParser -= OnInterlockBridgeInjectToParser;
                interlock.SendInterlockStateToRadioViaServer -= OnInterlockSendToRadioViaServer;
                interlock.RadioInfoReceived -= radioInfoHandler;
                radioInfoHandler = null;
            }
        }

        // Only the Elapsed handlers are removed here. Stopping and disposing the timers is done by
        // Start or Stop.
        if (pingTimer != null)
        {
            pingTimer.Elapsed -= OnPingTimerElapsed;
        }

        if (meterTimer != null)
        {
            meterTimer.Elapsed -= OnMeterTimerElapsed;
        }
    }

    private void OnInterlockBridgeInjectToParser(object sender, BridgeInjectToParserEventArgs e)
    {
        OnBridgeInjectToParser(e);
    }

    private void OnInterlockSendToRadioViaServer(object sender, BridgeSendInterlockStateToRadioViaServerEventArgs e)
    {
        OnSendToRadioViaServer(e);
    }

    protected override void DisposeManaged()
    {
        base.DisposeManaged();
    }

    /// <summary>
    /// Increments the shared counter with a compare-and-swap retry loop. For example, 998 becomes
    /// 999, and 999 wraps to 100. The new value is returned, never the old one.
    /// </summary>
    public int GetNextSeqNum()
    {
        int current, updated;
        // CAS loop handles wrap-around atomically, preventing race where
        // another thread reads the wrapped value before our reset takes effect.
        do
        {
            current = seqNum;
            // A value at or above SEQNUM_MAX wraps to SEQNUM_MIN.
            updated = (current >= SEQNUM_MAX) ? SEQNUM_MIN : current + 1;
        }
        while (System.Threading.Interlocked.CompareExchange(ref seqNum, updated, current) != current);
        return updated;
    }

    /// <summary>
    /// CompareExchange with 0 and 0 is an atomic read. It writes only if the counter equals 0,
    /// which the 100..999 range never holds.
    /// </summary>
    public int PeekCurrentSeqNum()
    {
        return System.Threading.Interlocked.CompareExchange(ref seqNum, 0, 0);
    }

    /// <summary>
    /// Does nothing while already running. Otherwise it recreates the socket, timers and token
    /// registration, then starts the loop on the thread pool.
    /// </summary>
    public void Start(string ipAddress, int port)
    {
        if (isRunning)
        {
            return;
        }

        // A loop that gave up or was disconnected leaves its timers, token registration and
        // interlock subscriptions; they are released once the loop has ended, before new ones
        // are made.
        if (clientLoopTask != null)
        {
            // The wait is capped at five seconds, and any fault from the old loop is swallowed.
            try { clientLoopTask.Wait(TimeSpan.FromSeconds(5)); } catch { }
            SubscribeEvents(false);
            try { pingStartDelayCts?.Cancel(); } catch { }
            tokenRegistration.Dispose();
            pingTimer?.Dispose();
            meterTimer?.Dispose();
        }

        isRunning = true;
        strIpAddress = ipAddress;
        intPort = port;
        isConnected = false;
        // ClientLoop also creates a TcpClient when this is null, so each retry works on a new one.
        tcpClient = new TcpClient();
        pingTimer = new System.Timers.Timer { Interval = PING_INTERVAL_MS };
        // For example, with a 1000 ms ping delay the first meter tick comes at 600000 + 4000 =
        // 604000 ms. OnMeterTimerElapsed then resets the interval to 600000.
        meterTimer = new System.Timers.Timer { Interval = METER_INTERVAL_MS + pingTimerStartDelayMs * 4 }; // Fire a few seconds after the ping to limit collisions
        // Cancelling the emulator token runs DetachTimers, which stops both timers and removes
        // their handlers.
        tokenRegistration = emuToken.Register(DetachTimers);
        SubscribeEvents(true);
        // The loop runs on the emulator token, so cancelling it ends the connect attempt, the line
        // reads and the reconnect delay.
        clientLoopTask = Task.Run(RunClientLoop);
    }

    /// <summary>
    /// Stops pinging the radio, but leaves TCP intact.
    /// This will prevent the radio from overriding our
    /// parsing of displayed values. This will have little
    /// effect if the radio has been powered down.
    /// </summary>
    public void StopPinging()
    {
        // Only stops the timers. Their handlers stay attached, so the timers can be started again.
        pingTimer?.Stop();
        meterTimer?.Stop();
    }

    /// <summary>
    /// Call this BEFORE cancelling global token or calling Stop().
    /// Prevents race conditions during shutdown.
    /// </summary>
    public void PrepareForDisconnect()
    {
        // Set before shutdown so RaiseRadioConnectionStatusChanged drops the Disconnected reports
        // the closing loop would otherwise raise.
        isDisconnecting = true;
    }


    /// <summary>
    /// Clears isRunning and closes the stream and socket, which makes the loop's next read or
    /// socket check fail so it exits. It returns at once, and timers and subscriptions remain until
    /// Start or Stop releases them.
    /// </summary>
    public void DisconnectFromRadio()
    {
        isRunning = false;
        try { networkStream?.Close(); } catch { }
        try { tcpClient?.Close(); } catch { }
        isConnected = false;
        Logger.LogLudicrous(theChatter, AdvancedLookups.s("Amplifier Disconnect Called"));
    }

    /// <summary>
    /// Disconnects from the radio and waits until the background
    /// connection task has fully completed.
    /// </summary>
    public async Task DisconnectAndWaitAsync(int timeoutMs = 5000)
    {
        // Does the same closing as DisconnectFromRadio, then waits for the loop task itself.
        isRunning = false;
        try { networkStream?.Close(); } catch { }
        try { tcpClient?.Close(); } catch { }
        isConnected = false;

        Task t = clientLoopTask;
        if (t != null)
        {
            try
            {
                // WaitAsync raises TimeoutException when the timeout passes first. That case is
                // logged as a warning, and any other fault from the loop is ignored.
                await t.WaitAsync(TimeSpan.FromMilliseconds(timeoutMs)).ConfigureAwait(false);
            }
            catch (TimeoutException)
            {
                Logger.LogWarning(theChatter, AdvancedLookups.s("Amplifier Disconnect Wait TimedOut"));
            }
            catch
            {
                // ignore shutdown exceptions
            }
        }

        Logger.LogLudicrous(theChatter, AdvancedLookups.s("Amplifier Disconnected"));
    }

    /// <summary>
    /// Stops the client loop and cleans up resources.
    /// </summary>
    public void Stop()
    {
        // Also releases a client whose loop already ended (disconnected or given up); only one
        // never started or already stopped has nothing to release.
        if (clientLoopTask == null)
        {
            // A client never started, or already stopped, has a null loop task, so repeated Stop
            // calls return here.
            return;
        }

        isRunning = false;
        // Setting this before the wait means the Disconnected reports raised while the loop ends
        // are suppressed.
        isDisconnecting = true;

        Logger.LogLudicrous(theChatter, AdvancedLookups.s("Amplifier Shutting Down"));

        if (clientLoopTask != null)
        {
            try
            {
                // The wait comes before the socket is closed below, so the loop must see isRunning
                // false on its own. After five seconds Stop continues regardless.
                clientLoopTask.Wait(TimeSpan.FromSeconds(5));
            }
            catch (Exception)
            {
            }
        }

        // Unsubscribe from events.
        SubscribeEvents(false);
        
        try { networkStream?.Close(); } catch { }
        try { networkStream = null; } catch { }
        try { tcpClient?.Close(); } catch { }
        try { tcpClient = null; } catch { }
        try { pingTimer?.Stop(); } catch { }
        try { pingStartDelayCts?.Cancel(); } catch { }
        try { pingStartDelayCts?.Dispose(); } catch { }
        pingStartDelayCts = null;
        try { tokenRegistration.Dispose(); } catch { }
        try { pingTimer?.Dispose(); } catch { }
        pingTimer = null;
        try { meterTimer?.Stop(); } catch { }
        try { meterTimer?.Dispose(); } catch { }
        meterTimer = null;
        // After this the instance has no interlock, and every method that checks it returns early
        // or skips its work.
        try { interlock?.Dispose(); } catch { }
        interlock = null;

        isConnected = false;
        clientLoopTask = null;

        // Called last, after every resource above has been released.
        base.Dispose();
    }

    /// <summary>
    /// The main loop handling connection, sending, receiving, and reconnecting.
    /// </summary>
    private async Task ClientLoop(CancellationToken cancellationToken)
    {
        // Each pass of the outer loop is one connection attempt with its full read session.
        // Failures are counted after the finally block, and the loop waits RECONNECT_DELAY_MS
        // between passes.
        NetworkLineReaderSync byteLineReader = null;
        while (isRunning && !cancellationToken.IsCancellationRequested)
        {
            try
            {
                if (tcpClient == null)
                {
                    tcpClient = new TcpClient();
                }

                // A missing address ends the loop at once without counting a failure or raising
                // Disconnected.
                if (strIpAddress == null)
                {
                    Logger.LogError(theChatter, AdvancedLookups.s("Radio IP Was Null"));
                    break;
                }

                Logger.LogInfo(theChatter,
                    $"{AdvancedLookups.s("Connecting To Amplifier At IP")}{strIpAddress}{AdvancedLookups.s("Port Separator")}{intPort}{AdvancedLookups.s("Attempt")}{connectFailureCount + 1}{AdvancedLookups.s("Ellipsis")}");

                // Cancelling the token here throws, and the general catch below handles it. The
                // check after the finally block then exits the loop.
                await tcpClient.ConnectAsync(strIpAddress, intPort, cancellationToken);
                networkStream = tcpClient.GetStream();
                // Reads on the stream give up after 1000 ms instead of blocking indefinitely.
                networkStream.ReadTimeout = 1000;

                isConnected = true;
                // A successful connect resets the failure streak, so a link that drops later gets
                // a full three attempts again.
                connectFailureCount = 0;
                RaiseRadioConnectionStatusChanged(ConnectionStatus.Connected, SourceOfStatusData.FromRadio);

                Logger.LogInfo(theChatter,
                    $"{AdvancedLookups.s("Connected To Amplifier Local Port")}{tcpClient.Client.LocalEndPoint.GetPort()}");

                // Registration happens on each new connection: Initialize with the socket,
                // register with the bridge address, then wait for meter registration from
                // whichever interlock type is present.
                if (interlock != null)
                {
                    interlock.Initialize(tcpClient);
                    // Await the async method to avoid blocking the task scheduler
                    await interlock.RegisterWithRadio(Settings.BridgeIpAddressString, cancellationToken);

                    Task<bool> meterRegistrationTask = null;
                    if (interlock is InterlockAmp ampInterlock)
                    {
                        meterRegistrationTask = ampInterlock.MeterRegistrationCompleted;
                    }
                    else if (interlock is InterlockTuner tunerInterlock)
                    {
                        meterRegistrationTask = tunerInterlock.MeterRegistrationCompleted;
                    }
                    var meterSuccess = false;

                    if (meterRegistrationTask != null)
                    {
                        try
                        {
                            // Waits at most five seconds. If meter registration has not finished
                            // by then, meterSuccess stays false and SKIP is logged.
                            var completed = await Task.WhenAny(meterRegistrationTask, Task.Delay(TimeSpan.FromSeconds(5)));
                            if (completed == meterRegistrationTask)
                            {
                                meterSuccess = await meterRegistrationTask;
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.LogError(theChatter, AdvancedLookups.s("Meters Registration Wait Error") + ex.Message);
                        }
                    }

                    // Only the first connection's result takes effect, because later TrySetResult
                    // calls are ignored.
                    registrationCompletion.TrySetResult(meterSuccess);

                    Logger.LogPlaid(theChatter, AdvancedLookups.s("Radio Registered Meters Status Colon") + (meterSuccess ? AdvancedLookups.s("OK") : AdvancedLookups.s("SKIP")));
                }

                // Reads lines with a 1024 buffer. GetIsConnected lets the reader see isConnected
                // go false when another thread clears it.
                byteLineReader = new NetworkLineReaderSync(networkStream, 1024);
                byteLineReader.IsConnectedCheck = GetIsConnected;
                string receivedData = string.Empty;

                // Main read loop
                while (isRunning && !cancellationToken.IsCancellationRequested && isConnected)
                {
                    // Checked on every pass, so a peer that closed the connection ends the session
                    // before the next read.
                    if (!IsSocketAlive(tcpClient))
                    {
                        isConnected = false;
                        Logger.LogLudicrous(theChatter, whoAmI + AdvancedLookups.s("Interface Disconnected"));
                        RaiseRadioConnectionStatusChanged(ConnectionStatus.Disconnected,
                            SourceOfStatusData.FromRadio);
                        break;
                    }

                    if (networkStream != null)
                    {
                        // This inner loop runs at most once: it reads one line, or skips the read
                        // when the token is already cancelled.
                        while (!emuToken.IsCancellationRequested)
                        {
                            receivedData = byteLineReader.ReadLineSync(emuToken);
                            break;
                        }
                    }

                    // A null read means the stream ended, which is reported as Disconnected. A
                    // cancelled token leaves quietly with no report.
                    if (receivedData == null || emuToken.IsCancellationRequested)
                    {
                        if (receivedData == null && !emuToken.IsCancellationRequested)
                        {
                            isConnected = false;
                            RaiseRadioConnectionStatusChanged(ConnectionStatus.Disconnected,
                                SourceOfStatusData.FromRadio);
                        }

                        break;
                    }

                    // A single read may hold several lines. Empty pieces are dropped, and each
                    // piece is trimmed again below.
                    var lines =
                        receivedData.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                    receivedData = string.Empty;

                    foreach (var line in lines)
                    {
                        if (interlock == null)
                        {
                            continue;
                        }

                        var amplifierHandle = interlock.GetAmplifierHandleString;
                        var trimmedLine = line.Trim();
                        if (trimmedLine.Length == 0)
                        {
                            continue;
                        }

                        // Lines are allowed by default. A command-prefixed line is blocked unless
                        // it also passes a later check: an info prefix while the amplifier handle
                        // is empty, or a pong prefix. Those checks run in order and the last match
                        // wins.
                        var allow = true;

                        // no matter what, don't allow requests through
                        if (trimmedLine.StartsWith(AdvancedLookups.s("CommandPrefix"),
                                StringComparison.InvariantCultureIgnoreCase))
                        {
                            allow = false;
                        }

                        // allow if specified is empty - this is a bridge setup
                        if (trimmedLine.StartsWith(AdvancedLookups.s("Info Prefix"),
                                StringComparison.InvariantCultureIgnoreCase) &&
                            string.IsNullOrEmpty(amplifierHandle))
                        {
                            allow = true;
                        }

                        // always allow non-targeted replies through
                        if (trimmedLine.StartsWith(AdvancedLookups.s("Pong Prefix"),
                                StringComparison.InvariantCultureIgnoreCase))
                        {
                            allow = true;
                        }

                        if (allow)
                        {
                            interlock.ParseResponseFromRadio(trimmedLine);
                        }

                        // For UI display and logging
                        if (trimmedLine.StartsWith(AdvancedLookups.s("CommandPrefix"),
                                StringComparison.InvariantCultureIgnoreCase))
                        {
                            // Every command-prefixed line is raised as DataReceived, whether or
                            // not it was parsed above.
                            OnDataReceived(new EmuAmpDataReceivedEventArgs(trimmedLine, tcpClient));
                        }

                        // To be honest we don't need the delay, but it reduces the
                        // spew in the output window.
                        await Task.Delay(0, cancellationToken);
                    }

                    if (cancellationToken.IsCancellationRequested)
                    {
                        break;
                    }
                }

                // Drops the last read before the finally cleanup runs.
                receivedData = null;
            }
            catch (SocketException)
            {
                // Socket error on (re)connect.
                isConnected = false;
                // Every catch below clears isConnected and reports Disconnected, unless
                // isDisconnecting suppresses the report. The disposed-object case also skips the
                // report when the token is cancelled.
                RaiseRadioConnectionStatusChanged(ConnectionStatus.Disconnected, SourceOfStatusData.FromRadio);
            }
            catch (IOException ioEx)
            {
                // NetworkStream closed or read/write failure, Usually this occurs when
                // we cleanly close the connection.
                isConnected = false;
                Logger.LogPlaid(theChatter, whoAmI + AdvancedLookups.s("IOException") + ioEx.Message);
                RaiseRadioConnectionStatusChanged(ConnectionStatus.Disconnected, SourceOfStatusData.FromRadio);
            }
            catch (ObjectDisposedException)
            {
                // ObjectDisposedException may be thrown if a stream or socket has
                // been disposed while we reference it.
                isConnected = false;
                // Disposal during cancellation is the expected shutdown path, so it is neither
                // logged nor reported.
                if (!cancellationToken.IsCancellationRequested)
                {
                    Logger.LogPlaid(theChatter, whoAmI + AdvancedLookups.s("ObjectDisposedError"));
                    RaiseRadioConnectionStatusChanged(ConnectionStatus.Disconnected,
                        SourceOfStatusData.FromRadio);
                }
            }
            catch (InvalidOperationException invalidOpEx)
            {
                // InvalidOperationException occurs when the NetworkStream is in an invalid state.
                isConnected = false;
                Logger.LogPlaid(theChatter, whoAmI + AdvancedLookups.s("InvalidOperation") + invalidOpEx.Message);
                RaiseRadioConnectionStatusChanged(ConnectionStatus.Disconnected, SourceOfStatusData.FromRadio);
            }
            catch (Exception ex)
            {
                isConnected = false;
                Logger.LogPlaid(theChatter, $"{whoAmI}{AdvancedLookups.s("ReceiveLoop Exception")}{ex.GetType().Name}{AdvancedLookups.s("ExceptionMessage")}{ex.Message}");
                RaiseRadioConnectionStatusChanged(ConnectionStatus.Disconnected, SourceOfStatusData.FromRadio);
            }
            finally
            {
                // A temporary lock to ensure only one TcpClient is being
                // cleaned up at a time
                lock (cleanupLock)
                {
                    // Clean up the disconnected TcpClient
                    byteLineReader = null;

                    try
                    {
                        networkStream?.Close();
                    }
                    catch
                    {
                    }

                    try
                    {
                        tcpClient?.Close();
                    }
                    catch
                    {
                    }

                    try
                    {
                        tcpClient?.Dispose();
                    }
                    catch
                    {
                    }

                    // The fields are nulled so that the next pass, or a later Start, creates a new
                    // socket and stream.
                    networkStream = null;
                    tcpClient = null;
                    isConnected = false;

                    // The interlock's connection state is reset only when another attempt will
                    // follow, not during shutdown.
                    if (isRunning && !cancellationToken.IsCancellationRequested)
                    {
                        // Reset the interlock connection state
                        try
                        {
                            interlock?.ResetConnectionState();
                        }
                        catch
                        {
                            // ignore reset errors
                        }
                    }
                }
            }

            if (cancellationToken.IsCancellationRequested)
            {
                break;
            }

            // Clearing isRunning from outside ends the loop here without counting a failure,
            // because the while condition is checked again next.
            if (!isRunning)
            {
                continue;
            }

            // For example, three failed connects in a row give counts 1 and 2, each followed by a
            // ten-second wait. The third failure stops the loop, so there are three attempts with
            // twenty seconds of waiting in between.
            connectFailureCount++;
            // After RETRY_LIMIT (3) failed attempts in a row, the loop stops for good and then
            // reports Disconnected, so listeners see IsRunning false. Only another Start can
            // resume it.
            if (connectFailureCount >= RETRY_LIMIT)
            {
                isRunning = false;
                RaiseRadioConnectionStatusChanged(ConnectionStatus.Disconnected,
                    SourceOfStatusData.FromRadio);
                break;
            }

            Logger.LogPlaid(theChatter,
                $"{whoAmI}{AdvancedLookups.s("Disconnected From Amplifier")}{RECONNECT_DELAY_MS / 1000}{AdvancedLookups.s("Seconds Then Attempt Reconnection Try")}{connectFailureCount}{AdvancedLookups.s("Of")}{RETRY_LIMIT}{AdvancedLookups.s("Ellipsis")}");

            try
            {
                // A cancelled token cuts the wait short and leaves the loop.
                await Task.Delay(RECONNECT_DELAY_MS, cancellationToken);
            }
            catch (TaskCanceledException)
            {
                break;
            }
        }

        Logger.LogVerbose(theChatter, AdvancedLookups.s("Receive Loop Exited Outer Exception"));
    }



    /// <summary>
    /// Sends the operational state of the amplifier to the radio
    /// </summary>
    /// <param name="operateState"></param>
    /// <param name="stage"></param>
    public void SendAmpOperateStatus(AmpOperateState operateState, int stage)
    {
        // Returns early when there is no interlock, or when the interlock API is enabled but no
        // valid handle (1 or more) has been assigned.
        if (interlock == null)
        {
            return;
        }

        var interlockHandle = interlock.GetInterlockHandle();

        if (Settings.FlexApiInterlockEnable && interlockHandle < 1)
        {
            return;
        }

        // Uses the first plugin with the amplifier capability for the toast text. Without one, it
        // falls back to a generic name.
        var matchedPlugin = Settings.GetFirstPluginByCapability(PluginCapabilityType.Amplifier);
        var pluginInfo = matchedPlugin != null
            ? PluginFactory.GetPluginInfo(matchedPlugin.PluginId)
            : null;
        var ampName = pluginInfo?.Name ?? AdvancedLookups.s("Amplifier");
        var ampMessage = AdvancedLookups.s("ToastMessageAmplifierWord") + ampName +
                         AdvancedLookups.s("ToastMessageIsNow");
        ampMessage += operateState == AmpOperateState.Operate
            ? AdvancedLookups.s("ToastMessageOperateWord")
            : AdvancedLookups.s("ToastMessageStandbyWord");

        // Only stage 1 sends anything. Any other stage just records the state in lastOperateState.
        if (stage == 1)
        {
            if (operateState == AmpOperateState.Operate)
            {
                if (Settings.FlexApiInterlockEnable)
                {
                    interlock.SafeSendCtypeMsgToRadio4992(
                        $"{AdvancedLookups.s("InterlockSetOperatePrefix1")}{interlockHandle}");
                }

                // The toast goes out only on a real change: Operate after Standby, or Standby
                // after Operate. Repeating the same state sends no toast.
                if (lastOperateState == AmpOperateState.Standby)
                {
                    SendToastMessageToRadio(ampMessage);
                }
            }
            else if (operateState == AmpOperateState.Standby)
            {
                if (Settings.FlexApiInterlockEnable)
                {
                    interlock.SafeSendCtypeMsgToRadio4992(
                        $"{AdvancedLookups.s("InterlockSetStandby1")}{interlockHandle}");
                }

                if (lastOperateState == AmpOperateState.Operate)
                {
                    SendToastMessageToRadio(ampMessage);
                }
            }
        }

        lastOperateState = operateState;
    }

    /// <summary>
    /// Acts only when the interlock API is enabled and the handle is at least 1. Inline sends the
    /// operate message, Bypass the standby message, and any other state sends nothing.
    /// </summary>
    public void SendTunerOperateStatus(TunerOperateState tunerState)
    {
        if (interlock == null)
        {
            return;
        }

        if (!Settings.FlexApiInterlockEnable)
        {
            return;
        }

        var interlockHandle = interlock.GetInterlockHandle();

        if (interlockHandle < 1)
        {
            return;
        }

        if (tunerState == TunerOperateState.Inline)
        {
            interlock.SafeSendCtypeMsgToRadio4992(
                $"{AdvancedLookups.s("InterlockSetOperatePrefix1")}{interlockHandle}");
        }
        else if (tunerState == TunerOperateState.Bypass)
        {
            interlock.SafeSendCtypeMsgToRadio4992(
                $"{AdvancedLookups.s("InterlockSetStandby1")}{interlockHandle}");
        }
    }

    public void SetTransmitPowerLevel(short powerLevel)
    {
        // The short value is written in decimal after the prefix and sent as a numbered command.
        var ctypeForPowerChange = AdvancedLookups.s("PowerLevelPrefix") + powerLevel.ToString();
        SendCommandToRadio(ctypeForPowerChange);
    }

    /// <summary>
    /// Sends the ready request only when the interlock API is enabled and a handle of 1 or more
    /// exists. Otherwise it does nothing.
    /// </summary>
    public void SendInterlockReadyToRadio()
    {
        if (interlock == null)
        {
            return;
        }

        var interlockHandle = interlock.GetInterlockHandle();

        if (Settings.FlexApiInterlockEnable && interlockHandle < 1)
        {
            return;
        }

        if (Settings.FlexApiInterlockEnable)
        {
            interlock.SafeSendCtypeMsgToRadio4992($"{AdvancedLookups.s("InterlockRequestPrefix1")}{interlockHandle}");
        }
    }

    /// <summary>
    /// Sends a toast message to the radio display
    /// </summary>
    /// <param name="msg"></param>
    public void SendToastMessageToRadio(string msg)
    {
        // The flag is consumed here, so only one toast is dropped per
        // SuppressNextToastMessage(true).
        if (suppressNextToast)
        {
            // Only the next toast is dropped; later ones go out again.
            suppressNextToast = false;
            return;
        }

        var ctypeCommand =
            $"{AdvancedLookups.s("ToastMessagePrefix1")}{msg}{AdvancedLookups.s("ToastMessagePostfix1")}";
        SendCommandToRadio(ctypeCommand);
        suppressNextToast = false;
    }

    /// <summary>
    /// Public utility for sending a command to the radio.
    /// This method builds the command using SeqNum and appends a newline.
    /// </summary>
    public int SendCommandToRadio(string s)
    {
        // A sequence number is taken even if the send is skipped. The return value is 0 when not
        // connected.
        return SendCommandToRadioWithPrefix(GetNextSeqNum(), s, AdvancedLookups.s("CommandPrefix"));
    }

    public void SendTuneCarrierCommandToRadio(bool on_off)
    {
        var cmd = on_off ? TUNE_ON_COMMAND : TUNE_OFF_COMMAND;
        SendCommandToRadioWithPrefix(GetNextSeqNum(), cmd, AdvancedLookups.s("CommandPrefix"));
    }

    /// <summary>
    /// Same as the three-argument overload, with the command prefix filled in.
    /// </summary>
    internal int SendCommandToRadioWithPrefix(int seqnum, string s)
    {
        var cmdprefix = AdvancedLookups.s("CommandPrefix");
        return SendCommandToRadioWithPrefix(seqnum, s, cmdprefix);
    }

    /// <summary>
    /// Same framing, but with the telemetry prefix.
    /// </summary>
    internal int SendTelemetryCommandToRadioWithPrefix(int seqnum, string s)
    {
        var tlmprefix = AdvancedLookups.s("TelemetryPrefix");
        return SendCommandToRadioWithPrefix(seqnum, s, tlmprefix);
    }

    /// <summary>
    /// Frames the text as prefix, sequence number, separator, text and a trailing newline. For
    /// example, seqnum 123 and text "x" become prefix + "123" + separator + "x" + newline.
    /// </summary>
    internal int SendCommandToRadioWithPrefix(int seqnum, string s, string strPrefix)
    {
        if (!isConnected)
        {
            // 0 lies outside the 100..999 range, so callers can tell the command was not sent.
            return 0;
        }

        var strSeqnum = seqnum.ToString();
        // A newline is appended only if the text does not already end with one, so a line never
        // gets two.
        if (!s.EndsWith(AdvancedLookups.s("NewLine")))
        {
            s = s + AdvancedLookups.s("NewLine");
        }

        var command = strPrefix + strSeqnum + AdvancedLookups.s("Separator1") + s;

        SendToRadio(command);
        return seqnum;
    }

    /// <summary>
    /// Sends a message to the radio over the existing TCP stream.
    /// </summary>
    public void SendToRadio(string message)
    {
        // Any part of the connection missing counts as a failed send and returns without writing.
        if (!isConnected || tcpClient == null || !tcpClient.Connected || networkStream == null)
        {
            sendFailureCount++;
            if (sendFailureCount < 3)
            {
                Logger.LogPlaid(theChatter,
                    AdvancedLookups.s("SendToRadioErrorNotConnected"));
            }

            return;
        }

        try
        {
            if (isConnected && networkStream != null && message != null)
            {
                // ASCII encoding replaces characters outside that range with '?'.
                var dataToSend = Encoding.ASCII.GetBytes(message);
                networkStream.Write(dataToSend, 0, dataToSend.Length);
                sendFailureCount = 0;
            }
        }
        catch (Exception ex)
        {
            // A failed write reports Disconnected and clears isConnected, which ends the read loop
            // at its next check.
            Logger.LogPlaid(theChatter, AdvancedLookups.s("SendToRadioError") + ex.Message);
            RaiseRadioConnectionStatusChanged(ConnectionStatus.Disconnected, SourceOfStatusData.FromRadio);
            isConnected = false;
        }
    }

    /// <summary>
    /// Timer callback for sending periodic ping messages.
    /// </summary>
    private void OnPingTimerElapsed(object sender, System.Timers.ElapsedEventArgs e)
    {
        // Pings are skipped while disconnected but the timer keeps running, so they resume on the
        // next connection.
        if (!isConnected)
        {
            return;
        }

        // Uses the fixed number 10 rather than GetNextSeqNum, so pings take nothing from the
        // shared counter and stay outside 100..999.
        SendCommandToRadioWithPrefix(10, AdvancedLookups.s("PingCommand"), AdvancedLookups.s("CommandPrefix"));
    }

    private void OnMeterTimerElapsed(object sender, System.Timers.ElapsedEventArgs e)
    {
        if (!isConnected)
        {
            return;
        }

        var thisTimer = meterTimer;
        // The first tick may come after the lengthened interval set in Start. From here on the
        // interval is the plain ten minutes.
        if (thisTimer != null && thisTimer.Interval != METER_INTERVAL_MS)
        {
            thisTimer.Interval = METER_INTERVAL_MS;
        }

        try
        {
            // Exceptions from the sanity check are only logged, so the timer keeps firing.
            interlock?.RequestMeterListSanityCheck();
        }
        catch (Exception ex)
        {
            Logger.LogLudicrous(theChatter, AdvancedLookups.s("MeterKeepAliveTimerException") + ex.Message);
        }
    }

    /// <summary>
    /// The forwarders below re-raise interlock events with this client as the sender.
    /// </summary>
    private void OnInterlockSendAmplifierCatCommand(object sender, SendAmplifierCommandEventArgs e)
    {
        SendAmplifierCatCommand?.Invoke(this, e);
    }

    private void OnInterlockRadioPttChanged(object sender, RadioPttChangedEventArgs e)
    {
        RadioPttChanged?.Invoke(this, e);
    }

    private void OnInterlockRadioTransmitFrequencyChanged(object sender, RadioTXFrequencyChangeEventArgs e)
    {
        RadioTXFrequencyChanged?.Invoke(this, e);
    }

    private void OnInterlockRadioTransmitModeChanged(object sender, RadioTXModeChangeEventArgs e)
    {
        RadioTXModeChanged?.Invoke(this, e);
    }

    private void OnInterlockRadioInfoReceived(object sender, RadioInfoReceivedEventArgs e)
    {
        RadioInfoReceived?.Invoke(this, e);
    }

    /// <summary>
    /// Runs when the emulator token is cancelled. It reads each timer into a local because Stop may
    /// null the fields at the same time.
    /// </summary>
    private void DetachTimers()
    {
        var localpingtimer = pingTimer;
        if (localpingtimer != null)
        {
            localpingtimer.Elapsed -= OnPingTimerElapsed;
            localpingtimer.Stop();
        }

        var localmetertimer = meterTimer;
        if (localmetertimer != null)
        {
            localmetertimer.Elapsed -= OnMeterTimerElapsed;
            localmetertimer.Stop();
        }
    }

    /// <summary>
    /// A socket that is readable yet has no bytes available means the peer closed the connection. A
    /// null socket or any exception also counts as dead.
    /// </summary>
    private static bool IsSocketAlive(TcpClient client)
    {
        if (client == null || client.Client == null)
        {
            return false;
        }

        try
        {
            var clientSocket = client.Client;
            if (clientSocket.Poll(0, SelectMode.SelectRead) && clientSocket.Available == 0)
            {
                return false;
            }

            return true;
        }
        catch
        {
            // throw away any exceptions, just means the socket is dead
        }

        return false;
    }

    /// <summary>
    /// Runs the loop on the emulator token passed to the constructor.
    /// </summary>
    private Task RunClientLoop()
    {
        return ClientLoop(emuToken);
    }

    /// <summary>
    /// Passed to the line reader as its connection check.
    /// </summary>
    private bool GetIsConnected()
    {
        return isConnected;
    }
}
