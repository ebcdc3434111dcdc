using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

using IxriNex.Common;

using Launcher;

namespace IxriNexController.Tests;

/// <summary>
/// The controller's windows under Mono and Xvfb. The service side is the test's own WebSocket
/// server on 127.0.0.1.
/// </summary>
public sealed class ControllerTests
{
    [Fact]
    public void RegistrationCodesDialogAddsRefusesDuplicatesReplacesRemovesAndHandsBackOnOk()
    {
        // The padded and empty entries check that the dialog trims codes and drops blanks: Codes
        // starts as AB and cd.
        using var form = new RegistrationCodesForm([" AB ", "", "cd"]);
        form.Show();
        var text = Field<TextBox>(form, "txtCode");
        var list = Field<ListBox>(form, "lstCodes");
        var error = Field<Label>(form, "lblError");

        // This is refused because AB is already listed, ignoring case, and the error label is set.
        text.Text = "ab";
        Field<Button>(form, "btnAdd").PerformClick();
        Assert.NotEqual("", error.Text);
        text.Text = "ef";
        Field<Button>(form, "btnAdd").PerformClick();
        list.SelectedIndex = 1;
        // Replacing cd with AB is refused as a duplicate, so the list stays AB, cd, ef.
        text.Text = "AB";
        Field<Button>(form, "btnReplace").PerformClick();
        Assert.NotEqual("", error.Text);
        Assert.Equal(new[] { "AB", "cd", "ef" }, form.Codes);
        text.Text = "gh";
        // This replaces cd, which is still selected, so removing index 0 afterwards leaves gh and
        // ef.
        Field<Button>(form, "btnReplace").PerformClick();
        list.SelectedIndex = 0;
        Field<Button>(form, "btnRemove").PerformClick();
        Field<Button>(form, "btnOk").PerformClick();

        Assert.Equal(DialogResult.OK, form.DialogResult);
        Assert.Equal(new[] { "gh", "ef" }, form.Codes);
    }

