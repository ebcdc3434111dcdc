using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using IxriNex.Common;
using IxriNex.Controllers;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace IxriNex.Tests;

/// <summary>
/// The private CommonApplicationData/IxriNex that tests/run mounts (a tmpfs); emptied so each test
/// starts as a first run, with the static Settings as the program starts them: their defaults and
/// no file watcher. Refuses to touch a folder that is not such a mount.
/// </summary>
internal static class PrivateFolder
{
    /// <summary>
    /// CommonApplicationData/IxriNex must be the tmpfs mount point itself.
    /// </summary>
    public static readonly string Path = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "IxriNex");
    private static (FieldInfo Field, object Value)[] settingsAtStart;

    /// <summary>
    /// Reads the static Settings fields when the tests are loaded, before any test runs.
    /// </summary>
    [ModuleInitializer]
    internal static void ReadSettingsAtStart() =>
        settingsAtStart = typeof(Settings).GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
            .Where(f => !f.IsInitOnly && !f.IsLiteral).Select(f => (f, f.GetValue(null))).ToArray();

    public static void Empty()
    {
        // Each /proc/mounts line starts with device, mount point and type. Path must be exactly a
        // tmpfs mount point, so this runs only on Linux.
        if (!File.ReadLines("/proc/mounts").Any(line => line.Split(' ') is [_, var point, "tmpfs", ..] && point == Path))
            throw new InvalidOperationException("Run through tests/run: " + Path + " is not a private tmpfs.");

        // The watcher is stopped first, so nothing reloads while fields are reset and files are
        // deleted.
        Settings.StopConfigWatcher();
        // Lists are copied into a new instance of the field's type, so a test's changes never
        // reach the saved start values. That type needs a constructor taking the list.
        foreach (var (field, value) in settingsAtStart)
            field.SetValue(null, value is System.Collections.IList list ? Activator.CreateInstance(field.FieldType, list) : value);

        // Only the contents are removed; the folder stays because it is the mount point.
        foreach (var directory in Directory.GetDirectories(Path))
            Directory.Delete(directory, true);
        foreach (var file in Directory.GetFiles(Path))
            File.Delete(file);
    }
}

/// <summary>
/// IxriNexService in a host built as Program builds it, with one /api/data client that keeps every
/// answer and push it receives.
/// </summary>
internal sealed class ServiceRun : IAsyncDisposable
{
    private readonly IHost host;
    private ClientWebSocket socket = new();
    private readonly List<WsMessage> received = new();

    private ServiceRun(IHost host)
    {
        this.host = host;
    }

    /// <param name="prepare">Runs on the emptied folder before the service starts.</param>
    public static async Task<ServiceRun> StartAsync(int port = 4990, Action prepare = null)
    {
        // Emptied first, so prepare works on a first-run folder and the start values of Settings.
        PrivateFolder.Empty();
        prepare?.Invoke();
        var builder = Host.CreateApplicationBuilder();
        builder.Services.AddHostedService<IxriNexService>();
        var run = new ServiceRun(builder.Build());
        await run.host.StartAsync();

        // Allows up to 50 failed connects 100 ms apart, about 5 s; the next failure reaches the
        // caller. A failed ClientWebSocket cannot connect again, so a new one is made each time.
        for (int attempt = 0; run.socket.State != WebSocketState.Open; attempt++)
        {
            try
            {
                await run.socket.ConnectAsync(new Uri($"ws://127.0.0.1:{port}/api/data"), default);
            }
            catch (WebSocketException) when (attempt < 50)
            {
                run.socket.Dispose();
                run.socket = new ClientWebSocket();
                await Task.Delay(100);
            }
        }

        _ = run.ReceiveAsync();
        return run;
    }

    private async Task ReceiveAsync()
    {
        // Each receive is deserialized on its own, so a message must arrive in one receive of at
        // most 64 KiB.
        var buffer = new byte[65536];
        while (socket.State == WebSocketState.Open)
        {
            WebSocketReceiveResult result;
            try
            {
                result = await socket.ReceiveAsync(buffer, default);
            }
            catch (WebSocketException)
            {
                return;
            }

            // Text that does not deserialize is dropped.
            if (WsMessageSerializer.Deserialize(Encoding.UTF8.GetString(buffer, 0, result.Count)) is { } message)
                lock (received)
                    received.Add(message);
        }
    }

    /// <summary>
    /// Takes the first received message of that type that matches, waiting up to 15 s for it.
    /// </summary>
    public async Task<T> Next<T>(Func<T, bool> match) where T : WsMessage
    {
        for (var deadline = DateTime.UtcNow.AddSeconds(15); DateTime.UtcNow < deadline; await Task.Delay(50))
        {
            lock (received)
            {
                // Only the taken message is removed. The rest stay in order for later calls, so a
                // push can still be awaited after other answers arrive.
                if (received.OfType<T>().FirstOrDefault(match) is { } message)
                {
                    received.Remove(message);
                    return message;
                }
            }
        }

        throw new TimeoutException("No matching " + typeof(T).Name);
    }

