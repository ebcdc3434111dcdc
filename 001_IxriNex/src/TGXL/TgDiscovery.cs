/*
 * Announces a tuner's presence on the network by sending a UDP broadcast text on a repeating
 * timer. Start reads the broadcast address from shared settings and binds a broadcast-enabled
 * socket to SourcePort. It then starts a timer whose Elapsed handler builds and sends the
 * announcement on each tick. The owner's cancellation token only halts the timer; Stop releases
 * the timer and socket and allows a later Start. SourcePort and BroadcastIntervalMs are read only
 * when Start runs, so they must be set beforehand.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace IxriNex.TGXL
{
    public class TgDiscovery
    {
        #region Fields
        /// <summary>
        /// Token supplied by the owner; cancelling it stops the timer through OnStoppingToken and
        /// makes OnBroadcast skip sending.
        /// </summary>
        private readonly CancellationToken stoppingToken;

        private UdpClient? udpClient;
        private System.Timers.Timer? broadcastTimer;
        private CancellationTokenRegistration tokenRegistration;

        /// <summary>
        /// Makes Start and Stop run their setup or teardown once each; it stays false if Start
        /// fails, so Start can be retried.
        /// </summary>
        private bool isBroadcasting;
        private readonly string logClassName;           // caches GetType().Name
        private IPAddress broadcastIp = null!;          // initialised in Start()
        private string? broadcastIpString = null;       // initialised in Start()
        private int sourcePort = 0;
        private int targetPort = 0;

        private int broadcastIntervalMs = 2000;
        #endregion

        #region Construction
        public TgDiscovery(int targetPort, CancellationToken emuToken)
        {
            this.targetPort = targetPort;
            logClassName = this.GetType().Name;
            this.stoppingToken = emuToken;
        }
        #endregion

        #region Properties
        public int BroadcastIntervalMs
        {
            get => broadcastIntervalMs;
            set => broadcastIntervalMs = value;
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Starts broadcasting presence if not already running.
        /// </summary>
        public void Start()
        {
            if (isBroadcasting)
                return;

            try
            {
                // Resolve broadcast address once
                broadcastIp = Common.Settings.BridgeBroadcastAddress;
                broadcastIpString = broadcastIp.ToString();
                Trace.WriteLine("BroadcastIp > Start() : " + this.broadcastIpString);
                udpClient = new UdpClient
                {
                    EnableBroadcast = true
                };

                udpClient.Client.SetSocketOption(
                    SocketOptionLevel.Socket,
                    SocketOptionName.IpTimeToLive,
                    true);

                // With SourcePort left at 0 the system picks a free port, which is why the bound
                // port is read back from LocalEndPoint for the log.
                udpClient.Client.Bind(new IPEndPoint(IPAddress.Any, SourcePort));
                int port = ((IPEndPoint)udpClient.Client.LocalEndPoint!).Port;

                // The interval is copied here, so changing BroadcastIntervalMs while running has
                // no effect until the next Start.
                broadcastTimer = new System.Timers.Timer(BroadcastIntervalMs);
                broadcastTimer.Elapsed += OnBroadcast;

                broadcastTimer.AutoReset = true;
                tokenRegistration = stoppingToken.Register(OnStoppingToken);
                broadcastTimer.Start();

                isBroadcasting = true;
                Common.Logger.LogVerbose(logClassName, $"> UDP endpoint established on port {port}");
            }
            catch (Exception ex)
            {
                Common.Logger.LogError(logClassName, "> Start() : " + ex.Message);

                if (broadcastTimer != null)
                {
                    broadcastTimer.Elapsed -= OnBroadcast;
                    broadcastTimer.Stop();
                    broadcastTimer.Dispose();
                    broadcastTimer = null;
                }

                try { udpClient?.Close(); } catch { }
                udpClient = null;
            }
        }

        /// <summary>
        /// Only halts the timer, leaving the socket open and isBroadcasting true, so Start returns
        /// at once afterwards and Stop is still needed for teardown.
        /// </summary>
        public void PauseBroadcasting()
        {
            if (!isBroadcasting)
                return;

            broadcastTimer?.Stop();
            Common.Logger.LogVerbose(logClassName, "> Discovery broadcasting paused.");
        }

        /// <summary>
        /// Stops broadcasting and releases resources.
        /// </summary>
        public void Stop()
        {
            Common.Logger.LogLudicrous(logClassName, $"> Attempting to Stop.");

            if (!isBroadcasting)
                return;

            // Cleared first so repeated Stop calls return early; the registration is disposed
            // before the timer so the cancellation callback cannot reach it mid-disposal.
            isBroadcasting = false;
            // Dispose cancellation registration.
            try { tokenRegistration.Dispose(); } catch { }

            if (broadcastTimer != null)
            {
                broadcastTimer.Elapsed -= OnBroadcast;
                broadcastTimer.Stop();
                broadcastTimer.Dispose();
                broadcastTimer = null;
            }

            if (udpClient != null)
            {
                udpClient.Close();
                udpClient = null;
            }
        }

        public int SourcePort
        {
            get => sourcePort;
            set => sourcePort = value;
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Runs on a thread-pool thread each tick; the checks skip sending once Stop has cleared
        /// the socket or cancellation was requested.
        /// </summary>
        private void OnBroadcast(object? sender, System.Timers.ElapsedEventArgs e)
        {
            if (udpClient == null || stoppingToken.IsCancellationRequested)
                return;

            try
            {
                // Settings are re-read on every tick, so changes appear in the next announcement;
                // the text ends with a trailing space, e.g. "TGXLAUTOTUNE <bridge IP> V<firmware>
                // SN<serial> ".
                string message = $"TGXLAUTOTUNE {Common.Settings.BridgeIpAddressString} V{Common.Settings.TunerFwVersion} SN{Common.Settings.TunerSerialNumber} ";
                var data = Encoding.UTF8.GetBytes(message);
                udpClient.Send(data, data.Length, broadcastIpString, targetPort);
            }
            catch (Exception ex)
            {
                // Send errors are logged and swallowed so one failed tick does not stop later
                // ones.
                Common.Logger.LogInfo(logClassName, "Broadcast error: " + ex.Message);
            }
        }

        private void OnStoppingToken()
        {
            broadcastTimer?.Stop();
        }
        #endregion
    }
}
