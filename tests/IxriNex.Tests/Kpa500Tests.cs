using System.Net;
using System.Net.Sockets;
using System.Text;
using IxriNex.AMP;
using IxriNex.Plugins;
using IxriNex.Plugins.Core;
using IxriNex.Plugins.Elecraft;

namespace IxriNex.Tests;

public class Kpa500Tests
{
    /// <summary>
    /// The poll the plugin repeats each cycle. ExpectAsync matches it as one string, so any change
    /// of order or content breaks every test that waits on it.
    /// </summary>
    private const string RxPoll = "^ON;^OS;^TQ;^WS;^TM;^FL;^BN;^FC;";
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);

    /// <summary>
    /// The test's amplifier on 127.0.0.1: collects what the plugin sends and writes the replies a
    /// test gives.
    /// </summary>
    private sealed class FakeAmplifier : IDisposable
    {
        private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
        private readonly StringBuilder _received = new();
        private TcpClient _client;

        public FakeAmplifier() => _listener.Start();

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        public async Task AcceptAsync()
        {
            _client = await _listener.AcceptTcpClientAsync().WaitAsync(Timeout);
            // Reading runs in the background for the life of the connection and ends quietly when
            // Drop or Dispose closes the client.
            _ = ReadAsync(_client.GetStream());
        }

        private async Task ReadAsync(NetworkStream stream)
        {
            var buffer = new byte[1024];
            try
            {
                // Appends under the lock because ExpectAsync reads and trims the same builder from
                // the test's thread.
                for (int count; (count = await stream.ReadAsync(buffer)) > 0;)
                    lock (_received)
                        _received.Append(Encoding.ASCII.GetString(buffer, 0, count));
            }
            catch (Exception ex) when (ex is IOException or ObjectDisposedException)
            {
            }
        }

        /// <summary>
        /// Waits until the plugin has sent the text, forgets what it sent up to there and returns
        /// what came before the text.
        /// </summary>
        public async Task<string> ExpectAsync(string text)
        {
            var until = DateTime.UtcNow + Timeout;
            while (true)
            {
                lock (_received)
                {
                    int at = _received.ToString().IndexOf(text);
                    if (at >= 0)
                    {
                        string before = _received.ToString(0, at);
                        // Sent text up to the end of the match is forgotten, so the next call sees
                        // only later sends. What came before the match is returned, so tests can
                        // check what was sent in between.
                        _received.Remove(0, at + text.Length);
                        return before;
                    }
                    // Fails inside the lock so the message shows everything sent and not yet
                    // matched.
                    Assert.True(DateTime.UtcNow < until, $"not sent: {text} (sent: {_received})");
                }
                await Task.Delay(10);
            }
        }

        /// <summary>
        /// Writes on the connection from the last AcceptAsync, so call it only after that.
        /// </summary>
        public void Reply(string text) => _client.GetStream().Write(Encoding.ASCII.GetBytes(text));

        /// <summary>
        /// Only the connection closes. The listener stays up so the plugin can reconnect and
        /// AcceptAsync can take it.
        /// </summary>
        public void Drop() => _client.Dispose();

        public void Dispose()
        {
            _client?.Dispose();
            _listener.Stop();
        }
    }

    /// <summary>
    /// Checks every 10 ms and fails after 5 s.
    /// </summary>
    internal static async Task Until(Func<bool> condition)
    {
        var until = DateTime.UtcNow + Timeout;
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < until, "condition not met in time");
            await Task.Delay(10);
        }
    }

    /// <summary>
    /// Loads and starts the plugin through the PluginManager, as the Bridge does.
    /// </summary>
    private static async Task<(PluginManager Manager, IAmplifierPlugin Plugin)> StartAsync(FakeAmplifier amplifier, int pttWatchdogMs = 10000)
    {
        var manager = new PluginManager(CancellationToken.None);
        await manager.LoadPluginAsync(Kpa500Plugin.PluginId, new Kpa500Configuration
        {
            PluginId = Kpa500Plugin.PluginId,
            IpAddress = "127.0.0.1",
            Port = amplifier.Port,
            PollingIntervalRxMs = 50,
            PttWatchdogIntervalMs = pttWatchdogMs
        });
        await manager.StartAllAsync();
        // The plugin connects in the background after StartAllAsync; the accept waits up to 5 s
        // for it.
        await amplifier.AcceptAsync();
        return (manager, manager.GetAmplifierPlugin(Kpa500Plugin.PluginId));
    }

    [Fact]
    public async Task Plugin_ConnectsPollsAndReplyChangesStatus()
    {
        using var amplifier = new FakeAmplifier();
        var (manager, plugin) = await StartAsync(amplifier);
        using var _ = manager;
        var statuses = new List<AmplifierStatusData>();
        MeterDataEventArgs meters = null;
        manager.AmplifierStatusChanged += (_, e) => statuses.Add(e.Status);
        manager.MeterDataReceived += (_, e) => meters = e;

        // Identification goes out once on connect, before the first poll.
        await amplifier.ExpectAsync("^SN;^RV;");
        await amplifier.ExpectAsync(RxPoll);
        // A second full poll shows the cycle repeats, and by then the plugin reports Connected.
        await amplifier.ExpectAsync(RxPoll);
        Assert.Equal(PluginConnectionState.Connected, plugin.ConnectionState);

        // A reply split across two reads counts once it is complete.
        amplifier.Reply("^OS");
        // The reply arrives in two reads 50 ms apart, and "^OS" alone must not count.
        await Task.Delay(50);
        amplifier.Reply("1;^WS250 015;");
        // "250 015" gives forward power 250 and SWR 1.5.
        await Until(() => meters?.Readings[MeterType.ForwardPower].Value == 250);

        // Only one status change is raised, because the meter reply raises none.
        Assert.Equal(AmplifierStatusChange.OperateStateChanged, Assert.Single(statuses).WhatChanged);
        Assert.Equal(AmpOperateState.Operate, plugin.GetStatus().OperateState);
        Assert.Equal(1.5, meters.Readings[MeterType.SWR].Value);
        Assert.Equal("1", plugin.GetDeviceData()["OS"]);
    }

    [Fact]
    public async Task DeviceCommand_PassesThroughAndXPowersOnWhileOff()
    {
        using var amplifier = new FakeAmplifier();
        var (manager, plugin) = await StartAsync(amplifier);
        using var _ = manager;

        Assert.True(plugin.SendDeviceCommand("^FC3;"));
        await amplifier.ExpectAsync("^FC3;");

        amplifier.Reply("^ON1;");
        await Until(() => plugin.GetDeviceData().GetValueOrDefault("ON") as string == "1");
        // While "ON" is "1", "X" goes out unchanged. While it is "0", it is replaced by the text
        // awaited below.
        plugin.SendDeviceCommand("X");
        await amplifier.ExpectAsync("X");

        amplifier.Reply("^ON0;");
        await Until(() => plugin.GetDeviceData()["ON"] as string == "0");
        plugin.SendDeviceCommand("X");
        await amplifier.ExpectAsync("RXM true false true;");
    }

    [Fact]
    public async Task RadioFrequency_SelectsItsBandOncePerBand()
    {
        using var amplifier = new FakeAmplifier();
        var (manager, plugin) = await StartAsync(amplifier);
        using var _ = manager;

        plugin.SetFrequencyKhz(14200);
        plugin.SetFrequencyKhz(14250);
        plugin.SetFrequencyKhz(12000);
        plugin.SetFrequencyKhz(7100);

        // 14200 and 14250 share band 05, so only one "^BN05;" goes out. No other "^BN0" command
        // may come before "^BN03;" for 7100.
        await amplifier.ExpectAsync("^BN05;");
        Assert.DoesNotContain("^BN0", await amplifier.ExpectAsync("^BN03;"));
    }

    [Fact]
    public async Task RadioPtt_IsReEnforcedReleasedByWatchdogAndByStop()
    {
        using var amplifier = new FakeAmplifier();
        var (manager, plugin) = await StartAsync(amplifier, pttWatchdogMs: 300);
        using var _ = manager;

        plugin.SetRadioPtt(true);
        await amplifier.ExpectAsync("^TR1;");
        // The amplifier reports transmit and then receive while radio PTT is still on, so the
        // plugin sends "^TR1;" again.
        amplifier.Reply("^TQ1;^TQ0;");
        await amplifier.ExpectAsync("^TR1;");

        // The amplifier stays keyed past the watchdog interval.
        var keyedSince = DateTime.UtcNow;
        using var keyed = new CancellationTokenSource();
        var keying = Task.Run(async () =>
        {
            while (!keyed.IsCancellationRequested)
            {
                amplifier.Reply("^TQ1;");
                await Task.Delay(20);
            }
        });
        await amplifier.ExpectAsync("^TR0;");
        // The watchdog is 300 ms; checking against 250 ms leaves room for timing.
        Assert.True(DateTime.UtcNow - keyedSince >= TimeSpan.FromMilliseconds(250));
        keyed.Cancel();
        await keying;

        // Off and then on keys the amplifier again after the watchdog's release.
        plugin.SetRadioPtt(false);
        plugin.SetRadioPtt(true);
        await amplifier.ExpectAsync("^TR1;");
        // Stopping releases a keyed PTT.
        await manager.StopAllAsync();
        await amplifier.ExpectAsync("^TR0;");
    }

    [Fact]
    public async Task LostLink_ReportsDisconnectedAndReconnects()
    {
        using var amplifier = new FakeAmplifier();
        var (manager, plugin) = await StartAsync(amplifier);
        using var _ = manager;
        var states = new List<PluginConnectionState>();
        manager.PluginConnectionStateChanged += (_, e) => states.Add(e.CurrentState);
        await amplifier.ExpectAsync("^SN;^RV;");

        // Drop closes only the connection. The plugin must report Disconnected and then connect to
        // the same listener again.
        amplifier.Drop();
        await Until(() => states.Contains(PluginConnectionState.Disconnected));
        await amplifier.AcceptAsync();

        await amplifier.ExpectAsync("^SN;^RV;");
        Assert.Equal(PluginConnectionState.Connected, plugin.ConnectionState);
    }

    [Fact]
    public void Parser_IgnoresMalformedAndPartialRepliesAndFlagsChanges()
    {
        var parser = new Kpa500ResponseParser();
        var state = new Kpa500StateManager();
        // Each of these leaves the state unchanged.
        foreach (var reply in new[] { "^OS1", "OS1;", "^OS2;", "^WS500;", "^WS5x0 015;", "^ZZ1;", "^BN11;", "^SN;", "^TM-5;" })
            Assert.False(state.UpdateFromResponse(parser.Parse(reply, state)), reply);

        Kpa500ResponseParser.ParsedResponse Apply(string reply)
        {
            var parsed = parser.Parse(reply, state);
            state.UpdateFromResponse(parsed);
            return parsed;
        }
        Assert.True(Apply("^OS1;").ModeChanged);
        // ModeChanged is set only when the mode actually changes.
        Assert.False(Apply("^OS1;").ModeChanged);
        var transmit = Apply("^TQ1;");
        Assert.True(transmit.DevicePttState);
        Assert.True(transmit.TransmitStateChanged);
        Assert.True(transmit.HighPriorityChannel);
        Assert.True(Apply("^ON1;").ReadyChanged);
        Assert.True(Apply("^FL07;").ReadyChanged);
        Apply("^WS500 015;");
        Assert.Equal(1.5, state.GetStatusData().SWR);
        Assert.Equal("500 015", state.GetDeviceData()["WS"]);
    }
}