    public Task<WsStatusChange> Pushed(string state) => Next<WsStatusChange>(m => m.State == state);

    public async Task<WsCommandResponse> Send(string command, string data = null)
    {
        var request = WsMessageSerializer.Serialize(new WsCommandRequest { Command = command, Data = data });
        await socket.SendAsync(Encoding.UTF8.GetBytes(request), WebSocketMessageType.Text, true, default);
        // Answers are matched by command name, so this returns the first unclaimed response to
        // that command.
        return await Next<WsCommandResponse>(m => m.Command == command);
    }

    /// <summary>
    /// Asks Status until the service reports the state.
    /// </summary>
    public async Task Reaches(string state)
    {
        // Sends Status every 100 ms. The 15 s deadline is checked only after a wrong answer.
        for (var deadline = DateTime.UtcNow.AddSeconds(15); (await Send("Status")).State != state; await Task.Delay(100))
        {
            if (DateTime.UtcNow > deadline)
                throw new TimeoutException("State never became " + state);
        }
    }

    /// <summary>
    /// Sends a discovery packet where RadioDiscovery listens and returns the DiscoveredRadios
    /// answer once it lists the serial.
    /// </summary>
    public async Task<string> Discover(string serial, string ip = "127.0.0.1", int port = 4992)
    {
        // Discovery listens on UDP port 5000 on localhost.
        using (var udp = new UdpClient())
            await udp.SendAsync(Encoding.UTF8.GetBytes($"V1.0.0.0 discover Radio ip={ip} port={port} serial={serial} nickname=Bench callsign=N0CALL"), "127.0.0.1", 5000);

        for (var deadline = DateTime.UtcNow.AddSeconds(5); ; await Task.Delay(100))
        {
            string radios = (await Send("DiscoveredRadios")).Data?.ToString() ?? string.Empty;
            // After 5 s the last list is returned even without the serial, and the caller checks
            // it.
            if (radios.Contains(serial) || DateTime.UtcNow > deadline)
                return radios;
        }
    }

    /// <summary>
    /// The banner of the emulated PGXL server, or null when nothing listens.
    /// </summary>
    public static async Task<string> PgxlBanner()
    {
        using var client = new TcpClient();
        try
        {
            await client.ConnectAsync(IPAddress.Loopback, Settings.PgxlPort);
        }
        catch (SocketException)
        {
            return null;
        }

        return await new StreamReader(client.GetStream()).ReadLineAsync();
    }

    public async ValueTask DisposeAsync()
    {
        // Aborted rather than closed, so no close handshake waits on the service; the host stops
        // afterwards.
        socket.Abort();
        await host.StopAsync();
        host.Dispose();
    }
}

public class ServiceTests
{
    private static readonly string SettingsFile = Path.Combine(PrivateFolder.Path, "0", "SettingsConfig.json");

    [Fact]
    public async Task Service_StartsLogsAndListens_AndStopSavesSettings()
    {
        var run = await ServiceRun.StartAsync();
        await run.Reaches("BridgeConfigured");
        Assert.Contains("IxriNexService", File.ReadAllText(Path.Combine(PrivateFolder.Path, "0", "IxriNex.log")));
        Assert.True(File.Exists(Path.Combine(PrivateFolder.Path, "0", "LoggerConfig.json")));

        // Changed after start, so finding this value in the file proves the stop saved Settings.
        Settings.LastRadioConnectedName = "Saved on stop";
        await run.DisposeAsync();

        Assert.Contains("Saved on stop", File.ReadAllText(SettingsFile));
        Assert.Null(await ServiceRun.PgxlBanner());
        // After the stop, nothing listens on the PGXL port or the controller port.
        await Assert.ThrowsAsync<SocketException>(() => new TcpClient().ConnectAsync(IPAddress.Loopback, 4990));
    }

    [Fact]
    public async Task DataApi_AnswersEveryCommand()
    {
        await using var run = await ServiceRun.StartAsync();
        await run.Reaches("BridgeConfigured");

        Assert.Equal("DiscoveredRadios", (await run.Send("DiscoveredRadios")).State);
        Assert.Equal("Toast message is empty or bridge is not running.", (await run.Send("SendToast")).Data?.ToString());
        var toast = await run.Send("SendToast", "Hello");
        Assert.Equal("BridgeConfigured", toast.State);
        Assert.Null(toast.Data);
        Assert.Equal("Undefined", (await run.Send("NoSuchCommand")).State);

        var license = ((JsonElement)(await run.Send("LicenseStatus")).Data).Deserialize<WsLicenseInfo>();
        Assert.False(license.LicenseValid);
        Assert.False(license.TrialExpired);
        Assert.Equal(31, license.TrialDaysLeft);
        Assert.Equal(new DateOnly(2026, 12, 31), license.ApplicationTerminateDate);

        Assert.Equal("Restarting", (await run.Send("Restart")).State);
        await run.Pushed("Restarting");
        // Restart also goes through the cool-down.
        await run.Pushed("CoolingDown");
    }

