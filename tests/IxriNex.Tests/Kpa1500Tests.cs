using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using IxriNex.AMP;
using IxriNex.Common;
using IxriNex.Controllers;
using IxriNex.Plugins;
using IxriNex.Plugins.Core;
using IxriNex.Plugins.Elecraft;

namespace IxriNex.Tests;

public class Kpa1500Tests
{
    /// <summary>
    /// The test's KPA1500: answers "^XX;" from its state, stores the value of "^XXv;", and lists
    /// every command it gets.
    /// </summary>
    private sealed class Device : IDisposable
    {
        /// <summary>
        /// Port 0 lets the OS pick a free port. Port reads the port it picked, so Port is valid
        /// only after Start in the constructor.
        /// </summary>
        private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
        /// <summary>
        /// Keys are the two-letter names after "^". Values are sent back exactly as stored, so "FR"
        /// answers "^FR14200;".
        /// </summary>
        public readonly Dictionary<string, string> State = new()
        {
            ["OS"] = "1", ["TQ"] = "0", ["FL"] = "00", ["WS"] = "0000 000", ["TM"] = "035",
            ["AT"] = "1", ["TU"] = "0", ["AN"] = "2", ["FR"] = "14200", ["BN"] = "05", ["ON"] = "1"
        };
        public readonly BlockingCollection<string> Commands = new();
        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        public Device()
        {
            _listener.Start();
            // Serving runs in the background and is never awaited, so a failure in it shows only
            // as missing replies.
            _ = ServeAsync();
        }

        private async Task ServeAsync()
        {
            // Only one connection is accepted. Once the plugin closes it, the device answers
            // nobody.
            using var client = await _listener.AcceptTcpClientAsync();
            var stream = client.GetStream();
            var text = new StringBuilder();
            var buffer = new byte[1024];
            int count;
            while ((count = await stream.ReadAsync(buffer)) > 0)
            {
                text.Append(Encoding.ASCII.GetString(buffer, 0, count));
                var reply = new StringBuilder();
                // Handles every complete command in the buffer and keeps any unfinished tail for
                // the next read. For example, "^OS;^A" handles "^OS;" and keeps "^A".
                for (int end; (end = text.ToString().IndexOf(';')) >= 0; text.Remove(0, end + 1))
                {
                    // Assumes one lead character and a two-letter name. "^FR14200;" gives name
                    // "FR" and value "14200"; "^FR;" gives an empty value.
                    string command = text.ToString(0, end + 1), name = command[1..3], value = command[3..^1];
                    Commands.Add(command);
                    lock (State)
                    {
                        // A command with a value only sets the state and is never answered. A
                        // query for a name not in State gets no reply at all.
                        if (value.Length > 0)
                            State[name] = value;
                        else if (State.TryGetValue(name, out var current))
                            reply.Append($"^{name}{current};");
                    }
                }
                // All replies to one read go out in one write, in the order the queries came.
                await stream.WriteAsync(Encoding.ASCII.GetBytes(reply.ToString()));
            }
        }

        public void Set(string name, string value)
        {
            lock (State)
                State[name] = value;
        }

        public void WaitFor(string command) => Next(Commands, c => c == command);

        public void Dispose() => _listener.Stop();
    }

    /// <summary>
    /// Items that do not match are taken and lost, so a later call sees only what came after the
    /// match. The 5 s limit covers all items, not each item.
    /// </summary>
    private static T Next<T>(BlockingCollection<T> items, Func<T, bool> match)
    {
        var deadline = DateTime.UtcNow.AddSeconds(5);
        // The wait is clamped at zero because TryTake throws on any negative timeout other than -1
        // ms.
        while (items.TryTake(out var item, deadline - DateTime.UtcNow > TimeSpan.Zero ? deadline - DateTime.UtcNow : TimeSpan.Zero))
        {
            if (match(item))
                return item;
        }
        throw new TimeoutException("not seen in 5 s");
    }

