/*
 * Runs a hosted background service that owns one Bridge to the radio, radio discovery, a license
 * and trial check, and a WebSocket API on three URL paths. ExecuteAsync sets up logging, settings
 * and discovery events, then runs InitializeAsync and the WebSocket accept loop side by side,
 * adding both to a tracker that StopAsync waits on. The State property is the shared hub: each
 * change is pushed to /api/data clients, and the start, stop, restart and connect paths test it
 * together with the licenseValid, TrialPeriodDaysLeftIsZero, radioFound and isPalBridgingStarted
 * flags. StopAsync unhooks events, waits up to 30 s for tracked tasks, stops the bridge and tears
 * down every socket.
 */
using Microsoft.Extensions.Hosting;
using IxriNex.Common;
using IxriNex.CommonBase;
using IxriNex.Helpers;
using IxriNex.RADIO;
using System.Collections.Concurrent;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Timers;

namespace IxriNex.Controllers
{
   /// <summary>
   /// This service handles the lifecycle of the bridge.  It does not use UI elements.
   /// </summary>
   public class IxriNexService : BackgroundService
   {
      /// <summary>
      /// Collects background tasks (initialization, the WebSocket server, discovery, stop, restart
      /// and late license checks) so StopAsync can pass them to Task.WhenAll with a 30 second cap
      /// instead of leaving them unobserved.
      /// </summary>
      private readonly TaskTracker _ttracker = new TaskTracker();
      /// <summary>
      /// Handed to every Logger and Settings call that takes a log file argument.
      /// </summary>
      private int logFile;
      /// <summary>
      /// Set once a radio is reported by first discovery or a manual connection, and cleared by
      /// StopBridge. StartBridge starts bridging straight away only when it is true; otherwise the
      /// discovery handlers start it later through ConnectToRadioAsync.
      /// </summary>
      private bool radioFound = false;
      /// <summary>
      /// Re-entrancy guard for RestartBridgeAsync. While it is set, OnRadioConnectionStatusChanged
      /// also returns early, so the connection change caused by the restart's own bridge stop does
      /// not queue a second restart.
      /// </summary>
      private bool isConfigLoading = false;
      /// <summary>
      /// Recreated on each ExecuteAsync run and linked with the host token there; cancelling it in
      /// StopAsync ends the wait in ExecuteAsync, discovery and the WebSocket accept loop.
      /// </summary>
      private CancellationTokenSource? ctsStart = null;
      /// <summary>
      /// Cancels a running cool-down. CoolDownAsync makes a new one each time and cancels the
      /// previous one, and the Stop command uses it to end a cool-down early.
      /// </summary>
      private CancellationTokenSource? ctsStop = null;
      /// <summary>
      /// One source per bridge: StartBridge creates it and hands its token to the Bridge
      /// constructor, and ConnectToRadioAsync waits on the same token, so cancelling it in
      /// StopBridge also drops a pending radio connection.
      /// </summary>
      private CancellationTokenSource? apiTokenSource = null;
      private readonly string MethodName = "IxriNexService";
      /// <summary>
      /// Created by StartWebSocketServer on the first free port found and closed by
      /// StopWebSocketServer.
      /// </summary>
      private HttpListener? httpListener = null;
      /// <summary>
      /// Linked to the token given to StartWebSocketServer; every client receive task runs on its
      /// token, so one cancel ends the accept loop and all client loops together.
      /// </summary>
      private CancellationTokenSource? cts = null;
      /// <summary>
      /// Makes Dispose run its cleanup once and makes the timer callback return after disposal.
      /// </summary>
      private bool disposed = false;
      private Bridge? bridge = null;
      /// <summary>
      /// Set once by StopAsync and read from timer, socket and bridge event threads, hence
      /// volatile. It suppresses state broadcasts, data pushes, cool-downs and restarts during
      /// shutdown.
      /// </summary>
      private volatile bool isStopping = false;
      /// <summary>
      /// Backing field of State; write through State so that changes reach the data feed clients.
      /// </summary>
      private BridgeState IxriNexState;
      /// <summary>
      /// True once the amplifier and tuner clients and the VITA sender have been started for the
      /// current bridge. Both StartBridge and ConnectToRadioAsync test it so bridging is not
      /// started twice, and StopBridge clears it.
      /// </summary>
      private bool isPalBridgingStarted = false;
      private RadioDiscovery? discovery = null;
      /// <summary>
      /// Replaced as a whole by each RadioListChanged event and cleared by StartBridge. It stays
      /// null until the first event, in which case the DiscoveredRadios command returns the JSON
      /// text null.
      /// </summary>
      private ConcurrentDictionary<string, RadioDiscoveryPacket>? DiscoveredRadios = null;
      // Data feed management
      private readonly ConcurrentDictionary<string, WebSocket> _wsSocketsFeed = new ConcurrentDictionary<string, WebSocket>();
      /// <summary>
      /// Sockets of /api/events clients, keyed by client id; they receive meter data, TX frequency
      /// and meter configuration pushes.
      /// </summary>
      private readonly ConcurrentDictionary<string, WebSocket> _wsSocketsEvents = new ConcurrentDictionary<string, WebSocket>();
      /// <summary>
      /// Sockets of /api/device clients, keyed by client id; they receive device data, device
      /// connection state, heartbeats and command replies.
      /// </summary>
      private readonly ConcurrentDictionary<string, WebSocket> _wsSocketsDevices = new ConcurrentDictionary<string, WebSocket>();
      /// <summary>
      /// One SemaphoreSlim per client id across all three channels, so only one send runs on a
      /// socket at a time. SendToSpecificClientAsync drops any send for an id with no entry, so
      /// removing the entry in a client's cleanup stops all later sends to it.
      /// </summary>
      private readonly ConcurrentDictionary<string, SemaphoreSlim> _wsSendLocks = new ConcurrentDictionary<string, SemaphoreSlim>();
      /// <summary>
      /// Receive task of each connected client; StopWebSocketServer waits up to 5 seconds for all
      /// of them, and TeardownWebSocketClient removes the entry when a client leaves.
      /// </summary>
      private readonly ConcurrentDictionary<string, Task> _wsActiveTasks = new ConcurrentDictionary<string, Task>();
      /// <summary>
      /// Created on first use in CheckLicenseAsync. While any of its processes runs, the trial
      /// countdown is not recomputed, and the LicenseStatus command skips its license re-check.
      /// </summary>
      private ProcessMonitor? processMonitor = null;
      /// <summary>
      /// True when the trial counts as expired: a day count of 0, the codes -2 or -3, a failed
      /// trial extension, or network time past ApplicationTerminateDate. Together with a false
      /// licenseValid it blocks StartBridge and the discovery-driven start.
      /// </summary>
      private bool TrialPeriodDaysLeftIsZero = false;
      /// <summary>
      /// Created on first use in CheckLicenseAsync and dropped by StopAsync.
      /// </summary>
      private NetworkTimeHelper? timeHelper = null;
      /// <summary>
      /// Fires every 12 hours (AutoReset) and runs the license check through
      /// OnDailyTimesCheckAsync.
      /// </summary>
      private System.Timers.Timer? TimeCheckTimer = null;
      /// <summary>
      /// The handler instance is kept so it can be unsubscribed before the timer is disposed, both
      /// in StopAsync and in DisposeManaged.
      /// </summary>
      private ElapsedEventHandler? dailyCheckHandler = null;
      /// <summary>
      /// Serializes CheckLicenseAsync between InitializeAsync, the timer and the LicenseStatus
      /// command, so two checks never update the trial flags and settings at the same time.
      /// </summary>
      private readonly SemaphoreSlim radioStateLock = new SemaphoreSlim(1, 1);
      /// <summary>
      /// Pause between the bridge being configured and a discovered radio being connected in
      /// ConnectToRadioAsync.
      /// </summary>
      private const int RADIO_CONNECT_DELAY_SECONDS = 10;
      /// <summary>
      /// Result of comparing the hash of the radio serial with the stored license hashes. First
      /// discovery may set it to true or false; OnRadioInfoReceived only ever sets it to true.
      /// </summary>
      private bool licenseValid = false;

      /// <summary>
      /// Shared by all device clients; SendAsync only reads it, so one static buffer serves every
      /// heartbeat.
      /// </summary>
      private static readonly byte[] WS_HEARTBEAT_BYTES = Encoding.UTF8.GetBytes("{\"Type\":\"Heartbeat\"}");
      /// <summary>
      /// Limit on how long a LicenseStatus command waits for the license check before it answers
      /// with the values known at that moment.
      /// </summary>
      private static readonly TimeSpan API_HANDLER_TIMEOUT = TimeSpan.FromMilliseconds(3500);

      /// <summary>
      /// Current bridge state. A change is pushed to the data feed clients unless the service is stopping.
      /// </summary>
      private BridgeState State
      {
         get { return IxriNexState; }
         set
         {
            // Assigning the current value again does nothing, so repeated assignments send no
            // duplicate notifications.
            if (IxriNexState != value)
            {
               IxriNexState = value;

               if (!isStopping)
               {
                  // Fire and forget: the setter returns at once and does not wait for slow
                  // clients. SendStateToClientsAsync checks isStopping again and also returns
                  // early when no data feed client is connected.
                  _ = SendStateToClientsAsync(value);
               }
            }
         }
      }