    [Fact]
    public async Task Stop_ReleasesTheBridgeAndCoolsDown_StartBuildsItAgain()
    {
        await using var run = await ServiceRun.StartAsync();
        await run.Reaches("BridgeConfigured");
        Assert.StartsWith("V", await ServiceRun.PgxlBanner());

        Assert.Equal("Stopping", (await run.Send("Stop")).State);
        await run.Pushed("Stopping");
        await run.Pushed("CoolingDown");
        Assert.Null(await ServiceRun.PgxlBanner());

        // During the cool-down a start or restart is refused, and a second stop ends the wait.
        Assert.Equal("CoolingDown", (await run.Send("Start")).State);
        Assert.Equal("CoolingDown", (await run.Send("Restart")).State);
        Assert.Equal("Stopped", (await run.Send("Stop")).State);
        await run.Pushed("Stopped");

        Assert.Equal("Starting", (await run.Send("Start")).State);
        await run.Pushed("BridgeConfigured");
        Assert.StartsWith("V", await ServiceRun.PgxlBanner());
    }

    [Fact]
    public async Task BusyControllerPort_TakesTheNextLowerOne()
    {
        // ReuseAddress lets this listener bind 4990 even if the port still has connections in
        // TIME_WAIT. The service must then fall back to 4989, where StartAsync connects.
        var busy = new TcpListener(IPAddress.Any, 4990);
        busy.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        busy.Start();
        try
        {
            await using var run = await ServiceRun.StartAsync(4989);
            Assert.Equal(4989, Settings.ControllerPort);
            Assert.Contains("\"ControllerPort\": 4989", File.ReadAllText(SettingsFile));
        }
        finally
        {
            busy.Stop();
            // Settings are static, so this restores the default port for tests that do not empty
            // the folder.
            Settings.ControllerPort = 4990;
        }
    }

    [Fact]
    public async Task SettingsFileEdit_IsLoadedWhileRunning_AlsoAfterStopAndStart()
    {
        await using var run = await ServiceRun.StartAsync();
        await run.Reaches("BridgeConfigured");
        // The second stop ends the cool-down, so Start is taken at once.
        await run.Send("Stop");
        await run.Pushed("CoolingDown");
        await run.Send("Stop");
        Assert.Equal("Starting", (await run.Send("Start")).State);
        try
        {
            // Written in place, as an editor saves it.
            File.WriteAllText(SettingsFile, Regex.Replace(File.ReadAllText(SettingsFile), "\"PreferredRadioSerial\": \"[^\"]*\"", "\"PreferredRadioSerial\": \"EDITED-1\""));
            for (var deadline = DateTime.UtcNow.AddSeconds(10); Settings.PreferredRadioSerial != "EDITED-1" && DateTime.UtcNow < deadline;)
                await Task.Delay(50);
            Assert.Equal("EDITED-1", Settings.PreferredRadioSerial);
        }
        finally
        {
            // Settings are static and shared with later tests.
            Settings.PreferredRadioSerial = string.Empty;
        }
    }

    [Fact]
    public async Task RadioLinkLostForGood_IsReportedOnce()
    {
        // This test does not empty the folder; the static Settings are set directly, and nothing
        // listens on the port.
        Settings.RadioIpAddress = "127.0.0.1";
        Settings.RadioPortTCP = RadioSideTests.FreePort();
        using var cts = new CancellationTokenSource();
        var bridge = new Bridge(cts.Token);
        bridge.Initialize();
        int reports = 0;
        // Counted with Interlocked because the event may be raised off the test's thread.
        bridge.RadioConnectionStatusChanged += (_, _) => Interlocked.Increment(ref reports);

        // Nothing listens: both clients give up after three refused attempts, 10 s apart.
        bridge.StartAmpClient();
        bridge.StartTunerClient();
        // Three attempts 10 s apart can take about 30 s. The extra second afterwards shows no
        // second report follows.
        for (var deadline = DateTime.UtcNow.AddSeconds(30); Volatile.Read(ref reports) == 0 && DateTime.UtcNow < deadline;)
            await Task.Delay(100);
        await Task.Delay(1000);
        Assert.Equal(1, reports);

        await bridge.StopAsync();
        bridge.Dispose();
    }
}
