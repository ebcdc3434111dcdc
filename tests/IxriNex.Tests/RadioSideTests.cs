using System.Net;
using System.Net.Sockets;
using System.Text;
using IxriNex.Common;
using IxriNex.Controllers;
using IxriNex.Helpers;
using IxriNex.RADIO;
using IxriNex.VITA;

namespace IxriNex.Tests;

/// <summary>
/// The radio side against the test's own loopback sockets standing in for the radio. The radio's
/// words are hidden strings; the lines the test sends are built from the same accessors.
/// </summary>
public class RadioSideTests
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(15);

    private static async Task<string> ReadUntilAsync(NetworkStream stream, string expected)
    {
        var text = new StringBuilder();
        var buffer = new byte[4096];
        using var timeout = new CancellationTokenSource(Wait);
        while (!text.ToString().Contains(expected))
        {
            int count = await stream.ReadAsync(buffer, timeout.Token);
            if (count == 0)
                break;
            text.Append(Encoding.ASCII.GetString(buffer, 0, count));
        }
        return text.ToString();
    }

    private static Task WriteLineAsync(NetworkStream stream, string line) => stream.WriteAsync(Encoding.ASCII.GetBytes(line + "\n")).AsTask();

    internal static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    [Fact]
    public async Task Bridge_RadioClients_RegisterAndStatusLineReachesTxFrequency()
    {
        var radio = new TcpListener(IPAddress.Loopback, 0);
        radio.Start();
        Settings.RadioIpAddress = "127.0.0.1";
        Settings.RadioPortTCP = ((IPEndPoint)radio.LocalEndpoint).Port;
        using var cts = new CancellationTokenSource();
        var bridge = new Bridge(cts.Token);
        bridge.Initialize();
        var frequency = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
        bridge.TxFrequencyForWebSocket += (_, f) => frequency.TrySetResult(f.FrequencyHz);
        TcpClient first = null, second = null;
        try
        {
            bridge.StartAmpClient();
            bridge.StartTunerClient();
            first = await radio.AcceptTcpClientAsync(cts.Token).AsTask().WaitAsync(Wait);
            second = await radio.AcceptTcpClientAsync(cts.Token).AsTask().WaitAsync(Wait);

            // Each client registers its emulated device (amplifier and tuner registration words),
            // ending with its keep-alive request.
            var keepAlive = la.pf.kl();
            var texts = new[] { await ReadUntilAsync(first.GetStream(), keepAlive), await ReadUntilAsync(second.GetStream(), keepAlive) };
            var amp = Array.FindIndex(texts, t => t.Contains(la.pf.kE()));
            Assert.True(amp >= 0);
            Assert.StartsWith(AdvancedLookups.s("CommandPrefix"), texts[amp]);
            Assert.Contains(la.pf.kM(), texts[1 - amp]);

            // A status line reaches the interlock's parser (the receive filter lets it through) and
            // its TX frequency, in MHz, reaches /api/events in Hz.
            var status = AdvancedLookups.s("Status Prefix") + "1" + AdvancedLookups.s("Separator1") +
                         AdvancedLookups.s("InterlockStatusObject") + " " + AdvancedLookups.s("InterlockTxFrequencyKey") + "=14.074000";
            await WriteLineAsync((amp == 0 ? first : second).GetStream(), status);
            Assert.Equal(14_074_000, await frequency.Task.WaitAsync(Wait));
        }
        finally
        {
            // Stopped before the radio closes, so the clients do not wait to reconnect.
            await bridge.StopAsync();
            first?.Dispose();
            second?.Dispose();
            radio.Stop();
        }
    }

    [Fact]
    public async Task Bridge_EmulatedServers_SendBannerAndAnswerFromStatus()
    {
        Settings.PgxlPort = FreePort();
        Settings.TgxlPort = FreePort();
        Settings.PluginConfigurations = new List<PluginConfigurationEntry>();
        using var cts = new CancellationTokenSource();
        var bridge = new Bridge(cts.Token);
        bridge.Initialize();
        try
        {
            await bridge.StartAsync();
            using var pgxl = new TcpClient();
            await pgxl.ConnectAsync(IPAddress.Loopback, Settings.PgxlPort);
            Assert.StartsWith("V" + Settings.AmpFwVersion, await ReadUntilAsync(pgxl.GetStream(), "\n"));
            await WriteLineAsync(pgxl.GetStream(), "hello");
            Assert.StartsWith("state=STANDBY ", await ReadUntilAsync(pgxl.GetStream(), "\n"));

            using var tgxl = new TcpClient();
            await tgxl.ConnectAsync(IPAddress.Loopback, Settings.TgxlPort);
            Assert.StartsWith("TG-44-XL:" + Settings.TunerFwVersion, await ReadUntilAsync(tgxl.GetStream(), "\n"));
            await WriteLineAsync(tgxl.GetStream(), "hello");
            Assert.Contains(" bypass=0 ", await ReadUntilAsync(tgxl.GetStream(), "\n"));
        }
        finally
        {
            await bridge.StopAsync();
        }
    }

    /// <summary>
    /// Under the stand-in strings the Bridge's amplifier client is not named like its meters'
    /// interlock alias, so this client takes that alias as its name; the radio answers each meter
    /// request with a meter number, but refuses the last one at first: disconnected and started
    /// again, the client asks for that meter on the new link and reports each radio event once.
    /// </summary>
    [Fact]
    public async Task MeterRegistration_GivesListAndVitaSenderEncodesReading_AndRestartRetriesAndReportsOnce()
    {
        var radio = new TcpListener(IPAddress.Loopback, 0);
        radio.Start();
        int port = ((IPEndPoint)radio.LocalEndpoint).Port;
        using var vita = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        using var cts = new CancellationTokenSource();
        var client = new RadioClient(la.pf.aJ(), cts.Token);
        var meterList = new TaskCompletionSource<MeterListChangedEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
        client.MeterListChanged += (_, e) => meterList.TrySetResult(e);
        int frequencyReports = 0;
        var frequency = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        client.RadioTXFrequencyChanged += (_, _) => { Interlocked.Increment(ref frequencyReports); frequency.TrySetResult(); };
        using var sender = new VitaMeterSender(cts.Token);
        TcpClient link = null;
        try
        {
            var request = la.pf.kF();
            async Task AnswerMeterRequest(NetworkStream stream, string responseValue, int meterNumber)
            {
                var text = await ReadUntilAsync(stream, request);
                Assert.Contains(request, text);
                var start = text.LastIndexOf(AdvancedLookups.s("CommandPrefix"), text.LastIndexOf(request)) + AdvancedLookups.s("CommandPrefix").Length;
                var seq = text[start..].Split(AdvancedLookups.s("Separator1"))[0];
                await WriteLineAsync(stream, AdvancedLookups.s("Response Prefix") + seq + AdvancedLookups.s("Separator1") + responseValue + AdvancedLookups.s("Separator1") + meterNumber);
            }

            client.Start("127.0.0.1", port);
            link = await radio.AcceptTcpClientAsync(cts.Token).AsTask().WaitAsync(Wait);
            await AnswerMeterRequest(link.GetStream(), "0", 40);
            await AnswerMeterRequest(link.GetStream(), "0", 41);
            await AnswerMeterRequest(link.GetStream(), "1", 42);
            // The client reads the replies once its registration wait is over.
            for (var deadline = DateTime.UtcNow + Wait; client.Interlock.MeterRegistry.Values.Count(m => m.IsRegistered) < 2 && DateTime.UtcNow < deadline;)
                await Task.Delay(50);

            client.DisconnectFromRadio();
            link.Dispose();
            client.Start("127.0.0.1", port);
            link = await radio.AcceptTcpClientAsync(cts.Token).AsTask().WaitAsync(Wait);
            await AnswerMeterRequest(link.GetStream(), "0", 42);

            var meters = (await meterList.Task.WaitAsync(Wait)).MeterList;
            Assert.Equal(3, meters.Count);
            var power = meters.Values.Single(m => m.Units == MeterUnits.Dbm);
            Assert.Contains(meters.Values, m => m.Units == MeterUnits.Db);
            Assert.Contains(meters.Values, m => m.Units == MeterUnits.DegreesC);

            sender.Start("127.0.0.1", ((IPEndPoint)vita.Client.LocalEndPoint!).Port);
            sender.SetMeterList(meters);
            sender.SendMeterData(new Dictionary<string, double> { [power.MeterId] = 100.0 });
            var packet = (await vita.ReceiveAsync().WaitAsync(Wait)).Buffer;
            var header = VitaHeader.Parse(packet, packet.Length);
            Assert.Equal(VitaPacketType.ExtensionWithStreamId, header.PacketType);
            Assert.Equal(0x88000000u, header.StreamId);
            Assert.Equal(0x00001C2D_534C8002ul, header.ClassId);
            Assert.Equal(packet.Length / 4, header.PacketSizeWords);
            // 100 W is 50 dBm, 6400 with 7 fraction bits.
            Assert.Equal((uint.Parse(power.MeterId) << 16) | 6400, (uint)IPAddress.NetworkToHostOrder(BitConverter.ToInt32(packet, header.HeaderLengthBytes)));

            await WriteLineAsync(link.GetStream(), AdvancedLookups.s("Status Prefix") + "1" + AdvancedLookups.s("Separator1") +
                AdvancedLookups.s("InterlockStatusObject") + " " + AdvancedLookups.s("InterlockTxFrequencyKey") + "=7.074000");
            await frequency.Task.WaitAsync(Wait);
            await Task.Delay(200);
            Assert.Equal(1, frequencyReports);
        }
        finally
        {
            client.Stop();
            link?.Dispose();
            radio.Stop();
        }
    }

    [Fact]
    public void MeterListReply_ReadsEveryIdWithOrWithoutFilter()
    {
        var meters = MeterListParser.ParseMeterListResponse("RM;12Isrc;K2#12Inam;FWD#13Isrc;K2#do#14Isrc;K2", null);
        Assert.Equal(["12", "13"], meters.Keys.Order());
        Assert.Equal("FWD", meters["12"].Name);
        Assert.Empty(MeterListParser.ParseMeterListResponse("RM;", "K2"));
    }

    /// <summary>
    /// A meter packet with both timestamps in its header gives one sample per payload word, and an
    /// SWR sample is read with 7 fraction bits.
    /// </summary>
    [Fact]
    public async Task VitaListener_SkipsTimestampsAndScalesSwr()
    {
        int port = FreePort();
        using var cts = new CancellationTokenSource();
        using var listener = new VitaMeterListener(port, cts.Token);
        var samples = new List<MeterSample>();
        listener.MeterSampleReceived += (_, sample) => { lock (samples) samples.Add(sample); };
        listener.Start();
        using var radio = new UdpClient();

        // A context packet without stream id; size 0 means the whole datagram.
        await radio.SendAsync(Words(0x4000_0000u).Concat(Encoding.ASCII.GetBytes("7.TX.0.unit=SWR")).ToArray(), "127.0.0.1", port);
        await Kpa500Tests.Until(() => listener.CurrentContexts.ContainsKey(7));

        // Type 3 (stream id), TSI 1 and TSF 2: stream id, integer and fractional timestamp, one sample.
        await radio.SendAsync(Words(0x3060_0006u, 0x8800_0000u, 0x6553_F100u, 0x0000_0001u, 0x2345_6789u, (7u << 16) | 192u), "127.0.0.1", port);
        await Kpa500Tests.Until(() => samples.Count > 0);
        await Task.Delay(200);

        lock (samples)
        {
            var sample = Assert.Single(samples);
            Assert.Equal(7, sample.MeterId);
            Assert.Equal(1.5, sample.EngineeringValue);
        }
    }

    private static byte[] Words(params uint[] words) => words.SelectMany(w => BitConverter.GetBytes((uint)IPAddress.HostToNetworkOrder((int)w))).ToArray();
}
