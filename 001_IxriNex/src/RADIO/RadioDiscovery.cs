using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using IxriNex.Common;

namespace IxriNex.RADIO;

/// <summary>
///     Listens for radio discovery packets (<see cref="RadioDiscoveryPacket" /> text) on the
///     multicast group 239.255.0.25, UDP port 5000 (packets sent straight to the port count too),
///     and keeps the radios heard, by serial (by ip when a packet has no serial). The radio chosen per Settings.DiscoveryMethod (0 the first
///     heard, 1 the one with PreferredRadioSerial, 2 the one at PreferredRadioIpAddress; a blank
///     preference takes the first) is announced once through OnFirstDiscovery until
///     ClearDiscoveredRadios.
/// </summary>
public class RadioDiscovery
{
    private const string LogName = "RadioDiscovery";
    private const int DiscoveryPort = 5000;
    private static readonly IPAddress DiscoveryGroup = IPAddress.Parse("239.255.0.25");

    private readonly CancellationToken stoppingToken;
    private readonly ConcurrentDictionary<string, RadioDiscoveryPacket> radios = new();
    private readonly SemaphoreSlim startLock = new(1, 1);
    private UdpClient? udpClient;
    private Task? receiveTask;
    private int firstDiscoveryRaised;

    /// <summary>
    ///     Carries the live list, not a copy.
    /// </summary>
    public event EventHandler<DiscoveredRadioListChangedEventArgs>? RadioListChanged;

    public event Action<RadioDiscoveryPacket>? OnFirstDiscovery;

    /// <summary>
    ///     Raised on each start of listening when DiscoveryMethod is 2 (By IP Address), with
    ///     PreferredRadioIpAddress and RadioPortTCP, so a radio that sends no discovery packets can
    ///     still be reached.
    /// </summary>
    public event Action<RadioDiscoveryPacket>? OnManualConnectionAttempt;

    public RadioDiscovery(CancellationToken stoppingToken)
    {
        this.stoppingToken = stoppingToken;
    }

    /// <summary>
    ///     Returns once the socket listens. A call while listening does nothing; after
    ///     PauseListening it listens again.
    /// </summary>
    public async Task StartAsync()
    {
        await startLock.WaitAsync(stoppingToken);
        try
        {
            if (udpClient != null)
                return;

            var client = new UdpClient(AddressFamily.InterNetwork);
            client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            client.Client.Bind(new IPEndPoint(IPAddress.Any, DiscoveryPort));
            try
            {
                client.JoinMulticastGroup(DiscoveryGroup);
            }
            catch (SocketException ex)
            {
                // No multicast route (no network up): packets sent straight to the port still arrive.
                Logger.LogWarning(LogName, $"Cannot join {DiscoveryGroup}: {ex.Message}");
            }
            udpClient = client;
            receiveTask = ReceiveLoopAsync(client);
            Logger.LogVerbose(LogName, $"Listening for radios on {DiscoveryGroup}:{DiscoveryPort}");
        }
        finally
        {
            startLock.Release();
        }

        if (Settings.DiscoveryMethod == 2 && !string.IsNullOrWhiteSpace(Settings.PreferredRadioIpAddress))
        {
            var packet = new RadioDiscoveryPacket();
            packet.Fields["ip"] = Settings.PreferredRadioIpAddress.Trim();
            packet.Fields["port"] = Settings.RadioPortTCP.ToString();
            OnManualConnectionAttempt?.Invoke(packet);
        }
    }

    /// <summary>
    ///     Closes the socket and keeps the list.
    /// </summary>
    public void PauseListening()
    {
        var client = Interlocked.Exchange(ref udpClient, null);
        if (client == null)
            return;

        client.Close();
        Logger.LogVerbose(LogName, "Listening paused");
    }

    public async Task StopAsync()
    {
        PauseListening();
        if (receiveTask != null)
            await receiveTask;
    }

    /// <summary>
    ///     Empties the list; the next chosen radio is announced as first again.
    /// </summary>
    public void ClearDiscoveredRadios()
    {
        radios.Clear();
        Interlocked.Exchange(ref firstDiscoveryRaised, 0);
    }

    /// <summary>
    ///     Adds what the radio reported about itself to the radio listed under its serial; a radio
    ///     not listed stays unlisted.
    /// </summary>
    public void UpdateRadioInfo(string serial, string nickname, string callsign)
    {
        if (!radios.ContainsKey(serial))
            return;

        var fields = new Dictionary<string, string>();
        if (!string.IsNullOrEmpty(nickname))
            fields["nickname"] = nickname;
        if (!string.IsNullOrEmpty(callsign))
            fields["callsign"] = callsign;
        Store(serial, fields);
    }

    private async Task ReceiveLoopAsync(UdpClient client)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            UdpReceiveResult result;
            try
            {
                result = await client.ReceiveAsync(stoppingToken);
            }
            catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException or SocketException)
            {
                // Closed by PauseListening or cancelled by the service.
                break;
            }

            var packet = RadioDiscoveryPacket.Parse(Encoding.UTF8.GetString(result.Buffer).Trim());
            var key = packet?.Serial ?? packet?.IP;
            if (key == null)
                continue;

            Store(key, packet!.Fields);

            if (IsPreferred(packet) && Interlocked.Exchange(ref firstDiscoveryRaised, 1) == 0)
            {
                Logger.LogVerbose(LogName, $"Radio chosen: {key} at {packet.IP}:{packet.Port}");
                OnFirstDiscovery?.Invoke(packet);
            }
        }
    }

    /// <summary>
    ///     Merges the fields into the entry (a new packet object, so readers never see one change)
    ///     and raises RadioListChanged only when something changed.
    /// </summary>
    private void Store(string key, Dictionary<string, string> fields)
    {
        radios.TryGetValue(key, out var known);
        var merged = new RadioDiscoveryPacket { Fields = new Dictionary<string, string>(known?.Fields ?? new Dictionary<string, string>()) };
        foreach (var field in fields)
            merged.Fields[field.Key] = field.Value;

        if (known != null && merged.Fields.Count == known.Fields.Count
            && merged.Fields.All(f => known.Fields.TryGetValue(f.Key, out var value) && value == f.Value))
            return;

        radios[key] = merged;
        RadioListChanged?.Invoke(this, new DiscoveredRadioListChangedEventArgs(radios));
    }

    private static bool IsPreferred(RadioDiscoveryPacket packet)
    {
        return Settings.DiscoveryMethod switch
        {
            1 => IsBlankOrEqual(Settings.PreferredRadioSerial, packet.Serial),
            2 => IsBlankOrEqual(Settings.PreferredRadioIpAddress, packet.IP),
            _ => true,
        };
    }

    private static bool IsBlankOrEqual(string preferred, string? value)
    {
        return string.IsNullOrWhiteSpace(preferred) || string.Equals(preferred.Trim(), value, StringComparison.OrdinalIgnoreCase);
    }
}