    [Fact]
    public void DeviceWindowShowsDevicesSendsTheirCommandsAndDisablesThemWhenDisconnected()
    {
        // The window's own connect loop cannot work (its path is a hidden string) and is stopped
        // before a failed try hides the panels; its receive loop and sends get a socket to the
        // test's server.
        var (listener, port) = Listen(0);
        using var form = new DeviceControlForm(port, "127.0.0.1");
        form.Show();
        WaitFor(() => Field<CancellationTokenSource>(form, "_cancellationSource")).Cancel();
        var accepted = Accept(listener);
        var client = new ClientWebSocket();
        Wait(client.ConnectAsync(new Uri($"ws://127.0.0.1:{port}/"), CancellationToken.None));
        var server = Wait(accepted);
        typeof(DeviceControlForm).GetField("_webSocket", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(form, client);
        typeof(DeviceControlForm).GetMethod("ReceiveLoop", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(form, [client, CancellationToken.None]);
        // With the definitions of 100 more devices, longer than the window's 8 KB receive buffer.
        Wait(Send(server, new WsDeviceControlConfig { Devices = [new() { DeviceId = "amp", Definition = new() { Elements = [new() { Label = "Power", Command = "P1", ResponseKey = "P" }], FanControl = new() } },
            .. Enumerable.Range(0, 100).Select(i => new WsDeviceControlConfigEntry { DeviceId = "other" + i, Definition = new() { Elements = [new() { Label = "Power", Command = "P1", ResponseKey = "P" }] } })] }));
        Wait(Send(server, new WsDeviceData { Devices = [new() { DeviceId = "amp", DeviceName = "Amp", Data = new() { ["P"] = "0", ["FN"] = "2" } }] }));

        var panel = WaitFor(() => form.Controls.OfType<DeviceSectionPanel>().FirstOrDefault(p => p.Visible));
        Assert.Equal("Amp", panel.CurrentTitle);
        Assert.Contains(Controls(panel).OfType<Label>(), l => l.Text.Contains("FN: 2"));
        Assert.Contains(Controls(panel).OfType<Button>(), b => b.Text == "Fan 5");
        Controls(panel).OfType<Button>().Single(b => b.Text == "Power 0").PerformClick();
        var command = Assert.IsType<WsDeviceCommand>(Wait(Receive(server)));
        Assert.Equal(("amp", "P1"), (command.DeviceId, command.Command));

        Wait(Send(server, new WsDeviceConnectionState { DeviceId = "amp", ConnectionState = "Disconnected", DisableControlsOnDisconnect = true }));
        WaitFor(() => !panel.Enabled);
        form.Close();
        listener.Stop();
    }

    [Fact]
    public void MainWindowShowsTheBridgeStateSendsCommandsAndShowsTheLinkFailingWithoutTheOldState()
    {
        using var window = new MainForm();
        // The listener starts before Show so the window's first connect attempt finds it.
        var (listener, _) = Listen(Settings.ControllerPort);
        window.Show();
        var server = Wait(Accept(listener));
        var bridge = Field<Label>(window, "_bridge");

        Assert.Equal("Status", Assert.IsType<WsCommandRequest>(Wait(Receive(server))).Command);
        Wait(Send(server, new WsCommandResponse { Command = "Status", State = "BridgeConfigured" }));
        WaitFor(() => bridge.Text.Contains("BridgeConfigured") && bridge.ForeColor == Color.Green);
        Controls(window).OfType<Button>().Single(b => b.Text == "Stop").PerformClick();
        Assert.Equal("Stop", Assert.IsType<WsCommandRequest>(Wait(Receive(server))).Command);
        Wait(Send(server, new WsStatusChange { State = "CoolingDown" }));
        WaitFor(() => bridge.Text.Contains("CoolingDown") && bridge.ForeColor == Color.Orange);
        Wait(Send(server, new WsCommandResponse { Command = "LicenseStatus", Data = new WsLicenseInfo { TrialDaysLeft = 12 } }));
        WaitFor(() => Field<Label>(window, "_licence").Text.Contains("12"));

        // Closing the server end and stopping the listener makes the link fail and any reconnect
        // fail with it.
        Wait(server.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None));
        listener.Stop();
        WaitFor(() => Field<Label>(window, "_link").ForeColor == Color.Red);
        Assert.Equal("", bridge.Text);
        window.Close();
    }

    private static T Field<T>(object owner, string name) =>
        (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(owner);

    private static IEnumerable<Control> Controls(Control parent) =>
        parent.Controls.Cast<Control>().SelectMany(c => Controls(c).Prepend(c));

    private static (TcpListener, int) Listen(int port)
    {
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        // With port 0 the system picks a free port, and the one it picked is returned.
        return (listener, ((IPEndPoint)listener.LocalEndpoint).Port);
    }

    /// <summary>
    /// The server side of a WebSocket handshake (Mono's HttpListener cannot accept WebSockets).
    /// </summary>
    private static async Task<WebSocket> Accept(TcpListener listener)
    {
        var stream = (await listener.AcceptTcpClientAsync()).GetStream();
        var reader = new StreamReader(stream);
        var key = "";
        // Headers end at the first empty line. The client sends no frames before the 101 reply, so
        // the reader cannot buffer any frame bytes.
        for (var line = await reader.ReadLineAsync(); line != ""; line = await reader.ReadLineAsync())
            if (line.StartsWith("Sec-WebSocket-Key:", StringComparison.OrdinalIgnoreCase))
                key = line.Substring(18).Trim();
        // The accept value is the Base64 SHA-1 of the client's key joined to the fixed GUID that
        // the WebSocket standard defines; the client refuses the upgrade if it differs.
        var accept = Convert.ToBase64String(SHA1.Create().ComputeHash(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
        var response = Encoding.ASCII.GetBytes($"HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: {accept}\r\n\r\n");
        await stream.WriteAsync(response, 0, response.Length);
        // true makes this the server end, which sends unmasked frames and expects masked ones from
        // the client.
        return WebSocketProtocol.CreateFromStream(stream, true, null, TimeSpan.FromSeconds(30));
    }

    private static Task Send(WebSocket socket, WsMessage message) =>
        socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(WsMessageSerializer.Serialize(message))), WebSocketMessageType.Text, true, CancellationToken.None);

    private static async Task<WsMessage> Receive(WebSocket socket)
    {
        // Each message from the window must arrive whole in one 4 KB receive.
        var buffer = new byte[4096];
        var result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
        return WsMessageSerializer.Deserialize(Encoding.UTF8.GetString(buffer, 0, result.Count));
    }

    /// <summary>
    /// It waits by pumping rather than blocking, and Result then rethrows a failed task's
    /// exception.
    /// </summary>
    private static T Wait<T>(Task<T> task) => WaitFor(() => task.IsCompleted ? task : null).Result;

    private static void Wait(Task task) => WaitFor(() => task.IsCompleted ? task : null).Wait();

    /// <summary>
    /// Runs the windows' message loop until the value is there (10 s at most).
    /// </summary>
    private static T WaitFor<T>(Func<T> value)
    {
        var until = DateTime.Now.AddSeconds(10);
        for (var result = value(); ; result = value())
        {
            // This handles both reference results and bool conditions: null and false keep
            // waiting.
            if (result is not (null or false))
                return result;
            Assert.True(DateTime.Now < until, "timed out");
            // Pumping the message loop lets the windows' work on the UI thread run. Blocking on a
            // task here would stall any continuation that needs that thread.
            Application.DoEvents();
            Thread.Sleep(20);
        }
    }
}
