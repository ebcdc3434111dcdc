using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

using IxriNex.Common;

using IxriNexController;

using Strings;

namespace Launcher;

/// <summary>
/// The main window: the link to the service's /api/data channel with the bridge state and Start,
/// Stop and Restart, the device window and the registration codes dialog. Settings are saved when
/// the device window closes and on exit, since the device window changes them in memory only.
/// </summary>
internal sealed class MainForm : Form
{
    private const string ModuleName = "Controller";

    private readonly Label                   _link    = new() { AutoSize = true };
    private readonly Label                   _bridge  = new() { AutoSize = true };
    private readonly Label                   _licence = new() { AutoSize = true };
    private readonly EventWaitHandle         _wake    = new(false, EventResetMode.AutoReset, StringTable.GetString310());
    private readonly CancellationTokenSource _closing = new();
    private          ClientWebSocket?        _socket;
    private          DeviceControlForm?      _deviceForm;

    /// <summary>
    /// An empty alternative address means the service on this machine.
    /// </summary>
    private static string Host => string.IsNullOrEmpty(Settings.ControllerAltBridgeIpAddress) ? "127.0.0.1" : Settings.ControllerAltBridgeIpAddress;

    public MainForm()
    {
        // Logger and Settings are set up first, since Host and the port read Settings.
        Logger.Initialize(-1);
        Settings.Initialize(0);
        Text         = Application.ProductName;
        AutoSize     = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        var buttons = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
        foreach (var command in new[] { "Start", "Stop", "Restart" })
            AddButton(buttons, command, () => _ = SendAsync(command));
        AddButton(buttons, "Device window", OpenDeviceForm);
        AddButton(buttons, "Registration codes", EditCodes);
        var layout = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false };
        layout.Controls.AddRange([_link, _bridge, _licence, buttons]);
        Controls.Add(layout);
        ThemeApplier.Apply(this);

        // Program.cs sets this event when a second copy starts.
        ThreadPool.RegisterWaitForSingleObject(_wake, (_, _) => BeginInvoke(new Action(() =>
        {
            WindowState = FormWindowState.Normal;
            Activate();
        })), null, Timeout.Infinite, false);
        Shown += (_, _) =>
        {
            // Started from Shown on the UI thread, so the loop's continuations also run there and
            // may touch the labels.
            _ = RunLinkAsync();
            if (Settings.DeviceFormOpen)
                OpenDeviceForm();
        };
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        ThemeApplier.Apply(this);
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // The open state is captured before Close. The device window's FormClosed handler clears
        // it and saves, so it is written back and saved again afterwards.
        var deviceFormOpen = _deviceForm != null;
        _deviceForm?.Close();
        Settings.DeviceFormOpen = deviceFormOpen;
        Settings.SaveConfig(0);
        // Cancelled after saving. This ends the link loop and any pending socket call.
        _closing.Cancel();
        base.OnFormClosing(e);
    }

    private static void AddButton(Control parent, string text, Action click)
    {
        var button = new Button { Text = text, AutoSize = true };
        button.Click += (_, _) => click();
        parent.Controls.Add(button);
    }

    private void OpenDeviceForm()
    {
        // Only one device window exists; asking again brings it forward.
        if (_deviceForm != null)
        {
            _deviceForm.Activate();
            return;
        }
        _deviceForm = new DeviceControlForm(Settings.ControllerPort, Host, Icon.ToBitmap());
        _deviceForm.FormClosed += (_, _) =>
        {
            // Clearing the field lets the next request create a new window.
            _deviceForm             = null;
            Settings.DeviceFormOpen = false;
            Settings.SaveConfig(0);
        };
        Settings.DeviceFormOpen = true;
        _deviceForm.Show();
    }

    private void EditCodes()
    {
        using var form = new RegistrationCodesForm(Settings.LicenseHashes);
        if (form.ShowDialog(this) != DialogResult.OK)
            return;
        Settings.LicenseHashes = form.Codes.ToList();
        Settings.SaveConfig(0);
        // The reply carries a WsLicenseInfo, which Apply shows.
        _ = SendAsync("LicenseStatus");
    }

    /// <summary>
    /// Keeps the link up: connects, asks for the Status, then shows what the service sends until the
    /// link drops, and tries again 2 s later. Runs on the UI thread between its awaits.
    /// </summary>
    private async Task RunLinkAsync()
    {
        while (!_closing.IsCancellationRequested)
        {
            try
            {
                using var socket = new ClientWebSocket();
                ShowLink(ConnectionState.Busy);
                await socket.ConnectAsync(new Uri($"ws://{Host}:{Settings.ControllerPort}/api/data"), _closing.Token);
                // Published only after the connect succeeds, so SendAsync sends nothing while
                // connecting.
                _socket = socket;
                await SendAsync("Status");
                var buffer = new byte[4096];
                WebSocketReceiveResult result;
                // The loop ends on a Close message. A drop or cancellation throws into the catch
                // below.
                while ((result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), _closing.Token)).MessageType != WebSocketMessageType.Close)
                    Apply(WsMessageSerializer.Deserialize(Encoding.UTF8.GetString(buffer, 0, result.Count)));
            }
            catch (Exception ex)
            {
                Logger.LogVerbose(ModuleName, "Link to the service failed: " + ex.Message);
            }
            // Cleared before the wait, so commands are not sent on the dead socket.
            _socket = null;
            if (_closing.IsCancellationRequested)
                return;
            ShowLink(ConnectionState.Failed);
            // The bridge state shown is only ever the one given on the current link.
            _bridge.Text = string.Empty;
            // The wait takes no token; the loop condition ends the loop after it.
            await Task.Delay(2000);
        }
    }

    private async Task SendAsync(string command)
    {
        if (_socket is not { State: WebSocketState.Open } socket)
            return;
        // Busy stays until a WsCommandResponse sets the link back to Idle.
        ShowLink(ConnectionState.Busy);
        var bytes = Encoding.UTF8.GetBytes(WsMessageSerializer.Serialize(new WsCommandRequest { Command = command }));
        await socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, _closing.Token);
    }

    private void Apply(WsMessage? message)
    {
        if (message is WsStatusChange change)
            ShowBridge(change.State);
        if (message is not WsCommandResponse response)
            return;
        ShowLink(ConnectionState.Idle);
        // Other replies name the step the command began; the state itself arrives pushed.
        if (response.Command == "Status")
            ShowBridge(response.State);
        // The licence line changes only when Data is a JSON object that reads as WsLicenseInfo.
        if (response.Data is JsonElement { ValueKind: JsonValueKind.Object } data
            && data.Deserialize<WsLicenseInfo>() is { } licence)
            _licence.Text = $"Licence valid: {licence.LicenseValid}, trial days left: {licence.TrialDaysLeft}";
    }

    private void ShowLink(ConnectionState state) =>
        ShowState(_link, "Link: " + state, state switch
        {
            ConnectionState.Idle => PluginCheckColor.Green,
            ConnectionState.Busy => PluginCheckColor.Orange,
            _                    => PluginCheckColor.Red
        });

    private void ShowBridge(string state) =>
        ShowState(_bridge, "Bridge: " + state, state switch
        {
            "BridgeConfigured"                        => PluginCheckColor.Green,
            "Stopped" or "StartFailure" or "Undefined" => PluginCheckColor.Red,
            _                                         => PluginCheckColor.Orange
        });

    private static void ShowState(Label label, string text, PluginCheckColor color)
    {
        label.Text      = text;
        // The enum names must be names of known colours, as Green, Orange and Red are.
        label.ForeColor = Color.FromName(color.ToString());
    }
}
