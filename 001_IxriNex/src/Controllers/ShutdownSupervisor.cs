using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using IxriNex.Common;
using IxriNex.PGXL;
using IxriNex.TGXL;
using IxriNex.RADIO;
using IxriNex.VITA;
using IxriNex.Plugins;

namespace IxriNex.Controllers
{
	/// <summary>
	/// Supervises the orderly shutdown of all service components.
	///
	/// Sequence: Suppress events -> Explicit plugin safety ->
	/// Unwire events -> Stop discovery -> Stop radio pings -> Stop VITA ->
	/// Stop radio discovery -> Disconnect radios -> Stop plugins ->
	/// Wait for client disconnect -> Destroy objects.
	/// </summary>
	public class ShutdownSupervisor
	{
		/// <summary>
		/// Module tag used in every log line from this class.
		/// </summary>
		private const string MAINMODULE = "ShutdownSupervisor";

		// Timeout waiting for client disconnect
		private const int CLIENT_DISCONNECT_TIMEOUT_MS = 10000;

		// Components that shutdown manages directly
		private PgDiscovery pgxlDiscoveryBroadcaster;
		private TgDiscovery tgxlDiscoveryBroadcaster;
		private RadioClient ampClient;
		private RadioClient tunerClient;
		private VitaMeterSender vitaMeterSender;
		private RadioDiscovery radioDiscoveryListener;
		private PluginManager pluginManager;
		private PgTcpServer pgxlTcpServer;
		private TgTcpServer tgxlTcpServer;
		private System.Timers.Timer tuneCarrierTimer;
		private CancellationTokenRegistration timerRegistration;
		private CancellationTokenSource bandChangeDebounceCts;

		// Bridge callbacks (flags on bridge, not components we own)
		private Action bridgeSuppressEventsCallback;
		private Action bridgeExplicitSafetyCallback;
		private Action bridgeUnwireEventsCallback;
		private Action bridgePreDestroyCallback;

		// Guards the shutdown-in-progress check
		private readonly SemaphoreSlim _shutdownSemaphore = new SemaphoreSlim(1, 1);

		// Shutdown state
		private ShutdownPhase currentPhase = ShutdownPhase.Idle;
		private bool shutdownInProgress;

		// Client disconnect tracking
		private TaskCompletionSource pgxlDisconnectTcs;
		private TaskCompletionSource tgxlDisconnectTcs;
		private CancellationTokenSource disconnectCts;

		// Events
		public event EventHandler ShutdownComplete;

		/// <summary>
		/// Current shutdown phase
		/// </summary>
		public ShutdownPhase CurrentPhase => currentPhase;

		/// <summary>
		/// Initialize the supervisor with references to all managed components
		/// </summary>
		public void Initialize(
			PgDiscovery pgxlDiscoveryBroadcaster,
			TgDiscovery tgxlDiscoveryBroadcaster,
			RadioClient ampClient,
			RadioClient tunerClient,
			VitaMeterSender vitaMeterSender,
			RadioDiscovery radioDiscoveryListener,
			PluginManager pluginManager,
			PgTcpServer pgxlTcpServer,
			TgTcpServer tgxlTcpServer,
			System.Timers.Timer tuneCarrierTimer,
			CancellationTokenRegistration timerRegistration,
			CancellationTokenSource bandChangeDebounceCts,
			Action bridgeSuppressEventsCallback,
			Action bridgeExplicitSafetyCallback,
			Action bridgeUnwireEventsCallback,
			Action bridgePreDestroyCallback)
		{
			this.pgxlDiscoveryBroadcaster = pgxlDiscoveryBroadcaster;
			this.tgxlDiscoveryBroadcaster = tgxlDiscoveryBroadcaster;
			this.ampClient = ampClient;
			this.tunerClient = tunerClient;
			this.vitaMeterSender = vitaMeterSender;
			this.radioDiscoveryListener = radioDiscoveryListener;
			this.pluginManager = pluginManager;
			this.pgxlTcpServer = pgxlTcpServer;
			this.tgxlTcpServer = tgxlTcpServer;
			this.tuneCarrierTimer = tuneCarrierTimer;
			this.timerRegistration = timerRegistration;
			this.bandChangeDebounceCts = bandChangeDebounceCts;
			this.bridgeSuppressEventsCallback = bridgeSuppressEventsCallback;
			this.bridgeExplicitSafetyCallback = bridgeExplicitSafetyCallback;
			this.bridgeUnwireEventsCallback = bridgeUnwireEventsCallback;
			this.bridgePreDestroyCallback = bridgePreDestroyCallback;

			// Wire up disconnect detection on PgTcpServer and TgTcpServer
			if (pgxlTcpServer != null)
				pgxlTcpServer.AllClientsDisconnected += OnAllClientsDisconnected;
			if (tgxlTcpServer != null)
				tgxlTcpServer.AllClientsDisconnected += OnAllClientsDisconnected;

			currentPhase = ShutdownPhase.Idle;
			shutdownInProgress = false;
		}

