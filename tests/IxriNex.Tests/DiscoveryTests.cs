using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using IxriNex.Common;
using IxriNex.RADIO;

namespace IxriNex.Tests;

public class DiscoveryTests
{
    private static async Task Send(string serial, string ip = "127.0.0.1")
    {
        using var udp = new UdpClient();
        // Packets go to UDP port 5000 from loopback. The ip field may name another address, and
        // the preferred-address test relies on that field.
        await udp.SendAsync(Encoding.UTF8.GetBytes($"V1.0.0.0 discover Radio ip={ip} port=4992 serial={serial} nickname=N-{serial}"), "127.0.0.1", 5000);
    }

    private static async Task<T> Within<T>(BlockingCollection<T> items)
    {
        // Waits up to 5 s and then throws, so a missing event fails the test instead of hanging
        // it.
        return await Task.Run(() => items.TryTake(out var item, 5000) ? item : throw new TimeoutException());
    }

    /// <summary>
    /// Sends a last packet and waits for its list change, so everything sent before it was handled.
    /// </summary>
    private static async Task Settle(BlockingCollection<string> changes, string serial)
    {
        await Send(serial);
        // The handlers post the highest serial in the list, so the settle serial must sort after
        // every serial sent before it.
        while (await Within(changes) != serial)
        {
        }
    }

    [Fact]
    public async Task DiscoveryPacket_ListsTheRadio_AndStartsTheRadioLink()
    {
        // Port 0 takes a free port; this listener stands in for the radio.
        var radio = new TcpListener(IPAddress.Loopback, 0);
        radio.Start();
        try
        {
            await using var run = await ServiceRun.StartAsync();
            await run.Reaches("BridgeConfigured");
            int port = ((IPEndPoint)radio.LocalEndpoint).Port;

            Assert.Contains("SN-LINK", await run.Discover("SN-LINK", port: port));
            Assert.Contains(Settings.GetRadioHeardList(), r => r.Serial == "SN-LINK" && r.Callsign == "N0CALL");

            // After the service's connect delay both radio clients connect, which restarts nothing.
            using var amp = await radio.AcceptTcpClientAsync().WaitAsync(TimeSpan.FromSeconds(20));
            using var tuner = await radio.AcceptTcpClientAsync().WaitAsync(TimeSpan.FromSeconds(5));
            // The pause gives any restart time to show in the Status.
            await Task.Delay(500);
            Assert.Equal("BridgeConfigured", (await run.Send("Status")).State);
        }
        finally
        {
            radio.Stop();
        }
    }

    [Fact]
    public async Task FirstRadio_IsAnnouncedOnce_UntilTheListIsCleared()
    {
        // With no token, only StartAsync and StopAsync control listening.
        var discovery = new RadioDiscovery(CancellationToken.None);
        var first = new BlockingCollection<string>();
        var changes = new BlockingCollection<string>();
        ConcurrentDictionary<string, RadioDiscoveryPacket> list = null;
        int changeCount = 0;
        discovery.OnFirstDiscovery += p => first.Add(p.Serial);
        discovery.RadioListChanged += (_, e) =>
        {
            list = e.RadioList;
            changeCount++;
            changes.Add(e.RadioList.Keys.OrderBy(k => k).Last());
        };
        await discovery.StartAsync();
        try
        {
            await Send("SN-A");
            Assert.Equal("SN-A", await Within(first));
            await Send("SN-A");
            await Send("SN-B");
            await Settle(changes, "SN-C");
            // Neither the repeat nor later radios raised another first discovery.
            Assert.Empty(first);
            Assert.Equal(new[] { "SN-A", "SN-B", "SN-C" }, list.Keys.OrderBy(k => k));
            // SN-A's repeat changed nothing, so it raised no list change.
            Assert.Equal(3, changeCount);

            discovery.UpdateRadioInfo("SN-A", "Shack", "N0CALL");
            // Changing the radio info raises a list change of its own.
            Assert.Equal(4, changeCount);
            Assert.Equal("N0CALL", list["SN-A"].Callsign);

            // As the service does: stop listening, so the last packet is fully handled, then clear and listen again.
            await discovery.StopAsync();
            discovery.ClearDiscoveredRadios();
            await discovery.StartAsync();
            await Send("SN-B");
            Assert.Equal("SN-B", await Within(first));
        }
        finally
        {
            await discovery.StopAsync();
        }
    }

    [Fact]
    public async Task PreferredRadio_BySerialOrByAddress()
    {
        var discovery = new RadioDiscovery(CancellationToken.None);
        var first = new BlockingCollection<string>();
        var changes = new BlockingCollection<string>();
        var manual = new BlockingCollection<RadioDiscoveryPacket>();
        discovery.OnFirstDiscovery += p => first.Add(p.Serial);
        discovery.OnManualConnectionAttempt += manual.Add;
        discovery.RadioListChanged += (_, e) => changes.Add(e.RadioList.Keys.OrderBy(k => k).Last());
        try
        {
            Settings.DiscoveryMethod = 1;
            Settings.PreferredRadioSerial = "SN-B";
            await discovery.StartAsync();
            Assert.Empty(manual);
            // With method 1, a radio without the preferred serial is listed but not announced as
            // first.
            await Settle(changes, "SN-A");
            Assert.Empty(first);
            await Send("SN-B");
            Assert.Equal("SN-B", await Within(first));

            // By address: each start of listening asks for a connection to the preferred address,
            // and only a packet from that address is the chosen radio.
            discovery.PauseListening();
            discovery.ClearDiscoveredRadios();
            Settings.DiscoveryMethod = 2;
            Settings.PreferredRadioIpAddress = "127.0.0.9";
            Settings.RadioPortTCP = 4992;
            await discovery.StartAsync();
            var attempt = await Within(manual);
            Assert.Equal("127.0.0.9", attempt.IP);
            Assert.Equal(4992, attempt.Port);
            await Settle(changes, "SN-C");
            Assert.Empty(first);
            // The match is on the packet's ip field, not on the sender's address.
            await Send("SN-D", "127.0.0.9");
            Assert.Equal("SN-D", await Within(first));
        }
        finally
        {
            await discovery.StopAsync();
            // Settings are static and are reset for the other tests.
            Settings.DiscoveryMethod = 0;
            Settings.PreferredRadioSerial = string.Empty;
            Settings.PreferredRadioIpAddress = string.Empty;
        }
    }
}