      /// <summary>
      /// Overridable method
      /// Called when the service is stopping to perform cleanup of managed resources.
      /// Allows derived classes to customize cleanup behavior without modifying the base implementation.
      /// </summary>
      protected virtual void DisposeManaged()
      {
         // Same timer teardown as in StopAsync. Each step checks for null, so it does nothing when
         // StopAsync has already cleared the timer.
         if (TimeCheckTimer != null)
         {
            if (dailyCheckHandler != null)
            {
               TimeCheckTimer.Elapsed -= dailyCheckHandler;
               dailyCheckHandler = null;
            }
            TimeCheckTimer.Stop();
            TimeCheckTimer.Dispose();
            TimeCheckTimer = null;
         }

         // Cancel cool-down operation if in progress
         ctsStop?.Cancel();
         // Disposed and nulled so that a later Stop command or cool-down sees no live source.
         ctsStop?.Dispose();
         ctsStop = null;

         // Stop the web socket server and free resources
         StopWebSocketServer();
         // After this, any license check that tries to take the lock throws
         // ObjectDisposedException; RunLicenseCheckSafeAsync and the timer handler both catch that
         // type.
         radioStateLock.Dispose();

         // These two are disposed but not nulled here; StopAsync normally has already disposed and
         // nulled both.
         ctsStart?.Dispose();
         apiTokenSource?.Dispose();
      }

      /// <summary>
      /// Overridable method
      /// Called when the service is stopping to perform cleanup of unmanaged resources.
      /// Handles any low-level resource cleanup that doesn't involve managed objects.
      /// </summary>
      protected virtual void DisposeUnmanaged()
      {
         // No unmanaged resources in this service itself
      }

      public override void Dispose()
      {
         // A repeat call returns at once. The flag is set only after both cleanup methods have
         // run, and before the base class dispose.
         if (disposed) return;

         DisposeManaged();
         DisposeUnmanaged();

         disposed = true;
         base.Dispose();
      }

      /// <summary>
      /// Event handler for when the radio list changes.
      /// Updates the discovered radios list and adds every radio with a serial number to the heard list.
      /// </summary>
      /// <param name="sender">The sender of the event.</param>
      /// <param name="e">The event arguments containing the updated radio list.</param>
      private void Discovery_RadioListChanged(object? sender, DiscoveredRadioListChangedEventArgs e)
      {
         // The event's dictionary replaces the stored one outright instead of being merged into
         // it; StartBridge later clears the stored reference's contents.
         DiscoveredRadios = e.RadioList;

         foreach (var radio in DiscoveredRadios.Values)
         {
            // Radios without a serial stay in the discovery list but are not added to the heard
            // list.
            if (!string.IsNullOrEmpty(radio.Serial))
            {
               Settings.AddRadioToHeardList(radio.Serial, radio.Nickname, radio.Callsign, logFile);
            }
         }
      }

      /// <summary>
      /// Handles manual connection attempts initiated from the web interface.
      /// Updates connection settings and connects to the radio if the bridge is already configured.
      /// </summary>
      /// <param name="packet">Connection request details including IP address and port.</param>
      private void Discovery_OnManualConnectionAttempt(RadioDiscoveryPacket packet)
      {
         // A request without an IP address or with a port of zero or less is rejected before any
         // setting is changed.
         if (string.IsNullOrEmpty(packet.IP) || packet.Port <= 0)
         {
            Logger.LogError(MethodName, "Invalid connection request, missing IP address or port.");
            return;
         }

         Logger.LogVerbose(MethodName, $"Manual connection request to IP {packet.IP} on port {packet.Port}");

         Settings.RadioPortTCP = packet.Port;
         // The UDP port is always derived as one below the TCP port; for example a request on port
         // 4992 sets TCP 4992 and UDP 4991.
         Settings.RadioPortUDP = packet.Port - 1;
         Settings.RadioIpAddress = packet.IP;
         // Stored as N/A when the request has no nickname.
         Settings.LastRadioConnectedName = packet.Nickname ?? "N/A";

         // Marks a radio as known, so a StartBridge that runs later starts bridging without
         // waiting for another discovery.
         radioFound = true;

         // Connects now only if a bridge is configured and not yet bridging. In other states
         // StartBridge picks up radioFound at its end, and ConnectToRadioAsync checks the same
         // conditions again after its delay.
         if (bridge != null && !isPalBridgingStarted && State == BridgeState.BridgeConfigured)
         {
            Logger.LogVerbose(MethodName, "Bridge already configured, connecting to radio now.");
            _ = ConnectToRadioAsync(apiTokenSource?.Token ?? CancellationToken.None);
         }
      }

      /// <summary>
      /// Called once when the radio first introduces itself via discovery.
      /// Handles connection setup, the local license check and an optional start of the bridge.
      /// </summary>
      /// <param name="packet">First radio obtained from the first discovery event</param>
      private void Discovery_OnFirstDiscovery(RadioDiscoveryPacket packet)
      {
         if (string.IsNullOrEmpty(packet.IP) || packet.Port <= 0)
         {
            Logger.LogError(MethodName, "Invalid discovery packet, missing IP address or port.");
            return;
         }

         Logger.LogVerbose(MethodName, $"First radio found at IP {packet.IP} on port {packet.Port}");
         Logger.LogVerbose(MethodName, $"First radio: Serial={packet.Serial}, Nickname={packet.Nickname}, Callsign={packet.Callsign}");

         Settings.RadioPortTCP = packet.Port;
         Settings.RadioPortUDP = packet.Port - 1;
         Settings.RadioIpAddress = packet.IP;
         // Unlike the manual path, a null nickname is stored as it is.
         Settings.LastRadioConnectedName = packet.Nickname;

         // The license is checked only when the packet carries a serial. The flag is overwritten
         // here, so a serial whose hash matches none of the stored hashes sets licenseValid to
         // false. Stored hashes are trimmed before the comparison.
         if (!string.IsNullOrEmpty(packet.Serial))
         {
            Settings.LastRadioConnectedSerial = packet.Serial;
            string serialHashLocal = LicenseManager.ComputeSerialHash(packet.Serial);
            licenseValid = Settings.LicenseHashes.Any(s => serialHashLocal == s.Trim());
            Settings.LicenseValid = licenseValid;

            // Saves the radio address, serial and license flag together, so the license state
            // survives a restart of the service.
            Settings.SaveConfig(logFile);

            Logger.LogVerbose(MethodName, "Local radio license check (pre-connect): " + (licenseValid ? "VALID" : "not found"));
         }
         else
         {
            Logger.LogVerbose(MethodName, "Radio serial was empty at first discovery — skipping local license check.");
         }

         // Set before the license gate below, so the radio counts as known even when the bridge
         // cannot start yet.
         radioFound = true;

         // With an expired trial and no license the method stops here; the bridge stays as it is
         // and discovery only records the radio.
         if (!licenseValid && TrialPeriodDaysLeftIsZero)
         {
            Logger.LogVerbose(MethodName, "Trial expired and no valid license.");
            return;
         }

         // AwaitingLicenseConfirmation is set by InitializeAsync or StartBridge when the trial has
         // expired. A licensed radio now clears the trial flag so the gate in StartBridge passes,
         // and starts the bridge on a thread-pool task so the discovery event does not wait for
         // the whole start.
         if (licenseValid && State == BridgeState.AwaitingLicenseConfirmation)
         {
            Logger.LogVerbose(MethodName, "Valid license detected, starting bridge.");
            TrialPeriodDaysLeftIsZero = false;
            Task.Run(async () => await StartBridge());
            return;
         }

         // In all other cases this follows the same delayed-connect path as a manual connection.
         if (bridge != null && !isPalBridgingStarted && State == BridgeState.BridgeConfigured)
            _ = ConnectToRadioAsync(apiTokenSource?.Token ?? CancellationToken.None);
      }

      /// <summary>
      /// Event handler for radio information received from the bridge.
      /// Updates the discovery list and the last connected radio, and runs the local license check.
      /// </summary>
      /// <param name="sender">The sender of the event.</param>
      /// <param name="e">The event arguments containing the received radio information.</param>
      private void OnRadioInfoReceived(object? sender, RadioInfoReceivedEventArgs e)
      {
         // Radio information without a serial is ignored completely, including the heard list
         // update.
         if (string.IsNullOrEmpty(e.Serial))
            return;

         Logger.LogVerbose(MethodName, $"Radio discovery received: Serial={e.Serial}, Nickname={e.Nickname}, Callsign={e.Callsign}");

         // Update radio discovery list with new information
         discovery?.UpdateRadioInfo(e.Serial, e.Nickname, e.Callsign);
         // Recorded so the trial extension in CheckLicenseAsync can use the serial of this radio.
         Settings.LastRadioConnectedSerial = e.Serial;

         // An empty nickname keeps the previously stored name.
         if (!string.IsNullOrEmpty(e.Nickname))
         {
            Settings.LastRadioConnectedName = e.Nickname;
         }

         // A license that is already valid is not checked again; this path can only turn the
         // license on, never off.
         if (!licenseValid)
         {
            var radioSerialForLicense = e.Serial;
            string serialHashLocal = LicenseManager.ComputeSerialHash(radioSerialForLicense);
            // Same hash comparison as in first discovery: the stored hashes are trimmed, and any
            // match is enough.
            var licStatus = IxriNex.Common.Settings.LicenseHashes.Any(s => serialHashLocal == s.Trim());
            if (licStatus)
            {
               licenseValid = true;
               IxriNex.Common.Settings.LicenseValid = true;
               IxriNex.Common.Settings.SaveConfig(logFile);
               Logger.LogVerbose(MethodName, "Local radio license check: VALID");
            }
            else
            {
               Logger.LogVerbose(MethodName, "Local radio license: not found");
               if (TrialPeriodDaysLeftIsZero)
               {
                  Logger.LogVerbose(MethodName, "Bridging will be shut down if already started.");
               }
            }
         }

         // Every radio that reports a serial is added to the heard list, whether or not it is
         // licensed.
         Settings.AddRadioToHeardList(e.Serial, e.Nickname, e.Callsign, logFile);
         return;
      }