    private static async Task<string> ReadRepliesAsync(TcpClient client, int count)
    {
        using var timeout = new CancellationTokenSource(5000);
        var text = new StringBuilder();
        var buffer = new byte[1024];
        // Counts every ";" read so far, so extra replies that arrive in the same read are returned
        // too.
        while (text.ToString().Count(c => c == ';') < count)
            text.Append(Encoding.ASCII.GetString(buffer, 0, await client.GetStream().ReadAsync(buffer, timeout.Token)));
        return text.ToString();
    }

    /// <summary>
    /// Loads and starts the plugin with the configuration the Bridge builds from its settings entry
    /// and Settings (polling every 50 ms), and records its status events.
    /// </summary>
    private static async Task<(PluginManager Manager, BlockingCollection<AmplifierStatusData> Amp, BlockingCollection<TunerStatusData> Tuner)>
        StartPluginAsync(int devicePort)
    {
        var entry = new PluginConfigurationEntry { PluginId = Kpa1500Plugin.PluginId, Capability = PluginCapabilityType.AmplifierAndTuner, IpAddress = "127.0.0.1", Port = devicePort };
        // Calling the private static Bridge method by reflection gives the exact configuration the
        // Bridge builds. Renaming that method breaks this only at run time.
        var configuration = (Kpa1500Configuration)typeof(Bridge).GetMethod("CreatePluginConfiguration", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [entry])!;
        configuration.PollingIntervalRxMs = 50;
        var manager = new PluginManager(CancellationToken.None);
        var amp = new BlockingCollection<AmplifierStatusData>();
        var tuner = new BlockingCollection<TunerStatusData>();
        // Handlers are attached before loading and starting so the first status events are not
        // missed.
        manager.AmplifierStatusChanged += (_, e) => amp.Add(e.Status);
        manager.TunerStatusChanged += (_, e) => tuner.Add(e.Status);
        await manager.LoadPluginAsync(Kpa1500Plugin.PluginId, configuration);
        await manager.StartAllAsync();
        return (manager, amp, tuner);
    }

    [Fact]
    public async Task Plugin_PollsThroughTheSharingServer_WhileASecondClientGetsItsOwnAnswers()
    {
        using var device = new Device();
        int sharingPort = RadioSideTests.FreePort();
        // Settings are static and shared by all tests. The sharing server is enabled only around
        // this start, so later plugin starts do not open it.
        Settings.TcpMultiplexServerEnable = true;
        Settings.TcpMultiplexListenPort = sharingPort;
        var (manager, amp, tuner) = await StartPluginAsync(device.Port);
        Settings.TcpMultiplexServerEnable = false;
        try
        {
            device.WaitFor("^ON1;");
            Next(amp, s => s.OperateState == AmpOperateState.Operate);
            Next(tuner, s => s.OperateState == TunerOperateState.Inline);
            // The antenna reply comes later in the poll than operate and inline.
            var plugin = manager.GetAmplifierPlugin()!;
            // The value is a boxed int, so Equals is used rather than ==.
            for (var until = DateTime.UtcNow.AddSeconds(5); !Equals(plugin.GetDeviceData().GetValueOrDefault("Antenna"), 2) && DateTime.UtcNow < until;)
                await Task.Delay(20);
            Assert.Equal(2, plugin.GetDeviceData()["Antenna"]);

            // The plugin's own "^FR14200;" (set, never answered) is still waiting at the server,
            // yet the reply to the second client's "^FR;" reaches that client.
            using var second = new TcpClient();
            await second.ConnectAsync(IPAddress.Loopback, sharingPort);
            await second.GetStream().WriteAsync("^AN;^FR;"u8.ToArray());
            // Both replies come back in the order the second client asked.
            Assert.Equal("^AN2;^FR14200;", await ReadRepliesAsync(second, 2));

            // The device changes on its own, and the plugin learns of it only from its next "^OS;"
            // poll.
            device.Set("OS", "0");
            Next(amp, s => s.OperateState == AmpOperateState.Standby);
        }
        finally
        {
            await manager.StopAllAsync();
            manager.Dispose();
        }
    }

