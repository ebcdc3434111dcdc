using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json;
using IxriNex.Common;
using IxriNex.Controllers;
using IxriNex.Plugins;
using IxriNex.Plugins.Core;
using IxriNex.Plugins.PiGpio;

namespace IxriNex.Tests;

public class PiGpioTests
{
    /// <summary>
    /// Returns every line read up to and including the awaited one. Each read waits at most 5 s.
    /// </summary>
    private static async Task<List<string>> ReadUntil(StreamReader box, string last)
    {
        var lines = new List<string>();
        while (lines.LastOrDefault() != last)
            lines.Add(await box.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(5)));
        return lines;
    }

    /// <summary>
    /// Waits up to about 5 s and returns without failing. If the plugin never connects, the later
    /// reads fail instead.
    /// </summary>
    private static async Task WaitConnected(IGpioOutputPlugin gpio)
    {
        for (int i = 0; i < 500 && gpio.ConnectionState != PluginConnectionState.Connected; i++)
            await Task.Delay(10);
    }

    [Fact]
    public async Task MappedActions_ReachTheBox_WithWatchdog_InfoOnStop_AndReconnect()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // The entry as Settings reads it from SettingsConfig.json, so CustomSettings holds JsonElements.
        var entry = JsonSerializer.Deserialize<PluginConfigurationEntry>($$"""
            {"PluginId": "{{IxriNexPiGpioPlugin.PluginId}}", "Capability": 4, "IpAddress": "127.0.0.1", "Port": {{((IPEndPoint)listener.LocalEndpoint).Port}},
             "CustomSettings": {"PttWatchdogMs": 1000, "OutputMappings": {"ptt": "{{GpioAction.AmpPtt}}", "online": "{{GpioAction.ClientsConnected}}"} } }
            """);
        using var manager = new PluginManager(CancellationToken.None);
        var states = new List<PluginConnectionState>();
        manager.PluginConnectionStateChanged += (_, e) => { lock (states) states.Add(e.CurrentState); };
        // The configuration as the Bridge builds it from the entry.
        var config = typeof(Bridge).GetMethod("CreatePluginConfiguration", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [entry]);
        await manager.LoadPluginAsync(entry.PluginId, (IPluginConfiguration)config);
        await manager.StartAllAsync();
        var gpio = manager.GetGpioPlugin()!;

        // Disposing the client at the end of this block is the box dropping the link.
        using (var client = await listener.AcceptTcpClientAsync().WaitAsync(TimeSpan.FromSeconds(5)))
        {
            var box = new StreamReader(client.GetStream());
            await WaitConnected(gpio);

            // PTT goes out at once, then the watchdog repeats it until PTT drops.
            var watch = Stopwatch.StartNew();
            gpio.SetAmpPtt(true);
            Assert.Equal(["PLAY ptt 15 "], await ReadUntil(box, "PLAY ptt 15 "));
            // Under 800 ms, below the 1000 ms watchdog set above, so this line is the immediate
            // send and not a repeat.
            Assert.True(watch.ElapsedMilliseconds < 800);
            // This line is the watchdog's repeat.
            Assert.Equal(["PLAY ptt 15 "], await ReadUntil(box, "PLAY ptt 15 "));
            gpio.SetAmpPtt(false);
            // Repeats may still come before the release, and all of them must be PTT on.
            Assert.All((await ReadUntil(box, "PLAY ptt 0 ")).SkipLast(1), line => Assert.Equal("PLAY ptt 15 ", line));
        }

        // The box drops the link: the plugin reports it and connects again.
        using var again = await listener.AcceptTcpClientAsync().WaitAsync(TimeSpan.FromSeconds(5));
        var box2 = new StreamReader(again.GetStream());
        await WaitConnected(gpio);
        // Only the first three states are checked; later ones come from the reconnect.
        lock (states)
            Assert.Equal([PluginConnectionState.Connecting, PluginConnectionState.Connected, PluginConnectionState.Disconnected], states.Take(3));
        gpio.SetClientsConnected(true);
        Assert.Equal(["PLAY online 1 "], await ReadUntil(box2, "PLAY online 1 "));

        await manager.StopAllAsync();
        // Stop sends INFO for each mapped output, in this order.
        Assert.Equal(["INFO ptt ", "INFO online "], await ReadUntil(box2, "INFO online "));
        listener.Stop();
    }

    /// <summary>
    /// A handler of the Connected state can send at once; stopped and started again while the box
    /// refuses connections, the plugin keeps one reconnect loop, so the box gets one connection.
    /// </summary>
    [Fact]
    public async Task ConnectedHandlerSends_AndStopThenStartKeepsOneLoop()
    {
        // Nothing listens on this port yet, so every connect is refused until the listener starts.
        int port = RadioSideTests.FreePort();
        var gpio = new IxriNexPiGpioPlugin(CancellationToken.None);
        await gpio.InitializeAsync(new IxriNexPiGpioConfiguration { IpAddress = "127.0.0.1", Port = port, OutputMappings = new() { ["online"] = GpioAction.ClientsConnected } }, default);
        gpio.ConnectionStateChanged += (_, e) =>
        {
            if (e.CurrentState == PluginConnectionState.Connected)
                gpio.SetClientsConnected(true);
        };
        await gpio.StartAsync();
        // Gives the loop time to make refused attempts before the stop.
        await Task.Delay(300);
        await gpio.StopAsync();
        await gpio.StartAsync();

        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        try
        {
            using var client = await listener.AcceptTcpClientAsync().WaitAsync(TimeSpan.FromSeconds(5));
            Assert.Equal(["PLAY online 1 "], await ReadUntil(new StreamReader(client.GetStream()), "PLAY online 1 "));
            // A second reconnect loop would connect within this second, so no connection may be
            // waiting.
            await Task.Delay(1000);
            Assert.False(listener.Pending());
        }
        finally
        {
            gpio.Dispose();
            listener.Stop();
        }
    }
}