      /// <summary>
      /// Initializes the logger and settings, creates the radio discovery service and launches
      /// the startup sequence and the web socket server, then runs until the service is stopped.
      /// </summary>
      protected override async Task ExecuteAsync(CancellationToken stoppingToken)
      {
         // A fresh start source is made on each run and linked with the host token, so either host
         // shutdown or StopAsync cancels everything started with chainedToken.
         ctsStart?.Dispose();
         ctsStart = new CancellationTokenSource();
         using var chainedTokenSource = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken, ctsStart.Token);
         var chainedToken = chainedTokenSource.Token;

         try
         {
            // Logger and Settings are initialized before any other call that logs or reads
            // settings.
            Logger.Initialize(logFile);
            Settings.Initialize(logFile);

            // Both options are forced on at each start, whatever the stored configuration says.
            Settings.PingKeepaliveEnable = true;
            Settings.FlexApiInterlockEnable = true;

            Logger.LogVerbose(MethodName, "IxriNex service starting.");
            Logger.LogVerbose(MethodName, "Bridging data between PowerSDR and the SmartSDR API. Server IP Address: " + Settings.BridgeIpAddressString);

            // At this point the WebSocket server is not running and no data feed client exists, so
            // this state change reaches no one; SendStateToClientsAsync returns at once.
            State = BridgeState.Initializing;

            // The handlers are attached here, before InitializeAsync starts discovery, so the
            // first discovery event cannot fire without a handler.
            discovery = new RadioDiscovery(chainedToken);
            discovery.RadioListChanged += Discovery_RadioListChanged;
            discovery.OnFirstDiscovery += Discovery_OnFirstDiscovery;
            discovery.OnManualConnectionAttempt += Discovery_OnManualConnectionAttempt;

            // Initialization and the WebSocket server run at the same time; neither is awaited
            // here. InitializeAsync adds the discovery task to the same tracker.
            _ttracker.Add(InitializeAsync(chainedToken));
            _ttracker.Add(StartWebSocketServer(chainedToken));

            // Keep the service running until stopped by the framework
            await Task.Delay(-1, chainedToken);
         }
         catch (ObjectDisposedException)
         {
            // Expected behavior when host shuts down gracefully
         }
         catch (OperationCanceledException)
         {
            // Expected behavior when stoppingToken is triggered by Host.StopAsync()
         }
         catch (Exception ex)
         {
            // Any other failure is logged with its stack trace and ExecuteAsync then returns.
            Logger.LogError(MethodName, "Error while executing service" + ex.Message + Environment.NewLine + ex.StackTrace);
         }
      }

      public override async Task StopAsync(CancellationToken stoppingToken)
      {
         // Set first so that state changes made during shutdown are not broadcast, and so that a
         // cool-down or restart that has already started gives up.
         isStopping = true;

         try
         {
            Logger.LogVerbose(MethodName, "Saving settings");

            // Save current configuration to persist user preferences
            Settings.SaveConfig(logFile);

            // Only the references are dropped; a later CheckLicenseAsync would create both again.
            processMonitor = null;
            timeHelper = null;

            // The timer is stopped before anything is cancelled, so no new license check starts
            // during shutdown.
            if (TimeCheckTimer != null)
            {
               if (dailyCheckHandler != null)
               {
                  TimeCheckTimer.Elapsed -= dailyCheckHandler;
                  dailyCheckHandler = null;
               }
               TimeCheckTimer.Stop();
               TimeCheckTimer.Dispose();
               TimeCheckTimer = null;
            }

            // Cancelling the start source ends the wait in ExecuteAsync and the accept loop;
            // cancelling ctsStop ends any cool-down.
            ctsStart?.Cancel();
            ctsStop?.Cancel();

            // Discovery events are unhooked before discovery is stopped, so its final events
            // cannot start a bridge or queue a connection.
            if (discovery != null)
            {
               discovery.RadioListChanged -= Discovery_RadioListChanged;
               discovery.OnFirstDiscovery -= Discovery_OnFirstDiscovery;
               discovery.OnManualConnectionAttempt -= Discovery_OnManualConnectionAttempt;

               await discovery.StopAsync();
            }

            // Wait for the spawned tasks, but no longer than 30 seconds
            try
            {
               // WaitAsync limits only the wait: on timeout the tracked tasks keep running, and
               // the stop continues.
               await Task.WhenAll(_ttracker).WaitAsync(TimeSpan.FromSeconds(30));
            }
            catch (TimeoutException)
            {
               Logger.LogWarning(MethodName, "Service still busy after 30s -- continuing with the stop anyway.");
            }
            catch (Exception ex)
            {
               Logger.LogVerbose(MethodName, "Task shutdown cancelled: " + ex.Message);
            }

            // The bridge is stopped after the tracked tasks had their time, so a start that was
            // still running from InitializeAsync has finished or been given up on first.
            if (bridge != null)
            {
               Logger.LogLudicrous(MethodName, "Stopping Bridge");
               await StopBridge();
               // isStopping is already set, so this state is stored but not broadcast.
               State = BridgeState.Stopped;
            }

            // StopWebSocketServer is also called again from DisposeManaged; there it finds the
            // listener and its source already null.
            StopWebSocketServer();

            ctsStop?.Dispose();
            ctsStop = null;

            ctsStart?.Dispose();
            ctsStart = null;

            // An ObjectDisposedException from Cancel is ignored so the source is still disposed
            // and nulled.
            if (apiTokenSource != null)
            {
               try
               {
                  apiTokenSource.Cancel();
               }
               catch (ObjectDisposedException)
               {
               }
               apiTokenSource.Dispose();
               apiTokenSource = null;
            }

            Logger.LogVerbose(MethodName, "Stop method completed successfully");
         }
         catch (ObjectDisposedException)
         {
            // Expected during shutdown
         }
         catch (OperationCanceledException)
         {
            // Expected during shutdown
         }
         catch (Exception ex)
         {
            Logger.LogError(MethodName, "Error during service stop: " + ex.Message);
         }
         finally
         {
            // The base StopAsync runs in finally, so the host's stop always completes, whatever
            // failed above.
            await base.StopAsync(stoppingToken);
         }
      }

      /// <summary>
      /// Runs the license check, starts radio discovery and the daily time check timer,
      /// and starts the bridge when auto start is enabled.
      /// </summary>
      private async Task InitializeAsync(CancellationToken stoppingToken)
      {
         LicenseManager.CleanupLegacyArtifacts();

         // The license check runs before discovery and before auto start, so
         // TrialPeriodDaysLeftIsZero is already decided when the first radio is heard or the
         // bridge starts.
         await RunLicenseCheckAsync();

         Logger.LogLudicrous(MethodName, "Starting radio discovery.");
         // The null-forgiving operator relies on ExecuteAsync having created discovery before it
         // started this method.
         _ttracker.Add(discovery!.StartAsync());

         // The period is 12 hours in milliseconds; AutoReset makes the check repeat until the
         // timer is disposed.
         TimeCheckTimer = new System.Timers.Timer(TimeSpan.FromHours(12).TotalMilliseconds);
         dailyCheckHandler = new ElapsedEventHandler(OnDailyTimesCheckAsync);
         TimeCheckTimer.Elapsed += dailyCheckHandler;
         TimeCheckTimer.AutoReset = true;
         TimeCheckTimer.Start();

         if (!Settings.PingKeepaliveEnable)
         {
            Logger.LogVerbose(MethodName, "Ping keepalive is disabled.");
         }

         // With an expired trial the auto start setting is not used. The service waits in
         // AwaitingLicenseConfirmation until first discovery finds a licensed radio.
         if (TrialPeriodDaysLeftIsZero)
         {
            Logger.LogVerbose(MethodName, "Bridging will be shut down if already started.");
            State = BridgeState.AwaitingLicenseConfirmation;
         }
         else if (Settings.AutoStart)
         {
            Logger.LogVerbose(MethodName, "Auto start enabled, starting bridge.");
            await StartBridge();
         }
         else
         {
            Logger.LogVerbose(MethodName, "Auto start disabled, waiting for start command.");
            // Stopped is the state in which a client's Start command is expected.
            State = BridgeState.Stopped;
         }
      }