		/// <summary>
		/// Update the VITA-49 sender after re-initialization
		/// </summary>
		public void SetVitaMeterSender(VitaMeterSender vitaMeterSender)
		{
			this.vitaMeterSender = vitaMeterSender;
		}

		/// <summary>
		/// Update the plugin manager reference after re-initialization
		/// </summary>
		public void SetPluginManager(PluginManager pluginManager)
		{
			this.pluginManager = pluginManager;
		}

		/// <summary>
		/// Update the radio discovery listener reference after re-initialization
		/// </summary>
		public void SetRadioDiscoveryListener(RadioDiscovery radioDiscoveryListener)
		{
			this.radioDiscoveryListener = radioDiscoveryListener;
		}

		/// <summary>
		/// Initiate the shutdown sequence. Safe to call from any thread.
		/// </summary>
		public async Task BeginShutdownAsync()
		{
			// Acquire the semaphore before checking and setting the in-progress flag
			await _shutdownSemaphore.WaitAsync();
			try
			{
				// A second caller returns at once without waiting for the first shutdown to
				// finish, so ShutdownComplete is the only completion signal.
				if (shutdownInProgress)
				{
					Logger.LogLudicrous(MAINMODULE, "BeginShutdownAsync already in progress");
					return;
				}

				shutdownInProgress = true;
			}
			finally
			{
				_shutdownSemaphore.Release();
			}

			// The sequence runs outside the semaphore so a long shutdown does not block later
			// callers, who only need the flag check.
			await ExecuteShutdownAsync();
		}

