using System.Net;
using System.Net.Sockets;
using System.Text;
using IxriNex.Common;
using IxriNex.RADIO;
using EmulationSettings = IxriNex.Common.Settings;

namespace IxriNex.PGXL;

/// <summary>
/// Handles UDP discovery broadcasting for PGXL emulator
/// </summary>
public class PgDiscovery
{
	private readonly string logPrefix;
	private UdpClient? udpClient;
	private readonly CancellationToken emuToken;
	private System.Timers.Timer? broadcastTimer;
	private CancellationTokenRegistration registration;
	private bool isActive = false;
	/// <summary>
	/// Read only when StartAsync builds the timer; a new value takes effect after a stop and
	/// restart.
	/// </summary>
	private int broadcastIntervalMs = 2000; // 2 seconds

	// Cached values to avoid repeated conversions
	private IPAddress? cachedTargetAddress;
	private string? cachedTargetAddressString;
	/// <summary>
	/// Zero lets the OS pick a free port; set SourcePort before StartAsync, because Bind reads it
	/// only there.
	/// </summary>
	private int sourcePort = 0; // Auto-assigned
	private int targetPort;

	/// <summary>
	/// Gets or sets the broadcast interval in milliseconds
	/// </summary>
	public int BroadcastIntervalMs
	{
		get => broadcastIntervalMs;
		set => broadcastIntervalMs = value;
	}

	/// <summary>
	/// Initializes a new instance of PgDiscovery
	/// </summary>
	/// <param name="targetPort">Target port for discovery broadcasts</param>
	/// <param name="emuToken">Cancellation token from main coordinator</param>
	public PgDiscovery(int targetPort, CancellationToken emuToken)
	{
		this.targetPort = targetPort;
		this.logPrefix = this.GetType().Name;
		this.emuToken = emuToken;
	}

	/// <summary>
	/// Starts the discovery broadcasting
	/// </summary>
	public async Task StartAsync()
	{
		// Guards against a second socket and timer. isActive is set only after a successful start,
		// so a failed start can be retried.
		if (isActive)
			return;

		try
		{
			// Get broadcast address from shared settings and cache it
			cachedTargetAddress = EmulationSettings.BridgeBroadcastAddress;
			// The address is read from settings once here; changing the broadcast address later
			// needs a restart.
			cachedTargetAddressString = cachedTargetAddress.ToString();
			System.Diagnostics.Trace.WriteLine($"Using UDP broadcast address: {cachedTargetAddressString}");

			// Initialize UDP client for broadcasting with port assigned from system
			udpClient = new UdpClient
			{
				EnableBroadcast = true
			};
			// Must come before Bind to take effect; it lets a fixed SourcePort be shared with
			// another socket.
			udpClient.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);

			// Bind to assigned port (0 = auto-assign) and any available interface
			udpClient.Client.Bind(new IPEndPoint(IPAddress.Any, this.SourcePort));

			// Get the assigned port
			var assignedPort = ((IPEndPoint)udpClient.Client.LocalEndPoint!).Port;

			// Set up timer for periodic broadcasts
			broadcastTimer = new System.Timers.Timer(this.BroadcastIntervalMs);
			// With AutoReset, Elapsed fires every interval on thread-pool threads, and ticks can
			// overlap if a send takes longer than the interval.
			broadcastTimer.Elapsed += OnBroadcastTimerElapsed;
			broadcastTimer.AutoReset = true;

			// Register cancellation callback
			registration = emuToken.Register(Stop);

			// Start broadcasting
			broadcastTimer.Start();
			// Set last, so a partly failed start leaves the object inactive.
			isActive = true;

			Logger.LogVerbose(this.logPrefix, $"PGXL Emulator discovery broadcast started on UDP source port {assignedPort}");
		}
		catch (Exception ex)
		{
			Logger.LogError(this.logPrefix, $"Failed to start discovery: {ex.Message}");
			broadcastTimer?.Elapsed -= OnBroadcastTimerElapsed;
			broadcastTimer?.Stop();
			broadcastTimer?.Dispose();
			broadcastTimer = null;
			// avoid leaks from partially opened sockets
			try { udpClient?.Close(); } catch { }
			udpClient = null;
		}
	}

	/// <summary>
	/// Pauses broadcasting temporarily (stops timer only) - used during events
	/// </summary>
	public void PauseBroadcasting()
	{
		if (!isActive)
			return;

		// isActive stays true here, so StartAsync returns early and cannot resume; only StopAsync
		// followed by StartAsync restarts broadcasting.
		broadcastTimer?.Stop();
		Logger.LogVerbose(logPrefix, "Status broadcasting paused");
	}

	/// <summary>
	/// Stops the discovery broadcasting (full cleanup)
	/// </summary>
	public async Task StopAsync()
	{
		if (!isActive)
			return;

		// Cleared first, so a repeated or concurrent call returns early.
		isActive = false;

		try
		{
			// After this, cancelling the coordinator token no longer calls Stop on a timer that is
			// being torn down.
			registration.Dispose();
		}
		catch { }

		// Unsubscribing before disposing means later ticks no longer reach the send handler.
		broadcastTimer?.Elapsed -= OnBroadcastTimerElapsed;
		broadcastTimer?.Stop();
		broadcastTimer?.Dispose();
		broadcastTimer = null;

		udpClient?.Close();
		udpClient = null;
	}

	/// <summary>
	/// Sets the source port for UDP broadcasting (0 = auto-assign)
	/// </summary>
	public int SourcePort
	{
		get => sourcePort;
		set => sourcePort = value;
	}

	/// <summary>
	/// Timer event handler for periodic discovery broadcasts
	/// </summary>
	private void OnBroadcastTimerElapsed(object? sender, System.Timers.ElapsedEventArgs e)
	{
		// Ticks that arrive after shutdown or cancellation send nothing.
		if (udpClient == null || this.emuToken.IsCancellationRequested)
			return;

		try
		{
			// Create set of key=value pairs
			string broadcastMessage = $"bridge={EmulationSettings.BridgeIpAddressString};" +
									$"fw={EmulationSettings.AmpFwVersion};" +
									$"serial={EmulationSettings.AmpSerialNumber};";

			// Convert to bytes
			byte[] broadcastData = Encoding.UTF8.GetBytes(broadcastMessage);

			// Send broadcast using pre-computed strings/objects
			udpClient.Send(broadcastData, broadcastData.Length, cachedTargetAddressString, this.targetPort);
		}
		catch (Exception ex)
		{
			// The error is logged and swallowed and the timer keeps running, so a failed send
			// costs one tick only.
			Logger.LogInfo(logPrefix, $"discovery broadcast error: {ex.Message}");
		}
	}

	/// <summary>
	/// Stops the broadcast timer when the coordinator token is cancelled
	/// </summary>
	private void Stop()
	{
		// Only the timer halts; the socket stays open and isActive stays true until StopAsync.
		broadcastTimer?.Stop();
	}
}