      /// <summary>
      /// Stop method
      /// Unhooks the bridge events, stops and disposes the bridge and saves the settings.
      /// </summary>
      private async Task StopBridge()
      {
         try
         {
            if (bridge == null)
               return;

            // The bridge events are detached before the bridge stops, so a connection change
            // raised during StopAsync cannot trigger a restart and no more data is pushed to
            // clients.
            bridge.RadioConnectionStatusChanged -= OnRadioConnectionStatusChanged;
            bridge.RadioInfoReceived -= OnRadioInfoReceived;
            bridge.MeterDataForWebSocket -= OnMeterDataForWebSocket;
            bridge.TxFrequencyForWebSocket -= OnTxFrequencyForWebSocket;
            bridge.MeterConfigChangedForWebSocket -= OnMeterConfigChangedForWebSocket;
            bridge.DeviceDataForWebSocket -= OnDeviceDataForWebSocket;
            bridge.DeviceConnectionStateForWebSocket -= OnDeviceConnectionStateForWebSocket;

            // The Stopping state is broadcast before the bridge stop, which may take some time.
            State = BridgeState.Stopping;
            await bridge.StopAsync();

            // Cancelled only after the bridge has stopped; this also ends a ConnectToRadioAsync
            // still waiting on the same token.
            apiTokenSource?.Cancel();
            bridge?.Dispose();
            bridge = null;

            apiTokenSource?.Dispose();
            apiTokenSource = null;

            // Both flags go back to false, so after a restart bridging begins only when a radio is
            // reported again.
            radioFound = false;
            isPalBridgingStarted = false;

            // The configuration watcher stops with the bridge; the Start command and
            // RestartBridgeAsync start it again after a successful start.
            Settings.StopConfigWatcher();
            Settings.SaveConfig(logFile);
         }
         catch (ObjectDisposedException)
         {
         }
         catch (OperationCanceledException)
         {
         }
         catch (Exception ex)
         {
            // Any other failure leaves the service in StartFailure with the bridge reference
            // cleared.
            Logger.LogError(MethodName, "StopAsync Unhandled" + ex.Message);
            State = BridgeState.StartFailure;
            bridge = null;
         }
      }

      /// <summary>
      /// Waits 25 seconds after a stop before the bridge may be started again.
      /// The wait can be cancelled through ctsStop.
      /// </summary>
      private async Task CoolDownAsync()
      {
         const int coolDownSeconds = Settings.RESTARTDELAYSECONDS;

         // During shutdown no cool-down runs; State stays as it is, so a restart waiting on this
         // call sees isStopping and aborts.
         if (isStopping)
            return;

         // Cancelling the previous source makes a newer cool-down replace an older one instead of
         // running beside it.
         ctsStop?.Cancel();
         ctsStop?.Dispose();
         ctsStop = new CancellationTokenSource();
         CancellationToken token = ctsStop.Token;

         // While this state holds, HandleCommandAsync answers Start and Restart with CoolingDown,
         // and a Stop command ends the wait early.
         State = BridgeState.CoolingDown;
         Logger.LogVerbose(MethodName, $"Bridge cool-down: waiting {coolDownSeconds} seconds before it can be started again.");

         try
         {
            await Task.Delay(TimeSpan.FromSeconds(coolDownSeconds), token);
         }
         catch (OperationCanceledException)
         {
            Logger.LogVerbose(MethodName, "Bridge cool-down cancelled.");
            return;
         }

         // Moves to Stopped only if nothing else has changed the state during the wait; for
         // example, a bridge start from first discovery that has set Starting is not overwritten.
         if (State == BridgeState.CoolingDown)
         {
            Logger.LogVerbose(MethodName, "Bridge cool-down completed.");
            State = BridgeState.Stopped;
         }
      }

      /// <summary>
      /// Stops the bridge and runs the cool-down.
      /// </summary>
      private async Task StopAndCoolDownAsync()
      {
         try
         {
            // Stop first, then cool down; the cool-down begins only after StopBridge has returned.
            await StopBridge();
            await CoolDownAsync();
         }
         catch (ObjectDisposedException)
         {
         }
         catch (OperationCanceledException)
         {
         }
         catch (Exception ex)
         {
            Logger.LogError(MethodName, "Error while stopping bridge: " + ex.Message);
            State = BridgeState.StartFailure;
         }
      }

      /// <summary>
      /// Restarts the bridge: stops it, waits for the cool-down and starts it again,
      /// then starts the configuration watcher.
      /// </summary>
      public async Task RestartBridgeAsync()
      {
         // A second restart that arrives while one is running returns at once without doing
         // anything.
         if (isConfigLoading)
         {
            return; // Prevent re-entrancy
         }

         if (isStopping)
         {
            Logger.LogVerbose(MethodName, "Shutdown in progress. Ignoring Start process.");
            return; // Shutdown in progress
         }

         isConfigLoading = true;

         try
         {
            Logger.LogVerbose(MethodName, "Attempting to start bridge.");
            // Restarting is broadcast first; StopBridge then moves on to Stopping and the
            // cool-down to CoolingDown.
            State = BridgeState.Restarting;

            Logger.LogVerbose(MethodName, "Stopping Bridge");
            await StopBridge();

            // After a complete cool-down the state is Stopped. Any other state means something
            // else took over during the wait, and the restart gives up without starting the
            // bridge.
            await CoolDownAsync();

            if (isStopping || State != BridgeState.Stopped)
            {
               Logger.LogVerbose(MethodName, "Restart aborted.");
               return;
            }

            Logger.LogVerbose(MethodName, "Restarting Bridge");
            await StartBridge();

            Logger.LogVerbose(MethodName, "Bridge configuration updated.");

            // The watcher is started after the bridge start, because StopBridge stopped it above.
            Settings.StartConfigWatcher(logFile);
         }
         catch (ObjectDisposedException ex)
         {
            Logger.LogWarning(MethodName, $"Apply New Config Change Exception: {ex.Message}");
         }
         catch (OperationCanceledException ex)
         {
            Logger.LogWarning(MethodName, $"Apply New Config Change Cancelled: {ex.Message}");
         }
         catch (Exception ex)
         {
            Logger.LogError(MethodName, "Error during configuration change: " + ex.Message);
            // Any other failure leaves the service in StartFailure; the finally block still clears
            // the re-entrancy flag.
            State = BridgeState.StartFailure;
         }
         finally
         {
            isConfigLoading = false;
         }
      }

      /// <summary>
      /// Binds a listener on ControllerPort or the nearest free port below it, then runs the accept
      /// loop until cts is cancelled.
      /// </summary>
      private async Task StartWebSocketServer(CancellationToken stopToken)
      {
         int port = Settings.ControllerPort;
         bool listenerStarted = false;
         // Every client task runs on this linked token, and StopWebSocketServer cancels it.
         cts = CancellationTokenSource.CreateLinkedTokenSource(stopToken);

         // The port search moves downward and stops above 1024; for example, with ControllerPort
         // 5000 busy, 4999 is tried next, then 4998.
         while (!listenerStarted && port > 1024 && !stopToken.IsCancellationRequested)
         {
            try
            {
               httpListener = new HttpListener();
               // The + prefix makes the listener accept requests for any host name on this port.
               httpListener.Prefixes.Add($"http://+:{port}/");
               httpListener.Start();
               listenerStarted = true;

               // A fallback port replaces the configured one and is saved, so the next start tries
               // that port first.
               if (port != Settings.ControllerPort)
               {
                  Logger.LogVerbose(MethodName, $"Port {Settings.ControllerPort} in use. Using port {port}");
                  Settings.ControllerPort = port;
                  Settings.SaveConfig(0);
               }

               Logger.LogVerbose(MethodName, $"HttpListener started on port {port}.");
            }
            // 98 is Linux's EADDRINUSE, where the listener reports the socket error.
            catch (HttpListenerException ex) when (ex.ErrorCode == 183 || ex.ErrorCode == 32 || ex.ErrorCode == 98)
            {
               // On a busy port the failed listener is closed before the next port is tried.
               Logger.LogVerbose(MethodName, $"Port {port} busy, trying {port - 1}...");
               httpListener?.Close();
               httpListener = null;
               port--;
            }
            catch (Exception ex)
            {
               // Any other setup error ends the server after a 5 second pause; no further port is
               // tried.
               Logger.LogError(MethodName, "Critical HttpListener setup error: " + ex.Message);
               httpListener?.Close();
               httpListener = null;
               await Task.Delay(5000, stopToken);
               return;
            }
         }

         // Reached when the search dropped to 1024 or the stop token was cancelled before a port
         // could be bound.
         if (!listenerStarted)
         {
            Logger.LogError(MethodName, "No available port found.");
            cts?.Dispose();
            cts = null;
            return;
         }

         // Main accept loop. Each iteration fetches one upgraded WebSocket from the HttpListener
         // and hands it off to a task chosen by the request's URL path.
         while (!cts!.IsCancellationRequested)
         {
            try
            {
               // GetContextAsync takes no token, so WaitAsync lets cancellation end the wait for
               // the next request.
               HttpListenerContext context = await httpListener!.GetContextAsync().WaitAsync(cts.Token);

               // A browser always names the page that opens a socket in Origin; this API serves
               // no pages, so such a request comes from another site and is refused. The
               // controller sends no Origin.
               if (!context.Request.IsWebSocketRequest || context.Request.Headers["Origin"] != null)
               {
                  context.Response.StatusCode = 400;
                  context.Response.Close();
                  continue;
               }

               // A trailing slash is trimmed, so /api/data/ routes like /api/data; a root request
               // becomes an empty path and goes to the default branch.
               string requestPath = context.Request.Url?.AbsolutePath?.TrimEnd('/') ?? "/";

               // Each accepted socket gets its own short random key (8 hex chars).
               string clientId = Guid.NewGuid().ToString("N").Substring(0, 8);

               // No subprotocol is negotiated.
               WebSocket socket = (await context.AcceptWebSocketAsync(null)).WebSocket;

               // Routing by URL path. Each path maps to a per-channel handler and dictionary.
               switch (requestPath)
               {
                  case "/api/data":
                     // The send lock is registered before the socket, so a broadcast that finds
                     // the socket in the map also finds its lock.
                     _wsSendLocks.TryAdd(clientId, new SemaphoreSlim(1, 1));
                     _wsSocketsFeed.TryAdd(clientId, socket);
                     // The task runs on cts.Token; if that token is already cancelled, Task.Run
                     // does not start the task.
                     var feedTask = Task.Run(() => DataFeedWebSocketProcessClientAsync(socket, clientId, cts.Token), cts.Token);
                     _wsActiveTasks.TryAdd(clientId, feedTask);
                     break;

                  case "/api/events":
                     _wsSendLocks.TryAdd(clientId, new SemaphoreSlim(1, 1));
                     _wsSocketsEvents.TryAdd(clientId, socket);
                     var eventTask = Task.Run(() => EventFeedWebSocketProcessClientAsync(socket, clientId, cts.Token), cts.Token);
                     _wsActiveTasks.TryAdd(clientId, eventTask);
                     break;

                  case "/api/device":
                     _wsSocketsDevices.TryAdd(clientId, socket);
                     _wsSendLocks.TryAdd(clientId, new SemaphoreSlim(1, 1));
                     var deviceTask = Task.Run(() => DeviceWebSocketProcessClientAsync(socket, clientId, cts.Token), cts.Token);
                     _wsActiveTasks.TryAdd(clientId, deviceTask);
                     break;

                  default:
                     // An unknown path gets a PolicyViolation close; no lock, map entry or task is
                     // registered for it.
                     await socket.CloseAsync(WebSocketCloseStatus.PolicyViolation, "Unknown channel", CancellationToken.None);
                     socket.Dispose();
                     break;
               }
            }
            catch (OperationCanceledException)
            {
               // Normal shutdown path, nothing to do.
               break;
            }
            catch (ObjectDisposedException)
            {
               // The listener was closed while a request was awaited, so the loop ends.
               break;
            }
            catch (HttpListenerException ex)
            {
               // Triggered when the process is trying to shut down
               if (!cts.IsCancellationRequested)
                  Logger.LogVerbose(MethodName, $"WebSocket Listener Warning: {ex.Message}");
               // A listener error always ends the accept loop; it is logged only when no stop was
               // requested.
               break;
            }
            catch (Exception ex)
            {
               // Any other per-request error pauses for one second and the loop accepts the next
               // request.
               Logger.LogError(MethodName, $"WebSocket Listener Warning: {ex.Message}{Environment.NewLine}{ex.StackTrace}");
               // This happens with bad TCP handshakes or aborted connections
               await Task.Delay(1000, stopToken);
            }
         }
      }