		/// <summary>
		/// Execute the full shutdown sequence
		/// </summary>
		private async Task ExecuteShutdownAsync()
		{
			Logger.LogInfo(MAINMODULE, "Starting shutdown sequence");

			await RunPhaseAsync(ShutdownPhase.SuppressingEvents, () =>
			{
				// Set flags so event handlers know we're shutting down
				bridgeSuppressEventsCallback?.Invoke();
				return Task.CompletedTask;
			});

			// Runs before radio clients are disconnected, while the plugins can still reach the
			// radios.
			await RunPhaseAsync(ShutdownPhase.ExplicitPluginSafety, () =>
			{
				// Drive explicit plugin TX safety before we disconnect the radio clients
				bridgeExplicitSafetyCallback?.Invoke();
				return Task.CompletedTask;
			});

			// Event handlers are unwired only after the suppress flag and plugin safety, so late
			// events during those steps see the shutdown flag.
			await RunPhaseAsync(ShutdownPhase.UnwiringBridgeEvents, () =>
			{
				// Unwire event handlers
				bridgeUnwireEventsCallback?.Invoke();
				return Task.CompletedTask;
			});

			await RunPhaseAsync(ShutdownPhase.StoppingDiscoveryBroadcasts, () =>
			{
				// Pause UDP broadcasts
				pgxlDiscoveryBroadcaster?.PauseBroadcasting();
				tgxlDiscoveryBroadcaster?.PauseBroadcasting();
				return Task.CompletedTask;
			});

			await RunPhaseAsync(ShutdownPhase.StoppingRadioClientPings, () =>
			{
				// Stop pings
				ampClient?.StopPinging();
				tunerClient?.StopPinging();
				return Task.CompletedTask;
			});

			await RunPhaseAsync(ShutdownPhase.StoppingVitaMeter, () =>
			{
				// Pause VITA-49 UDP stream
				vitaMeterSender?.Pause();
				return Task.CompletedTask;
			});

			await RunPhaseAsync(ShutdownPhase.StoppingRadioDiscoveryListener, () =>
			{
				// Pause discovery listener
				radioDiscoveryListener?.PauseListening();
				return Task.CompletedTask;
			});

			// Both disconnects run concurrently, each bounded to 5000 ms, so this phase takes at
			// most about five seconds rather than ten.
			await RunPhaseAsync(ShutdownPhase.DisconnectingRadioClients, async () =>
			{
				// Disconnect radio TCP clients
				var tasks = new List<Task>();
				if (ampClient != null)
					tasks.Add(ampClient.DisconnectAndWaitAsync(5000));
				if (tunerClient != null)
					tasks.Add(tunerClient.DisconnectAndWaitAsync(5000));
				if (tasks.Count > 0)
					await Task.WhenAll(tasks);
			});

			await RunPhaseAsync(ShutdownPhase.DisconnectingPlugins, async () =>
			{
				// Stop plugins
				if (pluginManager != null)
					await pluginManager.StopAllAsync();
			});

			// Plugins and radios are already down here; clients of the two TCP servers get a
			// bounded chance to leave before the servers stop.
			await RunPhaseAsync(ShutdownPhase.WaitingForClientDisconnect, async () =>
			{
				// Wait for clients to disconnect
				await SignalReadyForDisconnect();
			});

			await RunPhaseAsync(ShutdownPhase.DestroyingObjects, async () =>
			{
				// A throwing pre-destroy callback must not skip the teardown below.
				try
				{
					bridgePreDestroyCallback?.Invoke();
				}
				catch { }

				// Final cleanup of all objects
				try
				{
					if (pgxlDiscoveryBroadcaster != null)
						await pgxlDiscoveryBroadcaster.StopAsync();
				}
				catch (Exception ex)
				{
					Logger.LogError(MAINMODULE, "Error stopping PGXL discovery broadcaster: " + ex.Message);
				}
				pgxlDiscoveryBroadcaster = null;

				try
				{
					tgxlDiscoveryBroadcaster?.Stop();
				}
				catch { }
				tgxlDiscoveryBroadcaster = null;

				try
				{
					ampClient?.Stop();
				}
				catch { }
				ampClient?.Dispose();
				ampClient = null;

				try
				{
					tunerClient?.Stop();
				}
				catch { }
				tunerClient?.Dispose();
				tunerClient = null;

				vitaMeterSender?.SetMeterList(null);
				vitaMeterSender?.Stop();
				vitaMeterSender = null;

				// The listener is only paused earlier and is released here without being stopped.
				radioDiscoveryListener = null;

				// Destroy all plugins
				try
				{
					if (pluginManager != null)
						pluginManager.Dispose();
				}
				catch (Exception ex)
				{
					Logger.LogError(MAINMODULE, "Error destroying plugins: " + ex.Message);
				}
				pluginManager = null;

				// Unwire and stop PgTcpServer disconnect detection
				if (pgxlTcpServer != null)
				{
					// Handlers are removed before StopAsync so the server's own stop does not call
					// back into this supervisor.
					pgxlTcpServer.AllClientsDisconnected -= OnAllClientsDisconnected;
					try
					{
						await pgxlTcpServer.StopAsync();
					}
					catch { }
				}
				pgxlTcpServer = null;

				// Unwire and stop TgTcpServer disconnect detection
				if (tgxlTcpServer != null)
				{
					tgxlTcpServer.AllClientsDisconnected -= OnAllClientsDisconnected;
					try
					{
						await tgxlTcpServer.StopAsync();
					}
					catch { }
				}
				tgxlTcpServer = null;

				try
				{
					// A CancellationTokenRegistration is a struct; disposing the default value
					// does nothing, so no null check is needed.
					timerRegistration.Dispose();
				}
				catch { }

				if (tuneCarrierTimer != null)
				{
					try
					{
						tuneCarrierTimer.Stop();
					}
					catch { }
					tuneCarrierTimer.Dispose();
					tuneCarrierTimer = null;
				}

				if (bandChangeDebounceCts != null)
				{
					try
					{
						bandChangeDebounceCts.Cancel();
					}
					catch { }
					bandChangeDebounceCts.Dispose();
					bandChangeDebounceCts = null;
				}

				Logger.LogInfo(MAINMODULE, "Shutdown sequence complete - all objects destroyed");
			});

			// Complete is set after teardown and before the event, so handlers of ShutdownComplete
			// see the final phase.
			currentPhase = ShutdownPhase.Complete;
			Logger.LogInfo(MAINMODULE, "Shutdown complete");

			ShutdownComplete?.Invoke(this, EventArgs.Empty);
		}