    [Fact]
    public async Task Plugin_TuneAndItsEnd_DeviceCommandAndShutdown_ReachTheDevice()
    {
        using var device = new Device();
        var (manager, _, tuner) = await StartPluginAsync(device.Port);
        try
        {
            Next(tuner, s => s.OperateState == TunerOperateState.Inline);

            manager.GetTunerPlugin()!.StartTune();
            device.WaitFor("^TU1;");
            Next(tuner, s => s.TuningState == TunerTuningState.TuningInProgress);
            // Tuning ends on the device side; only the polled "^TU0;" tells the plugin.
            device.Set("TU", "0");
            Next(tuner, s => s.TuningState == TunerTuningState.NotTuning);

            Assert.True(manager.GetAmplifierPlugin()!.SendDeviceCommand("^AN3;"));
            device.WaitFor("^AN3;");

            await manager.ShutdownAmplifiersAsync();
            device.WaitFor("^ON0;");
        }
        finally
        {
            await manager.StopAllAsync();
            manager.Dispose();
        }
    }

    [Fact]
    public async Task SharingServer_TakesClientsWhileTheDeviceIsUp_RoutesRepliesToThem_AndEndsUnansweredRequests()
    {
        int devicePort = RadioSideTests.FreePort();
        int port = RadioSideTests.FreePort();
        using var server = new TcpMultiplexServer(port, "127.0.0.1", devicePort, 5, 300,
            true, 10, 100, 10000, null, null, 5, 150, null, true, 50, 2000, CancellationToken.None);
        server.Start();
        // Without the device a client's connect is refused, as its connect to the device would be.
        await Assert.ThrowsAsync<SocketException>(() => new TcpClient().ConnectAsync(IPAddress.Loopback, port));
        var device = new TcpListener(IPAddress.Loopback, devicePort);
        device.Start();
        // The server opens its device link once something listens here. It takes clients only
        // after that, which is why ConnectAsync retries.
        using var upstream = await device.AcceptTcpClientAsync();
        using var a = await ConnectAsync(port);
        using var b = await ConnectAsync(port);

        await a.GetStream().WriteAsync("^OS;"u8.ToArray());
        Assert.Equal("^OS;", await ReadRepliesAsync(upstream, 1));
        await b.GetStream().WriteAsync("^AN;^TU;"u8.ToArray());
        Assert.Equal("^AN;^TU;", await ReadRepliesAsync(upstream, 2));

        // Replies in the other order still reach their own client; b's "^TU" stays unanswered
        // past its 300 ms, and its late reply reaches nobody.
        await upstream.GetStream().WriteAsync("^AN2;^OS1;"u8.ToArray());
        Assert.Equal("^OS1;", await ReadRepliesAsync(a, 1));
        Assert.Equal("^AN2;", await ReadRepliesAsync(b, 1));
        // 400 ms is past the 300 ms, so b's request is over before its late reply is written.
        await Task.Delay(400);
        await upstream.GetStream().WriteAsync("^TU0;"u8.ToArray());
        await b.GetStream().WriteAsync("^FL;"u8.ToArray());
        Assert.Equal("^FL;", await ReadRepliesAsync(upstream, 1));
        // This reply reaching b shows the late "^TU0;" was not taken as the answer to "^FL;".
        await upstream.GetStream().WriteAsync("^FL00;"u8.ToArray());
        Assert.Equal("^FL00;", await ReadRepliesAsync(b, 1));

        // a polls on while the device answers nothing, past the 300 ms; once the device answers
        // again, b's next ask gets its own reply at once.
        for (int poll = 0; poll < 7; poll++)
        {
            // Seven rounds 100 ms apart keep a's requests unanswered for about 700 ms, more than
            // twice the 300 ms.
            await Task.Delay(100);
            await a.GetStream().WriteAsync("^OS;"u8.ToArray());
            Assert.Equal("^OS;", await ReadRepliesAsync(upstream, 1));
        }
        await upstream.GetStream().WriteAsync("^OS1;"u8.ToArray());
        Assert.Equal("^OS1;", await ReadRepliesAsync(a, 1));
        await b.GetStream().WriteAsync("^OS;"u8.ToArray());
        Assert.Equal("^OS;", await ReadRepliesAsync(upstream, 1));
        await upstream.GetStream().WriteAsync("^OS0;"u8.ToArray());
        Assert.Equal("^OS0;", await ReadRepliesAsync(b, 1));

        // The device gone, clients are closed and a new one is refused.
        device.Stop();
        // Closing the device side ends the server's link. A 0-byte read then shows the server
        // closed a.
        upstream.Close();
        Assert.Equal(0, await a.GetStream().ReadAsync(new byte[1]).AsTask().WaitAsync(TimeSpan.FromSeconds(5)));
        await Assert.ThrowsAsync<SocketException>(() => new TcpClient().ConnectAsync(IPAddress.Loopback, port));
    }