      /// <summary>
      /// Receive loop for one data feed socket.
      /// Answers command requests from the client and removes the socket when it closes.
      /// </summary>
      private async Task DataFeedWebSocketProcessClientAsync(WebSocket socket, string id, CancellationToken ct)
      {
         // Each ReceiveAsync result is decoded and parsed by itself, up to 4096 bytes at a time.
         byte[] buffer = new byte[4096];

         try
         {
            while (socket.State == WebSocketState.Open && !ct.IsCancellationRequested)
            {
               var result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), ct);
               if (result.MessageType == WebSocketMessageType.Close)
               {
                  await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "Closing", CancellationToken.None);
                  break;
               }

               // Binary frames are ignored.
               if (result.MessageType != WebSocketMessageType.Text)
                  continue;

               var json = Encoding.UTF8.GetString(buffer, 0, result.Count);
               var message = WsMessageSerializer.Deserialize(json);

               // Messages of any type other than a command request get no reply.
               if (message is WsCommandRequest request)
               {
                  // Commands are handled inline, so one client's commands are answered in order,
                  // and a LicenseStatus command can hold this loop for up to 3.5 seconds.
                  var response = await HandleCommandAsync(request, ct);
                  var respPayload = WsMessageSerializer.Serialize(response);
                  var respBytes = Encoding.UTF8.GetBytes(respPayload);
                  // The reply goes only to the client that asked, through its send lock.
                  await SendToSpecificClientAsync(id, socket, respBytes, ct);
               }
            }
         }
         catch (OperationCanceledException)
         {
            // Stopping the bridge
         }
         catch (WebSocketException)
         {
            // Handled by cleanup below
         }
         catch (Exception ex)
         {
            Logger.LogError(MethodName, $"WebSocket receive error for client {id}: {ex.Message}");
         }
         finally
         {
            // The socket leaves the map first, then its lock is removed, after which any send to
            // this id is dropped.
            TeardownWebSocketClient(id, _wsSocketsFeed);

            if (_wsSendLocks.TryRemove(id, out var feedSemaphore))
               feedSemaphore.Dispose();
         }
      }

      /// <summary>
      /// Receive loop for one event socket.
      /// Sends the current meter configuration and TX frequency on connect, then waits for the client to close.
      /// </summary>
      private async Task EventFeedWebSocketProcessClientAsync(WebSocket socket, string id, CancellationToken ct)
      {
         // The buffer only needs to detect the close frame; anything the client sends on this
         // channel is discarded.
         byte[] buffer = new byte[256];

         try
         {
            // Check for meter config on initial connection
            if (bridge != null)
            {
               // The current meter configuration is sent as a starting snapshot when it has
               // meters. The socket was registered before this task started, so live broadcasts
               // may arrive before or after the snapshot; the send lock keeps frames from
               // overlapping.
               var meterConfig = bridge.GetMeterConfig();

               if (meterConfig.Meters.Count > 0)
               {
                  var payload = WsMessageSerializer.Serialize(meterConfig);
                  byte[] bytes = Encoding.UTF8.GetBytes(payload);
                  await SendToSpecificClientAsync(id, socket, bytes, ct);
               }
            }

            if (bridge != null)
            {
               // A null result means no TX frequency is known yet, and nothing is sent.
               var txFrequency = bridge.GetCurrentTxFrequency();

               if (txFrequency != null)
               {
                  var payload = WsMessageSerializer.Serialize(txFrequency);
                  byte[] bytes = Encoding.UTF8.GetBytes(payload);
                  await SendToSpecificClientAsync(id, socket, bytes, ct);
               }
            }

            while (socket.State == WebSocketState.Open && !ct.IsCancellationRequested)
            {
               var result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), ct);
               if (result.MessageType == WebSocketMessageType.Close)
               {
                  await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "Closing", CancellationToken.None);
                  break;
               }
            }
         }
         catch (OperationCanceledException)
         {
            // Stopping the bridge
         }
         catch (WebSocketException)
         {
            // Handled by cleanup below
         }
         catch (Exception ex)
         {
            Logger.LogError(MethodName, $"Event WebSocket receive error for client {id}: {ex.Message}");
         }
         finally
         {
            // Same cleanup order as on the data feed: remove the socket, then remove and dispose
            // the lock.
            TeardownWebSocketClient(id, _wsSocketsEvents);

            if (_wsSendLocks.TryRemove(id, out var eventSemaphore))
               eventSemaphore.Dispose();
         }
      }

      // Generic device channel (/api/device). Each connected client gets a device-response
      // reply for every command it sends, and a heartbeat every 30 seconds.
      //
      // NOTE: This is just a passthrough for getting values from the client to the devices.
      // We do NOT attempt to in-line interpret the data here, since different devices may require different interpretations.
      private async Task DeviceWebSocketProcessClientAsync(WebSocket socket, string id, CancellationToken ct)
      {
         // Each received chunk of up to 4096 bytes is decoded and parsed by itself.
         byte[] buffer = new byte[4096];

         try
         {
            // Push any devices that were already connected before this client arrived
            if (bridge != null)
            {
               // Device data and the device control configuration are each sent only when they
               // list at least one device.
               var deviceData = bridge.GetDeviceData();

               if (deviceData.Devices.Count > 0)
               {
                  var payload = WsMessageSerializer.Serialize(deviceData);
                  byte[] bytes = Encoding.UTF8.GetBytes(payload);
                  await SendToSpecificClientAsync(id, socket, bytes, ct);
               }

               var deviceControlConfig = bridge.GetDeviceControlConfig();

               if (deviceControlConfig.Devices.Count > 0)
               {
                  var payload = WsMessageSerializer.Serialize(deviceControlConfig);
                  byte[] bytes = Encoding.UTF8.GetBytes(payload);
                  await SendToSpecificClientAsync(id, socket, bytes, ct);
               }
            }

            // Linked to ct, so either a service stop or the end of this client's receive loop
            // stops the heartbeat.
            using var heartbeatCts = CancellationTokenSource.CreateLinkedTokenSource(ct);

            Task heartbeatTask = Task.Run(async () =>
            {
               try
               {
                  while (!heartbeatCts.Token.IsCancellationRequested)
                  {
                     // The first heartbeat goes out 30 seconds after connecting, not at connect
                     // time.
                     await Task.Delay(TimeSpan.FromSeconds(30), heartbeatCts.Token);
                     // Heartbeats use the same per-client lock as command replies, so the two
                     // never overlap on the socket.
                     await SendToSpecificClientAsync(id, socket, WS_HEARTBEAT_BYTES, heartbeatCts.Token);
                  }
               }
               catch (OperationCanceledException)
               {
               }
               catch (WebSocketException)
               {
               }
            });

            try
            {
               while (socket.State == WebSocketState.Open && !ct.IsCancellationRequested)
               {
                  var result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), ct);

                  if (result.MessageType == WebSocketMessageType.Close)
                  {
                     await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "Closing", CancellationToken.None);
                     break;
                  }

                  if (result.MessageType != WebSocketMessageType.Text)
                     continue;

                  var json = Encoding.UTF8.GetString(buffer, 0, result.Count);
                  var message = WsMessageSerializer.Deserialize(json);

                  // A device command that arrives while no bridge exists is dropped without a
                  // reply.
                  if (message is WsDeviceCommand cmd && bridge != null)
                  {
                     // The bridge call runs synchronously on this receive loop, and its reply is
                     // sent before the next message is read.
                     var response = bridge.SendDeviceCommand(cmd.DeviceId, cmd.Command);
                     var respPayload = WsMessageSerializer.Serialize(response);
                     var respBytes = Encoding.UTF8.GetBytes(respPayload);
                     await SendToSpecificClientAsync(id, socket, respBytes, ct);
                  }
                  else if (message is WsTuneRequest)
                  {
                     // A tune request is passed to the bridge and gets no reply.
                     bridge?.RequestTune();
                  }
               }
            }
            finally
            {
               // The heartbeat is stopped and awaited before the outer cleanup runs, so it does
               // not send after the socket is disposed or after its lock is removed.
               heartbeatCts.Cancel();
               await heartbeatTask.ConfigureAwait(false);
            }
         }
         catch (OperationCanceledException)
         {
            // Stopping the bridge
         }
         catch (WebSocketException)
         {
            // Handled by cleanup below
         }
         catch (Exception ex)
         {
            Logger.LogError(MethodName, $"Device WebSocket receive error for {id}: {ex.Message}");
         }
         finally
         {
            // Same cleanup order as on the other channels.
            TeardownWebSocketClient(id, _wsSocketsDevices);

            if (_wsSendLocks.TryRemove(id, out var deviceSemaphore))
               deviceSemaphore.Dispose();
         }
      }

      /// <summary>
      /// Closes and removes a single WebSocket client from the given channel map.
      /// If the close handshake hangs, the wait gives up after 2s and the socket is disposed anyway.
      /// </summary>
      private void TeardownWebSocketClient(string id, ConcurrentDictionary<string, WebSocket> map)
      {
         // TryRemove lets only the first caller close and dispose a socket, even when the receive
         // loop and a failed broadcast both tear down the same id.
         if (map.TryRemove(id, out var socket))
         {
            try
            {
               // A close handshake is tried only in Open or CloseReceived, and the blocking wait
               // ends after 2 seconds; errors are ignored and the socket is always disposed.
               if (socket.State == WebSocketState.Open || socket.State == WebSocketState.CloseReceived)
                  socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "Closed", CancellationToken.None).Wait(TimeSpan.FromSeconds(2));
            }
            catch { }
            finally { socket.Dispose(); }
         }

         // The task entry is removed even when the socket was no longer in the map.
         _wsActiveTasks.TryRemove(id, out _);
      }

      /// <summary>
      /// Waits a short time, then starts the amplifier/tuner clients and the bridging
      /// if the bridge is configured and bridging has not started yet.
      /// </summary>
      private async Task ConnectToRadioAsync(CancellationToken cancellationToken)
      {
         try
         {
            Logger.LogVerbose(MethodName, $"Bridge is configured. Connecting to radio in {RADIO_CONNECT_DELAY_SECONDS} seconds.");
            // The delay is cancelled through the token of the current bridge when StopBridge runs.
            await Task.Delay(TimeSpan.FromSeconds(RADIO_CONNECT_DELAY_SECONDS), cancellationToken);
         }
         catch (OperationCanceledException)
         {
            Logger.LogVerbose(MethodName, "Radio connection cancelled.");
            return;
         }

         // The conditions are checked again after the delay, because the bridge may have been
         // restarted or may already be bridging.
         if (bridge == null || isPalBridgingStarted || State != BridgeState.BridgeConfigured)
         {
            Logger.LogVerbose(MethodName, "Bridge not ready or already bridging, radio connection skipped.");
            return;
         }

         // The amplifier and tuner clients start only when enabled in settings; the VITA sender
         // always starts.
         if (Settings.PgxlEnable)
         {
            bridge.StartAmpClient();
         }

         if (Settings.TgxlEnable)
         {
            bridge.StartTunerClient();
         }

         // The flag is set before the VITA sender starts, as in StartBridge.
         isPalBridgingStarted = true;
         bridge.StartVitaSender();

         Logger.LogVerbose(MethodName, $"Bridging operations completed...");
      }

      /// <summary>
      /// Stops a running bridge, reloads the configuration, restarts radio discovery,
      /// creates and starts a new bridge with its event listeners, and starts bridging
      /// when a radio is already known.
      /// </summary>
      private async Task StartBridge()
      {
         try
         {
            // An existing bridge is stopped first, which also resets radioFound and
            // isPalBridgingStarted.
            if (bridge != null)
            {
               await StopBridge();
               apiTokenSource = null;
               bridge = null;
            }

            // No start passes an expired trial without a license; the next radio heard is checked again.
            if (!licenseValid && TrialPeriodDaysLeftIsZero)
            {
               Logger.LogVerbose(MethodName, "Trial expired and no valid license, bridge not started.");
               // The start is refused before any setting is reloaded or any bridge is created.
               discovery?.ClearDiscoveredRadios();
               State = BridgeState.AwaitingLicenseConfirmation;
               return;
            }

            // The Starting state is broadcast; the start stays in this state until
            // bridge.StartAsync returns.
            State = BridgeState.Starting;

            Logger.LogVerbose(MethodName, "Bridge starting...");

            // The settings are reloaded from storage, so configuration changes made since the last
            // start apply to the new bridge.
            Settings.LoadConfig(logFile, false);

            // Both the discovery service's list and the local snapshot are cleared before
            // discovery restarts, so radios are reported afresh to the new bridge.
            discovery?.ClearDiscoveredRadios();
            DiscoveredRadios?.Clear();

            if (discovery != null)
            {
               await discovery.StartAsync();
            }

            // A new source for each bridge, so cancelling it affects only this bridge and its
            // pending connection.
            apiTokenSource = new CancellationTokenSource();

            bridge = new Bridge(apiTokenSource.Token);
            bridge.Initialize();
            // The null-forgiving operator relies on ExecuteAsync having created discovery.
            bridge.SetRadioDiscoveryListener(discovery!);

            // Handlers are attached before StartAsync, so events raised during the start are
            // handled; StopBridge detaches this same set.
            bridge.RadioConnectionStatusChanged += OnRadioConnectionStatusChanged;
            bridge.RadioInfoReceived += OnRadioInfoReceived;
            bridge.MeterDataForWebSocket += OnMeterDataForWebSocket;
            bridge.TxFrequencyForWebSocket += OnTxFrequencyForWebSocket;
            bridge.MeterConfigChangedForWebSocket += OnMeterConfigChangedForWebSocket;
            bridge.DeviceDataForWebSocket += OnDeviceDataForWebSocket;
            bridge.DeviceConnectionStateForWebSocket += OnDeviceConnectionStateForWebSocket;

            await bridge.StartAsync();

            // BridgeConfigured is the state the discovery handlers and ConnectToRadioAsync wait
            // for before they start bridging.
            State = BridgeState.BridgeConfigured;

            // A radio reported while the bridge was starting (State was Starting, so the discovery
            // handler did not connect) is connected here without the 10 second delay.
            if (radioFound && bridge != null && !isPalBridgingStarted)
            {
               if (Settings.PgxlEnable)
               {
                  bridge.StartAmpClient();
               }

               if (Settings.TgxlEnable)
               {
                  bridge.StartTunerClient();
               }

               isPalBridgingStarted = true;
               bridge.StartVitaSender();
            }
         }
         catch (ObjectDisposedException)
         {
         }
         catch (OperationCanceledException)
         {
         }
         catch (Exception ex)
         {
            // Any other failure leaves the service in StartFailure.
            Logger.LogError(MethodName, "Error during bridge start: " + ex.Message);
            State = BridgeState.StartFailure;
         }
      }

      /// <summary>
      /// Sends the new bridge state to all data feed clients.
      /// </summary>
      private async Task SendStateToClientsAsync(BridgeState state)
      {
         // No message is built when no data feed client is connected or the service is stopping.
         if (isStopping || _wsSocketsFeed.IsEmpty)
            return;

         // The state is sent as its enum name.
         var status = new WsStatusChange() { State = state.ToString() };
         var payload = WsMessageSerializer.Serialize(status);
         byte[] bytes = Encoding.UTF8.GetBytes(payload);

         // The map is copied first, so clients that join or leave during the sends do not disturb
         // the loop.
         var clientSockets = _wsSocketsFeed.ToArray();
         foreach (var kvp in clientSockets)
         {
            try
            {
               if (kvp.Value.State == WebSocketState.Open)
               {
                  // Sends run one after another with no cancellation, so a client whose lock is
                  // busy delays every client after it.
                  await SendToSpecificClientAsync(kvp.Key, kvp.Value, bytes, CancellationToken.None);
               }
            }
            catch (WebSocketException)
            {
               // A failed send tears down that client only; the loop continues with the rest.
               TeardownWebSocketClient(kvp.Key, _wsSocketsFeed);
            }
            catch (ObjectDisposedException)
            {
               TeardownWebSocketClient(kvp.Key, _wsSocketsFeed);
            }
         }
      }

      /// <summary>
      /// Handles a command sent by a data feed client and returns the response.
      /// </summary>
      private async Task<WsCommandResponse> HandleCommandAsync(WsCommandRequest request, CancellationToken ct)
      {
         // Command text is matched against BridgeState names without regard to case; for example
         // start becomes Start, while an unmatched text becomes Undefined and gets the default
         // reply.
         if (!Enum.TryParse<BridgeState>(request.Command, true, out var command))
         {
            command = BridgeState.Undefined;
         }

         switch (command)
         {
            case BridgeState.Start:
               // Start is refused while cooling down, and the reply reports CoolingDown.
               if (State == BridgeState.CoolingDown)
               {
                  return new WsCommandResponse() { Command = request.Command, State = BridgeState.CoolingDown.ToString() };
               }

               // StartBridge is awaited, so the reply goes out after the start attempt has
               // finished. It always reports Starting, even when the start failed or was refused.
               await StartBridge();
               Settings.StartConfigWatcher(logFile);
               return new WsCommandResponse() { Command = request.Command, State = BridgeState.Starting.ToString() };

            case BridgeState.Stop:
               // Stop during a cool-down ends the wait at once and moves straight to Stopped.
               if (State == BridgeState.CoolingDown)
               {
                  ctsStop?.Cancel();
                  ctsStop?.Dispose();
                  ctsStop = null;
                  State = BridgeState.Stopped;
                  return new WsCommandResponse() { Command = request.Command, State = BridgeState.Stopped.ToString() };
               }

               // In any other state the stop and cool-down run in the background, and the reply
               // goes out immediately with Stopping.
               _ttracker.Add(StopAndCoolDownAsync());
               return new WsCommandResponse() { Command = request.Command, State = BridgeState.Stopping.ToString() };

            case BridgeState.Restart:
               if (State == BridgeState.CoolingDown)
               {
                  return new WsCommandResponse() { Command = request.Command, State = BridgeState.CoolingDown.ToString() };
               }

               // The restart runs in the background; if another restart is already running, the
               // new one returns at once.
               _ttracker.Add(RestartBridgeAsync());
               return new WsCommandResponse() { Command = request.Command, State = BridgeState.Restarting.ToString() };

            case BridgeState.DiscoveredRadios:
               // The discovered radios are serialized as indented JSON into the Data field.
               string radiosJson = SerializeDiscoveredRadios();
               return new WsCommandResponse() { Command = request.Command, State = BridgeState.DiscoveredRadios.ToString(), Data = radiosJson };

            case BridgeState.SendToast:
               string toastMessage = request.Data ?? string.Empty;
               // A toast is sent only when the text is not blank and a bridge exists; otherwise
               // the reply carries an explanation in Data.
               if (!string.IsNullOrWhiteSpace(toastMessage) && bridge != null)
               {
                  bridge.SendToastMessageToRadio(toastMessage);
                  return new WsCommandResponse() { Command = request.Command, State = State.ToString() };
               }

               return new WsCommandResponse() { Command = request.Command, State = State.ToString(), Data = "Toast message is empty or bridge is not running." };

            case BridgeState.LicenseStatus:
               // The license is re-checked only while unlicensed and while no monitored process is
               // running; a monitor that does not exist yet counts as none running.
               if (!licenseValid && processMonitor?.IsAnyAppRunning() != true)
               {
                  Task checkTask = RunLicenseCheckSafeAsync();
                  // Waits at most 3.5 seconds. If the delay wins, or ct is cancelled, the check
                  // keeps running and is tracked, and the reply uses the values known now.
                  Task completed = await Task.WhenAny(checkTask, Task.Delay(API_HANDLER_TIMEOUT, ct));
                  if (completed != checkTask)
                  {
                     _ttracker.Add(checkTask);
                  }
               }

               return new WsCommandResponse()
               {
                  Command = request.Command,
                  State = State.ToString(),
                  Data = new WsLicenseInfo()
                  {
                     LicenseValid = Settings.LicenseValid,
                     TrialDaysLeft = Settings.TrialDaysLeft,
                     TrialExpired = TrialPeriodDaysLeftIsZero && !licenseValid,
                     ApplicationTerminateDate = Settings.ApplicationTerminateDate
                  }
               };

            case BridgeState.Status:
               // Status only reports the current state and changes nothing.
               return new WsCommandResponse() { Command = request.Command, State = State.ToString() };

            default:
               return new WsCommandResponse() { Command = request.Command, State = BridgeState.Undefined.ToString() };
         }
      }

      /// <summary>
      /// A connection status change of the radio restarts the bridge, unless a restart is already running.
      /// </summary>
      private void OnRadioConnectionStatusChanged(object? sender, ConnectionStatusChangedEventArgs e)
      {
         // Changes during a restart are ignored. Any other change, connect or disconnect, restarts
         // the bridge; the event arguments are not inspected.
         if (isConfigLoading)
            return;

         Logger.LogVerbose(MethodName, "Radio connection status changed, restarting bridge.");
         // Tracked, so StopAsync waits for the restart.
         _ttracker.Add(RestartBridgeAsync());
      }

      /// <summary>
      /// Forwards meter, TX frequency and meter configuration data to the event clients.
      /// </summary>
      private void OnMeterDataForWebSocket(object? sender, WsMeterData message)
      {
         // Fire and forget, so the bridge's event thread does not wait for socket sends.
         _ = SendDataToAllEventClientsAsync(message);
      }

      private void OnTxFrequencyForWebSocket(object? sender, WsTxFrequency message)
      {
         _ = SendDataToAllEventClientsAsync(message);
      }

      private void OnMeterConfigChangedForWebSocket(object? sender, WsMeterConfig message)
      {
         _ = SendDataToAllEventClientsAsync(message);
      }

      /// <summary>
      /// Forwards device data and device connection state to the device clients.
      /// </summary>
      private void OnDeviceDataForWebSocket(object? sender, WsDeviceData message)
      {
         // Fire and forget, as with the event channel.
         _ = SendDataToAllDeviceClientsAsync(message);
      }

      private void OnDeviceConnectionStateForWebSocket(object? sender, WsDeviceConnectionState state)
      {
         _ = SendDataToAllDeviceClientsAsync(state);
      }

      private string SerializeDiscoveredRadios()
      {
         // When no discovery event has arrived yet, the field is null and the result is the JSON
         // text null.
         return JsonSerializer.Serialize(DiscoveredRadios, new JsonSerializerOptions { WriteIndented = true });
      }

      internal async Task SendDataToAllDeviceClientsAsync(WsMessage message)
      {
         // Returns at once during shutdown or when no device client is connected.
         if (isStopping || _wsSocketsDevices.IsEmpty)
            return;

         var payload = WsMessageSerializer.Serialize(message);
         byte[] bytes = Encoding.UTF8.GetBytes(payload);

         var clientSockets = _wsSocketsDevices.ToArray();
         foreach (var kvp in clientSockets)
         {
            try
            {
               // No state check happens here; SendToSpecificClientAsync checks for an open socket
               // after taking the lock.
               await SendToSpecificClientAsync(kvp.Key, kvp.Value, bytes, CancellationToken.None);
            }
            catch (WebSocketException)
            {
               TeardownWebSocketClient(kvp.Key, _wsSocketsDevices);
            }
            catch (ObjectDisposedException)
            {
               TeardownWebSocketClient(kvp.Key, _wsSocketsDevices);
            }
         }
      }

      internal async Task SendDataToAllEventClientsAsync(WsMessage message)
      {
         // Returns at once during shutdown or when no event client is connected.
         if (isStopping || _wsSocketsEvents.IsEmpty)
            return;

         var payload = WsMessageSerializer.Serialize(message);
         byte[] bytes = Encoding.UTF8.GetBytes(payload);

         var clientSockets = _wsSocketsEvents.ToArray();
         foreach (var kvp in clientSockets)
         {
            try
            {
               if (kvp.Value.State == WebSocketState.Open)
               {
                  // Sends run one after another with no cancellation, so one slow client delays
                  // the others.
                  await SendToSpecificClientAsync(kvp.Key, kvp.Value, bytes, CancellationToken.None);
               }
            }
            catch (WebSocketException)
            {
               TeardownWebSocketClient(kvp.Key, _wsSocketsEvents);
            }
            catch (ObjectDisposedException)
            {
               TeardownWebSocketClient(kvp.Key, _wsSocketsEvents);
            }
         }
      }

      /// <summary>
      /// Lowest-level send helper. Acquires the per-client SemaphoreSlim, re-checks socket state
      /// after acquiring it (the socket could have transitioned to closing while we were waiting),
      /// then sends the payload in text mode.
      /// </summary>
      /// <param name="id">The key of the client to send to</param>
      /// <param name="socket">The WebSocket to send the data to</param>
      /// <param name="buffer">The data to send</param>
      /// <param name="cancellationToken">Token to cancel the send operation</param>
      private async Task SendToSpecificClientAsync(string id, WebSocket socket, byte[] buffer, CancellationToken cancellationToken)
      {
         SemaphoreSlim? lockSlim = null;

         // A missing lock means the client has left or is being torn down, so the send is silently
         // dropped.
         if (!_wsSendLocks.TryGetValue(id, out lockSlim))
         {
            return;
         }

         // Prevent Race Conditions, wait for permission to send this specific user data
         await lockSlim.WaitAsync(cancellationToken);

         try
         {
            if (socket.State != WebSocketState.Open)
            {
               return;
            }

            // The whole buffer goes out as one complete text frame.
            await socket.SendAsync(new ArraySegment<byte>(buffer), WebSocketMessageType.Text, true, cancellationToken);
         }
         finally
         {
            // This MUST happen if we want to send anything else to this client
            lockSlim.Release();
         }
      }

      private void StopWebSocketServer()
      {
         try
         {
            // Cancelling first makes the accept loop and every client receive loop wind down while
            // the sockets are closed below.
            cts?.Cancel();

            // Each channel is closed with EndpointUnavailable and up to 2 seconds per socket, one
            // socket at a time, so many clients add up. Close errors are ignored and the socket is
            // always disposed.
            var dataFeedSnapshot = _wsSocketsFeed.ToArray();
            foreach (var kvp in dataFeedSnapshot)
            {
               try
               {
                  if (kvp.Value.State == WebSocketState.Open)
                  {
                     kvp.Value.CloseAsync(WebSocketCloseStatus.EndpointUnavailable, "Closing", CancellationToken.None)
                        .Wait(TimeSpan.FromSeconds(2));
                  }
                  kvp.Value.Dispose();
               }
               catch { }
            }
            var eventFeedSnapshot = _wsSocketsEvents.ToArray();
            foreach (var kvp in eventFeedSnapshot)
            {
               try
               {
                  if (kvp.Value.State == WebSocketState.Open)
                  {
                     kvp.Value.CloseAsync(WebSocketCloseStatus.EndpointUnavailable, "Closing", CancellationToken.None)
                        .Wait(TimeSpan.FromSeconds(2));
                  }
                  kvp.Value.Dispose();
               }
               catch { }
            }
            var deviceSnapshot = _wsSocketsDevices.ToArray();
            foreach (var kvp in deviceSnapshot)
            {
               try
               {
                  if (kvp.Value.State == WebSocketState.Open)
                  {
                     kvp.Value.CloseAsync(WebSocketCloseStatus.EndpointUnavailable, "Closing", CancellationToken.None)
                        .Wait(TimeSpan.FromSeconds(2));
                  }
                  kvp.Value.Dispose();
               }
               catch { }
            }
            // Waits up to 5 seconds for the receive tasks; their cleanup blocks remove map entries
            // and locks as they finish.
            var activeTasks = _wsActiveTasks.Values.ToArray();
            if (activeTasks.Length > 0)
            {
               try
               {
                  Task.WhenAll(activeTasks).Wait(TimeSpan.FromSeconds(5));
               }
               catch (AggregateException) { }
            }

            // The listener is closed after the sockets, so GetContextAsync can no longer hand over
            // new clients.
            if (httpListener != null)
            {
               httpListener.Close();
               httpListener = null;
               Logger.LogVerbose(MethodName, "HttpListener closed");
            }

            _wsSocketsFeed.Clear();
            _wsSocketsEvents.Clear();
            _wsSocketsDevices.Clear();
            // The remaining locks are disposed only after the client tasks had their wait.
            foreach (var sl in _wsSendLocks.Values) sl.Dispose();
            _wsSendLocks.Clear();
            _wsActiveTasks.Clear();

            // Nulled so a second call, from DisposeManaged after StopAsync, finds nothing to
            // cancel.
            cts?.Dispose();
            cts = null;
         }
         catch (ObjectDisposedException)
         {
         }
         catch (OperationCanceledException)
         {
         }
         catch (Exception)
         {
         }
      }

      /// <summary>
      /// Runs the license check while holding the state lock.
      /// </summary>
      private async Task RunLicenseCheckAsync()
      {
         // The wait has no token or timeout, so a check waits for any check already running.
         await radioStateLock.WaitAsync();
         try
         {
            // Release is in finally, so a failing check never leaves the lock held.
            await CheckLicenseAsync();
         }
         finally
         {
            radioStateLock.Release();
         }
      }

      /// <summary>
      /// Runs the license check and logs any failure instead of throwing.
      /// </summary>
      private async Task RunLicenseCheckSafeAsync()
      {
         try
         {
            // Used where the result is not awaited directly, such as the LicenseStatus timeout
            // path, so failures are logged instead of surfacing as unobserved task exceptions.
            await RunLicenseCheckAsync();
         }
         catch (ObjectDisposedException)
         {
         }
         catch (Exception ex)
         {
            Logger.LogVerbose(MethodName, "License check failed: " + ex.Message);
         }
      }

      /// <summary>
      /// Daily timer callback, runs the license check.
      /// </summary>
      private async void OnDailyTimesCheckAsync(object? s, ElapsedEventArgs o)
      {
         // The handler is async void, so every exception is caught inside; the guard also covers a
         // timer tick that arrives after stop or disposal.
         if (disposed || TimeCheckTimer == null)
         {
            return;
         }

         try
         {
            await RunLicenseCheckAsync();
         }
         catch (ObjectDisposedException)
         {
         }
         catch (Exception)
         {
            Logger.LogLudicrous(MethodName, "Daily license check failed.");
         }
      }

      /// <summary>
      /// Recomputes the trial countdown when the radio software is not running,
      /// extends the trial where a trial code is known, and decides whether the trial has expired.
      /// </summary>
      private async Task CheckLicenseAsync()
      {
         // A valid license ends the check at once and clears the trial flag.
         if (licenseValid)
         {
            TrialPeriodDaysLeftIsZero = false;
            return;
         }

         // Process names for the ProcessMonitor; they are used only when the monitor is first
         // created.
         string[] processNames = new string[]
         {
            StringHelper.Reverse("rewoP") + StringHelper.Reverse("RDS") + StringHelper.Reverse(""),
            "Flex" + StringHelper.Reverse("oidaR") + StringHelper.Reverse("")
         };

         if (processMonitor == null)
         {
            processMonitor = new ProcessMonitor(processNames);
         }

         if (timeHelper == null)
         {
            timeHelper = new NetworkTimeHelper();
         }

         // Network time is preferred; the local clock is used only when no network time is
         // available.
         DateTime? networkTime = await timeHelper.GetNetworkTimeAsync();
         DateTime timeToUse = networkTime.HasValue ? networkTime.Value : DateTime.Now;

         // The countdown is recomputed only while none of the monitored processes runs; otherwise
         // the trial flag keeps its previous value, apart from the cutoff check below.
         if (!processMonitor.IsAnyAppRunning())
         {
            // TestDate returns the days remaining, or a negative code that is stored as 0 days.
            int days = LicenseManager.TestDate(timeToUse);
            if (days >= 0)
            {
               Settings.TrialDaysLeft = days;
            }
            else
            {
               Settings.TrialDaysLeft = 0;
            }
            Settings.SaveConfig(logFile);

            if (days >= 0)
            {
               Logger.LogInfo(MethodName, $"{days} trial days remaining (expires {Settings.TrialPeriodDays} days from first run).");
               // Exactly 0 days marks the trial expired, and a positive count clears the flag.
               if (days == 0)
               {
                  TrialPeriodDaysLeftIsZero = true;
               }
               else if (days > 0)
               {
                  TrialPeriodDaysLeftIsZero = false;
               }

               // A trial extension is tried only once a radio serial has been recorded. It uses
               // the first stored hash that starts with TrialCodePrefix and is longer than it.
               if (Settings.LastRadioConnectedSerial.Trim().Length > 0)
               {
                  string? currentHash = Settings.LicenseHashes
                   .FirstOrDefault(s => s.StartsWith(Settings.TrialCodePrefix, StringComparison.OrdinalIgnoreCase)
                       && s.Length > Settings.TrialCodePrefix.Length);
                  if (currentHash != null)
                  {
                     // The part after the prefix is handed to ExtendTrial together with the serial
                     // and the chosen time.
                     string randomHash = currentHash.Substring(Settings.TrialCodePrefix.Length);
                     string serial = Settings.LastRadioConnectedSerial;
                     // The extension result overrides the day count: success clears the flag even
                     // at 0 days, failure sets it even when days remain.
                     bool result = LicenseManager.ExtendTrial(randomHash, serial, timeToUse);
                     if (result)
                     {
                        Logger.LogVerbose(MethodName, $"Trial extended.");
                        TrialPeriodDaysLeftIsZero = false;
                     }
                     else
                     {
                        Logger.LogError(MethodName, $"Trial extension failed.");
                        TrialPeriodDaysLeftIsZero = true;
                     }
                  }
               }
            }

            // The codes -2 and -3 mark the trial expired; -1 and -4 are only logged and leave the
            // flag unchanged.
            switch (days)
            {
               case -1:
                  Logger.LogVerbose(MethodName, "The current date could not be determined.");
                  break;
               case -2:
                  TrialPeriodDaysLeftIsZero = true;
                  Logger.LogVerbose(MethodName, "Trial period has expired.");
                  break;
               case -3:
                  TrialPeriodDaysLeftIsZero = true;
                  Logger.LogVerbose(MethodName, "Trial period has expired.");
                  break;
               case -4:
                  Logger.LogError(MethodName, "An unrecognized error has occurred.");
                  break;
            }
         }

         // The cutoff check runs whether or not a monitored process is running, but only with
         // network time. Comparing against midnight at the start of ApplicationTerminateDate makes
         // any network time after 00:00 of that date count as expired.
         if (licenseValid)
         {
            TrialPeriodDaysLeftIsZero = false;
         }
         else if (networkTime.HasValue && networkTime.Value > Settings.ApplicationTerminateDate.ToDateTime(TimeOnly.MinValue))
         {
            Logger.LogInfo(MethodName, "License expired and cutoff date reached, the startBridge will not fully start.");
            Logger.LogInfo(MethodName, "Subsequent restarts will require valid license.");
            TrialPeriodDaysLeftIsZero = true;
         }

         // Keeps the stored day count in step with the expired flag: an expired, unlicensed trial
         // is stored as 0 days, and the settings are saved only when the value actually changes.
         if (!licenseValid && TrialPeriodDaysLeftIsZero && Settings.TrialDaysLeft != 0)
         {
            Settings.TrialDaysLeft = 0;
            Settings.SaveConfig(logFile);
         }
      }
   }
}