		/// <summary>
		/// Execute a single shutdown phase with logging
		/// </summary>
		private async Task RunPhaseAsync(ShutdownPhase phase, Func<Task> action)
		{
			// CurrentPhase is set before the action runs, so it reports the phase in progress
			// rather than the last finished one.
			currentPhase = phase;
			Logger.LogLudicrous(MAINMODULE, "Phase: " + phase);

			// Errors are logged and swallowed so a failing phase never stops later phases; every
			// phase runs in order regardless.
			try
			{
				await action();
			}
			catch (Exception ex)
			{
				Logger.LogError(MAINMODULE, "Error in phase " + phase + ": " + ex.Message);
			}

			Logger.LogLudicrous(MAINMODULE, "Phase: " + phase + " complete");
		}

		/// <summary>
		/// Wait (bounded) for all TCP clients to disconnect
		/// </summary>
		private async Task SignalReadyForDisconnect()
		{
			// RunContinuationsAsynchronously keeps the server's disconnect event thread from
			// running the rest of shutdown inline when TrySetResult completes the wait.
			pgxlDisconnectTcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
			tgxlDisconnectTcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

			// If no clients are connected, complete immediately
			if (pgxlTcpServer == null || pgxlTcpServer.ClientCount == 0)
				pgxlDisconnectTcs.TrySetResult();

			if (tgxlTcpServer == null || tgxlTcpServer.ClientCount == 0)
				tgxlDisconnectTcs.TrySetResult();

			disconnectCts = new CancellationTokenSource();
			// The timeout bounds the client wait at 10000 ms, logged as 10s.
			disconnectCts.CancelAfter(CLIENT_DISCONNECT_TIMEOUT_MS);

			Task allDisconnected = Task.WhenAll(pgxlDisconnectTcs.Task, tgxlDisconnectTcs.Task);
			Logger.LogLudicrous(MAINMODULE, "Waiting up to " + (CLIENT_DISCONNECT_TIMEOUT_MS / 1000) + "s for TCP clients to disconnect");

			try
			{
				// Cancellation only ends this wait; the result is the same whether clients left or
				// the timeout hit, and shutdown continues either way.
				await allDisconnected.WaitAsync(disconnectCts.Token);
			}
			catch (OperationCanceledException)
			{
				// Timeout reached - proceed with shutdown
			}
			finally
			{
				disconnectCts.Dispose();
				disconnectCts = null;
			}
		}

		/// <summary>
		/// Called when a TcpServer reports all clients have disconnected
		/// </summary>
		private void OnAllClientsDisconnected(object sender, EventArgs e)
		{
			// Senders are matched against the current fields, so an event from a server that is no
			// longer referenced completes neither wait.
			if (sender == pgxlTcpServer)
			{
				Logger.LogLudicrous(MAINMODULE, "PGXL all clients disconnected during shutdown");
				// Null before the wait phase creates the sources, so a disconnect reported earlier
				// is ignored here; the wait phase then relies on ClientCount instead.
				pgxlDisconnectTcs?.TrySetResult();
			}
			else if (sender == tgxlTcpServer)
			{
				Logger.LogLudicrous(MAINMODULE, "TGXL all clients disconnected during shutdown");
				tgxlDisconnectTcs?.TrySetResult();
			}
		}

		/// <summary>
		/// Reset the supervisor to Idle state for reuse with a new instance
		/// </summary>
		public void Reset()
		{
			// Component references are not restored here; Initialize must run again before another
			// shutdown can act on anything.
			currentPhase = ShutdownPhase.Idle;
			shutdownInProgress = false;
			pgxlDisconnectTcs = null;
			tgxlDisconnectTcs = null;
		}
	}
}