    /// <summary>
    /// Retries refused connects every 20 ms for 5 s, then lets the SocketException reach the
    /// caller. Each refused TcpClient is disposed and a new one is made.
    /// </summary>
    private static async Task<TcpClient> ConnectAsync(int port)
    {
        for (var deadline = DateTime.UtcNow.AddSeconds(5); ; await Task.Delay(20))
        {
            var client = new TcpClient();
            try
            {
                await client.ConnectAsync(IPAddress.Loopback, port);
                return client;
            }
            catch (SocketException) when (DateTime.UtcNow < deadline)
            {
                client.Dispose();
            }
        }
    }

    [Fact]
    public void Parser_FlagsOnlyWhatAReplyChanged()
    {
        var parser = new Kpa1500StatusParser();
        var status = new Kpa1500Status();
        // Lists, in a fixed order, the change flags one reply set. The result is empty when the
        // reply changed nothing.
        string Flags(string reply)
        {
            var c = parser.Parse(reply, status);
            return string.Join(" ", new[]
            {
                c.IsWhatOperateChanged() ? "operate" : null, c.IsPttStateChanged() ? "ptt" : null,
                c.IsPttReadyChanged() ? "ready" : null, c.IsWhatOperateTunerChanged() ? "inline" : null,
                c.IsWhatTuneChanged() ? "tune" : null, c.IsAntennasChanged() ? "antennas" : null,
                status.HasDeviceDataChanged(c) ? "data" : null
            }.Where(f => f != null));
        }

        Assert.Equal("operate data", Flags("^OS1;"));
        // The same reply again changes nothing.
        Assert.Equal("", Flags("^OS1;"));
        Assert.Equal("ptt data", Flags("^TQ1;"));
        Assert.True(parser.Parse("^TQ1;", status).GetPttState());
        Assert.Equal("ready data", Flags("^FL00;"));
        // A nonzero fault code flips ready again.
        Assert.Equal("ready data", Flags("^FL12;"));
        Assert.Equal("inline data", Flags("^AT1;"));
        Assert.Equal("tune data", Flags("^TU1;"));
        Assert.Equal("antennas data", Flags("^AN2;"));
        Assert.Equal("data", Flags("^BN05;"));
        // The leading zero is dropped, so "07100" gives 7100 kHz. A reply other than "^TQ" gives
        // no PTT state.
        Assert.Equal(7100, parser.Parse("^FR07100;", status).GetFrequencyKhz());
        Assert.Null(parser.Parse("^FR07100;", status).GetPttState());
        // Meter values change nothing /api/device is told of; malformed replies change nothing.
        Assert.Equal("", Flags("^WS1200 015;"));
        Assert.Equal("", Flags("^OSx;"));
        Assert.Equal("", Flags("OS0;"));
        Assert.Equal("", Flags("^WS12;"));
        // The nonzero fault code set above leaves the operate state Fault.
        Assert.Equal(AmpOperateState.Fault, status.GetStatus().OperateState);
        // The meter reply above, "1200 015", gives SWR 1.5 and forward power 1200.
        Assert.Equal(1.5, status.GetStatus().SWR);
        Assert.Equal(1200, status.GetStatus().ForwardPower);
    }
}
