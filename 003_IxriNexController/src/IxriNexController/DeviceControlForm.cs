/*
 * Shows a borderless, always-on-top window with one panel per device, fed by JSON messages from a
 * WebSocket server at the given host and port. A background loop connects, reconnects with backoff
 * and reads messages. Each message is handed to the UI thread through SafeInvoke, where it adds,
 * updates or hides panels and triggers a relayout. The panels raise command and tune events, which
 * are sent back over the same socket under a single send lock. Window size, position, orientation
 * and scale are read from Settings at construction and written back on close.
 */
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text;

using Launcher;

using IxriNex.Common;

using IxriNexController.Properties;

using Strings;

using static IxriNexController.Properties.Resources;

namespace IxriNexController;

/// <summary>
///     The Device Control Form. Uses WebSocket JSON to get the latest diagnostic data it can from IxriNex.
/// </summary>
public class DeviceControlForm : Form
{
    /// <summary>
    /// Allows only one SendAsync at a time, because a ClientWebSocket accepts a single outstanding
    /// send. Command and tune requests come from separate Task.Run calls and could otherwise
    /// overlap.
    /// </summary>
    private readonly SemaphoreSlim                                                             _sendLock    = new(1, 1);
    /// <summary>
    /// Keyed by device id. A panel is created on its device's first data and is later hidden, never
    /// removed.
    /// </summary>
    private readonly Dictionary<string, DeviceSectionPanel>                                    _panels      = [];
    /// <summary>
    /// Definitions from config messages are cached here so that a panel created after its config
    /// arrived still gets its definition.
    /// </summary>
    private readonly Dictionary<string, DeviceControlDefinition>                               _definitions = [];
    /// <summary>
    /// Written by the background connection loop and read by the send methods. It is null whenever
    /// no connection is open.
    /// </summary>
    private          ClientWebSocket?                                                          _webSocket;
    private          CancellationTokenSource?                                                  _cancellationSource;
    private          Task?                                                                     _connectionTask;
    /// <summary>
    /// 1.0, 1.5 or 2.0, chosen from the context menu.
    /// </summary>
    private          float                                                                     _scaleFactor = 1.0f;
    private readonly int                                                                       _wsPort;
    private readonly string                                                                    _wsHost;
    /// <summary>
    /// Once true, the form is no longer moved to the bottom right and new panels no longer force an
    /// animated resize.
    /// </summary>
    private          bool                                                                      _positionFixed;
    private          bool                                                                      _horizontal;
    /// <summary>
    /// Guards OnScaleItemChanged against re-entry when it unchecks the other menu item.
    /// </summary>
    private          bool                                                                      _updatingScale;
    /// <summary>
    /// True while PerformLayoutInternal runs, so the Resize events raised by its ClientSize changes
    /// skip ApplyLayoutFromClientSize.
    /// </summary>
    private          bool                                                                      _inLayout;
    private          Label?                                                                    _messageLabel;
    private          Label                                                                     _titleLabel;
    private          Label                                                                     _closeLabel;
    private          ToolTip?                                                                  _toolTip;
    private          ContextMenuStrip                                                          _contextMenu;
    private          nint                                                                      _iconHandle; // from GetHicon, destroyed on close
    private const    int                                                                       MinWidthHorizontal = 60;  // minimum client width in horizontal mode
    private const    int                                                                       MinWidthVertical   = 150; // minimum client width in vertical mode
    private const    int                                                                       MinHeight          = 40;  // minimum client height
    private const    int                                                                       EdgePadding        = 2;   // padding/margins
    private const    int                                                                       PanelGap           = 2;   // gap between panels
    private const    int                                                                       ResizeBorder       = 5;   // resize edge width
    private const    int                                                                       TitleBarHeight     = 22;  // title bar height (fixed)
    private const    int                                                                       CloseButtonWidth   = 16;  // close button width
    /// <summary>
    /// Win32 calls used to start a title-bar drag and to free the icon handle made by GetHicon.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool ReleaseCapture();
    [DllImport("user32.dll")]
    private static extern nint SendMessage(nint hWnd, int msg, nint wParam, nint lParam);
    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(nint hIcon);

    /// <summary>
    /// Adds an extended window style to the handle the form is created with.
    /// </summary>
    protected override CreateParams CreateParams
    {
        get
        {
            var createParams = base.CreateParams;
            createParams.ExStyle |= 0x02000000; // WS_EX_COMPOSITED - reduces flicker
            return createParams;
        }
    }

    /// <summary>
    ///     Create the form.
    /// </summary>
    /// <param name="wsPort">The websocket port to connect to.</param>
    /// <param name="wsHost">The websocket host</param>
    /// <param name="titleImage">The icon to use for the title bar.</param>
    public DeviceControlForm(int wsPort, string wsHost, Image? titleImage = null)
    {
        _wsPort      = wsPort;
        _wsHost      = wsHost;
        _horizontal  = Settings.DeviceFormHorizontal;
        _scaleFactor = Settings.DeviceFormScaleFactor;

        // InitializeComponent runs before RestoreWindowState because the restore logic reads Width
        // and Height. The Resize handler is attached afterwards, so the initial layout is applied
        // explicitly.
        InitializeComponent(titleImage);
        RestoreWindowState();

        // The connection loop starts only once the form is shown. By then the handle exists, and
        // SafeInvoke drops every UI update while the handle is missing.
        Shown       += Form_Shown;
        FormClosing += Form_FormClosing;
        Resize      += DeviceControlForm_Resize;
    }

    /// <summary>
    /// Builds the title bar from a title label and a close label, plus a message label that fills
    /// the client area until data arrives. It also builds the context menu for orientation, scale
    /// and closing. Width comes from the saved setting when it is above zero, otherwise 400. A left
    /// press on the title label releases the mouse capture and sends WM_NCLBUTTONDOWN with
    /// HTCAPTION, so Windows drags the form. The two scale items share OnScaleItemChanged, which
    /// keeps them mutually exclusive.
    /// </summary>
    private void InitializeComponent(Image? titleImage)
    {
        Text                 = DeviceControl.TitleDefault;
        FormBorderStyle      = FormBorderStyle.None;
        TopMost              = true;
        ShowInTaskbar        = false;
        StartPosition        = FormStartPosition.Manual;
        BackColor            = ThemeApplier.Background;
        DoubleBuffered       = true;
        MinimumSize          = new Size(MinWidthVertical, MinHeight);
        MaximizeBox          = false;
        MinimizeBox          = false;
        Width                = Settings.DeviceFormWidth is > 0 and var dw ? dw : 400;
        if(titleImage is not null)
            Icon = Icon.FromHandle(_iconHandle = ((Bitmap)titleImage).GetHicon());

        _titleLabel = new Label
        {
            Text      = DeviceControl.TitleDefault,
            ForeColor = ThemeApplier.TextSecondary,
            BackColor = ThemeApplier.Surface,
            Font      = new Font(StringTable.GetString35(), 8f, FontStyle.Bold),
            AutoSize  = false,
            Height    = TitleBarHeight,
            Location  = new Point(0, 0),
            TextAlign = ContentAlignment.MiddleCenter,
            Cursor    = Cursors.Default
        };
        _titleLabel.MouseDown += (_, e) =>
        {
            if (e.Button == MouseButtons.Left)
            {
                // Begin OS-level drag of the form
                ReleaseCapture();
                _ = SendMessage(Handle, 0x00A1, 2, 0);
            }
        };
        Controls.Add(_titleLabel);
        _titleLabel.BringToFront();

        _toolTip = new ToolTip
        {
            InitialDelay = 500,
            ReshowDelay  = 200
        };
        _toolTip.SetToolTip(_titleLabel, TitleBarToolTip.DoubleClickToMinimizeToClickAndDragToMove);

        _closeLabel = new Label
        {
            Text      = "\u00d7", // '×' cross mark
            ForeColor = ThemeApplier.TextPrimary,
            BackColor = ThemeApplier.Surface,
            Font      = new Font(StringTable.GetString35(), 7f, FontStyle.Bold),
            AutoSize  = false,
            Size      = new Size(CloseButtonWidth, TitleBarHeight),
            TextAlign = ContentAlignment.MiddleCenter,
            Cursor    = Cursors.Hand
        };
        _closeLabel.Click += (_, _) => Close();
        _closeLabel.MouseEnter += (_, _) =>
        {
            _closeLabel.ForeColor = Color.White;
            _closeLabel.BackColor = ThemeApplier.CloseButtonHover;
        };
        _closeLabel.MouseLeave += (_, _) =>
        {
            _closeLabel.ForeColor = ThemeApplier.TextPrimary;
            _closeLabel.BackColor = ThemeApplier.Surface;
        };
        Controls.Add(_closeLabel);
        _closeLabel.BringToFront();

        _messageLabel = new Label
        {
            Text      = StringTable.GetString38(),
            ForeColor = ThemeApplier.TextPrimary,
            BackColor = Color.Transparent,
            Font      = new Font(StringTable.GetString35(), 8.5f),
            AutoSize  = false,
            TextAlign = ContentAlignment.MiddleCenter,
            Dock      = DockStyle.Fill
        };
        Controls.Add(_messageLabel);

        // Context menu on right click
        _contextMenu = new();

        var horizontalItem = new ToolStripMenuItem(StringTable.GetString39())
        {
            Checked      = _horizontal,
            CheckOnClick = true
        };
        horizontalItem.CheckedChanged += (_, _) =>
        {
            _horizontal = horizontalItem.Checked;
            Settings.DeviceFormHorizontal = _horizontal;
            LayoutSections(animate: true);
        };
        _contextMenu.Items.Add(horizontalItem);

        var scale150 = new ToolStripMenuItem(StringTable.GetString40())
        {
            Checked      = _scaleFactor == 1.5f,
            CheckOnClick = true
        };
        var scale200 = new ToolStripMenuItem(StringTable.GetString41())
        {
            Checked      = _scaleFactor == 2.0f,
            CheckOnClick = true
        };
        scale150.CheckedChanged += (_, _) => OnScaleItemChanged(scale150, scale200, 1.5f);
        scale200.CheckedChanged += (_, _) => OnScaleItemChanged(scale200, scale150, 2.0f);
        _contextMenu.Items.Add(scale150);
        _contextMenu.Items.Add(scale200);

        _contextMenu.Items.Add(new ToolStripSeparator());
        _contextMenu.Items.Add(StringTable.GetString42(), null, (_, _) => Close());

        ContextMenuStrip = _contextMenu;

        // Width comes from settings (default 400); restore overrides it if a saved width exists.
        ClientSize = new Size(Width, 40);
        ApplyLayoutFromClientSize();
    }

    /// <summary>
    /// A saved size is applied only when positive. A saved position is used only when both
    /// coordinates are zero or above and the window rectangle overlaps some screen's working area.
    /// Otherwise, or on any exception, the form goes to the bottom right.
    /// </summary>
    private void RestoreWindowState()
    {
        try
        {
            if (Settings.DeviceFormWidth > 0)
            {
                Width = Settings.DeviceFormWidth;
            }

            if (Settings.DeviceFormHeight > 0)
            {
                Height = Settings.DeviceFormHeight;
            }

            if (Settings.DeviceFormX >= 0 && Settings.DeviceFormY >= 0)
            {
                var savedLocation = new Point(Settings.DeviceFormX, Settings.DeviceFormY);
                // The overlap test uses a height of at least 80, so even a very short saved form
                // is tested with a usable area.
                var windowBounds  = new Rectangle(savedLocation, new Size(Width, Math.Max(Height, 80)));

                foreach (var screen in Screen.AllScreens)
                {
                    if (screen.WorkingArea.IntersectsWith(windowBounds))
                    {
                        // For example, a position saved on a monitor that has since been unplugged
                        // overlaps no working area, so the loop falls through to the bottom-right
                        // placement.
                        Location       = savedLocation;
                        // Marking the position fixed stops ApplyDeviceData from moving the form when
                        // the first data arrives.
                        _positionFixed = true;
                        return;
                    }
                }
            }

            PositionAtBottomRight();
        }
        catch(Exception)
        {
            PositionAtBottomRight();
        }
    }

    /// <summary>
    /// Saves only in the Normal window state. Any exception is swallowed, so a settings failure
    /// never blocks closing.
    /// </summary>
    private void SaveWindowState()
    {
        try
        {
            if (WindowState == FormWindowState.Normal)
            {
                Settings.DeviceFormWidth =  Width;
                Settings.DeviceFormHeight = Height;
                Settings.DeviceFormX      = Location.X;
                Settings.DeviceFormY      = Location.Y;
                Settings.DeviceFormHorizontal = _horizontal;
                Settings.DeviceFormScaleFactor = _scaleFactor;
            }
        }
        catch(Exception) { }
    }

    private void PositionAtBottomRight()
    {
        // Falls back to the first screen when no primary screen is reported.
        var screen = Screen.PrimaryScreen ?? Screen.AllScreens[0];
        var area = screen.WorkingArea;
        // Keeps a 10-pixel margin. With a working area ending at x=1920 and a width of 400, Left
        // becomes 1510.
        Left = area.Right  - Width  - 10;
        Top  = area.Bottom - Height - 10;
    }

    private void Form_Shown(object? sender, EventArgs e)
    {
        _cancellationSource = new CancellationTokenSource();
        // The loop runs on a pool thread. All control access from it goes through SafeInvoke.
        _connectionTask     = Task.Run(() => ReconnectLoop(_cancellationSource.Token));
    }

    /// <summary>
    /// Saving and cancelling happen before the first await, while closing is still in progress. The
    /// disposal steps run after the wait, by which time closing has continued.
    /// </summary>
    private async void Form_FormClosing(object? sender, FormClosingEventArgs e)
    {
        SaveWindowState();
        _cancellationSource?.Cancel();
        if (_connectionTask != null)
        {
            // Waits at most 3 seconds for the loop to stop. On timeout, WaitAsync throws
            // OperationCanceledException, which is ignored, and cleanup continues anyway.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            try { await _connectionTask.WaitAsync(timeout.Token); } catch(OperationCanceledException) { }
            _connectionTask = null;
        }

        _cancellationSource?.Dispose();
        _cancellationSource = null;
        _toolTip?.Dispose();
        _toolTip = null;
        // The handle from GetHicon has to be freed with DestroyIcon.
        if (_iconHandle != 0)
            DestroyIcon(_iconHandle);
        _iconHandle = 0;
    }

    private void DeviceControlForm_Resize(object? sender, EventArgs e)
    {
        if (!_inLayout)
            ApplyLayoutFromClientSize();
    }

    /// <summary>
    /// Keeps the title label at full client width and the close label pinned to the right edge. It
    /// is called after every layout and on user resizes.
    /// </summary>
    private void ApplyLayoutFromClientSize()
    {
        if (_titleLabel != null)
            _titleLabel.Width = ClientSize.Width;

        if (_closeLabel != null)
            _closeLabel.Location = new Point(ClientSize.Width - CloseButtonWidth, 0);
    }

    /// <summary>
    ///     Provide hit-testing so the borderless window can be dragged and resized.
    /// </summary>
    protected override void WndProc(ref Message m)
    {
        if (m.Msg == 0x84) // WM_NCHITTEST
        {
            base.WndProc(ref m);
            // The coordinates are packed into lParam. They are cast to short so that negative
            // screen coordinates on monitors left of or above the primary one keep their sign.
            var lParam = (int)m.LParam;
            var pt     = PointToClient(new Point((short)(lParam & 0xFFFF), (short)((lParam >> 16) & 0xFFFF)));
            var width  = ClientSize.Width;
            var height = ClientSize.Height;

            // Title bar region (always draggable base size)
            if (pt.Y < TitleBarHeight)
            {
                // The close-button area answers HTCLIENT so that the click reaches the form
                // surface instead of starting a drag.
                m.Result = pt.X >= width - CloseButtonWidth
                    ? (nint)1 // HTCLIENT (close button)
                    : 2; // HTCAPTION (drag)
                return;
            }

            // Resize edges for borderless window
            var onLeft   = pt.X < ResizeBorder;
            var onRight  = pt.X >= width  - ResizeBorder;
            var onTop    = pt.Y < ResizeBorder;
            var onBottom = pt.Y >= height - ResizeBorder;
            if (onTop && onLeft)
            {
                m.Result = (nint)13;
                return;
            }

            if (onTop && onRight)
            {
                m.Result = (nint)14;
                return;
            }

            if (onBottom && onLeft)
            {
                m.Result = (nint)16;
                return;
            }

            if (onBottom && onRight)
            {
                m.Result = (nint)17;
                return;
            }

            if (onLeft)
            {
                m.Result = (nint)10;
                return;
            }

            if (onRight)
            {
                m.Result = (nint)11;
                return;
            }

            if (onTop)
            {
                m.Result = (nint)12;
                return;
            }

            if (onBottom)
            {
                m.Result = (nint)15;
                return;
            }

            // The interior answers HTCLIENT, so it behaves as normal client area.
            m.Result = (nint)1;
            return;
        }

        base.WndProc(ref m);
        if (m.Msg == 0x232) // WM_EXITSIZEMOVE - user finished resizing
        {
            // After the user moves or resizes the form, the panels are laid out without animation,
            // which keeps the user's width.
            _positionFixed = true; // don't auto-position after manual resize
            if (_panels.Count > 0)
                LayoutSections(false);
        }
    }

    /// <summary>
    ///     The actual websocket connection + receive loop
    /// </summary>
    private async Task ReconnectLoop(CancellationToken token)
    {
        // Counts consecutive failed connects. It drives the backoff delay and is reset to 0 on
        // every successful connect.
        var attempt = 0;
        while (!token.IsCancellationRequested)
        {
            var connected = false;

            try
            {
                // A new ClientWebSocket is made on each attempt, because a used instance cannot
                // connect again. Disposing it at the end of the try closes the connection.
                using var ws            = new ClientWebSocket();
                using var timeout       = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                // The 5-second timeout applies to ConnectAsync only. ReceiveLoop gets the plain
                // form token.
                using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(token, timeout.Token);

                await ws.ConnectAsync(new Uri($"ws://{_wsHost}:{_wsPort}{StringTable.GetString757()}"), timeoutSource.Token);
                connected  = true;
                attempt    = 0;
                _webSocket = ws;

                // Once connected, the message label shows the UpdateOfflineMessage text until the
                // first data message removes the label.
                SafeInvoke(UpdateOfflineMessage);

                await ReceiveLoop(ws, token);
            }
            catch(OperationCanceledException) when(token.IsCancellationRequested)
            {
                _webSocket = null;
                break;
            }
            catch(Exception)
            {
                _webSocket = null;
                // A connection that opened and later dropped does not raise attempt, so the next
                // retry waits 2 seconds.
                if (!connected)
                    attempt++;
            }

            _webSocket = null;

            if (token.IsCancellationRequested)
                break;

            // All devices gone - show no-device message
            SafeInvoke(ShowNoDeviceMessage);

            // Retry with exponential backoff: 2, 4, 8, 16, 30...
            var delay = attempt == 0 ? 2 : Math.Min(2 << Math.Min(attempt - 1, 4), 30);
            // Examples of the delay: attempt 0 gives 2 s, attempt 3 gives 2<<2 = 8 s, and attempt
            // 5 gives 2<<4 = 32, capped to 30 s. Cancelling the form interrupts the delay and ends
            // the loop.
            try { await Task.Delay(TimeSpan.FromSeconds(delay), token); } catch(OperationCanceledException) { break; }
        }
    }

    /// <summary>
    /// Reads frames until the socket leaves the Open state, a Close frame arrives, 60 seconds pass
    /// with no frame, or the form cancels. Returning hands control back to ReconnectLoop.
    /// </summary>
    private async Task ReceiveLoop(ClientWebSocket ws, CancellationToken token)
    {
        var buffer = new byte[8192];
        // A message longer than the buffer arrives in parts; they are gathered here until its end.
        using var received = new MemoryStream();
        while (!token.IsCancellationRequested && ws.State == WebSocketState.Open)
        {
            // A new timer is made for each receive, so the 60 seconds measure silence since the
            // last frame, not the connection's age.
            using var idleTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
            using var linked      = CancellationTokenSource.CreateLinkedTokenSource(token, idleTimeout.Token);
            WebSocketReceiveResult result;
            try
            {
                result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), linked.Token);
            }
            catch(OperationCanceledException) when(idleTimeout.IsCancellationRequested && !token.IsCancellationRequested)
            {
                break;
            }

            if (result.MessageType == WebSocketMessageType.Close)
                break;

            // Non-text frames are skipped and are never added to the gathered buffer.
            if (result.MessageType != WebSocketMessageType.Text)
                continue;

            received.Write(buffer, 0, result.Count);
            if (!result.EndOfMessage)
                continue;

            // GetBuffer avoids a copy, and its capacity can exceed the data, so Length bounds the
            // decode. Frames of 8192, 8192 and 100 bytes are decoded once, as 16484 bytes.
            var json = Encoding.UTF8.GetString(received.GetBuffer(), 0, (int)received.Length);
            // Resets the stream for the next message while keeping its capacity.
            received.SetLength(0);
            var message = WsMessageSerializer.Deserialize(json);

            // Other message types are ignored. BeginInvoke queues each update on the UI thread in
            // arrival order.
            if (message is WsDeviceData data)
                SafeInvoke(() => ApplyDeviceData(data));
            else if (message is WsDeviceControlConfig config)
                SafeInvoke(() => ApplyDeviceConfig(config));
            else if (message is WsDeviceConnectionState state)
                SafeInvoke(() => ApplyConnectionState(state));
        }
    }

    /// <summary>
    /// Removes the message label, creates panels for new ids, updates and shows every listed device
    /// and hides unlisted ones. It then relayouts, retitles and, the first time only, places the
    /// form.
    /// </summary>
    private void ApplyDeviceData(WsDeviceData data)
    {
        // Remove the startup "no devices" label permanently once real data arrives
        if (_messageLabel != null)
        {
            _messageLabel.Visible = false;
            // Disposed with its font, or each reconnect's new label would stay in Controls.
            _messageLabel.Dispose();
            _messageLabel.Font.Dispose();
            _messageLabel         = null;
        }

        // Matching is case-insensitive here, while _panels uses the dictionary's default comparer.
        HashSet<string> activeIds = new(StringComparer.OrdinalIgnoreCase);
        var hasNewPanels = false;

        foreach (var deviceEntry in data.Devices)
        {
            activeIds.Add(deviceEntry.DeviceId);

            if (!_panels.TryGetValue(deviceEntry.DeviceId, out var panel))
            {
                // dynDef stays null when no config for this device has arrived yet.
                // ApplyDeviceConfig can supply it later.
                _definitions.TryGetValue(deviceEntry.DeviceId, out var dynDef);
                panel  = new DeviceSectionPanel(deviceEntry.DeviceId, deviceEntry.DeviceName, dynDef);
                panel.CommandRequested += OnCommandRequested;
                panel.TuneRequested    += OnTuneRequested;
                // New panels are built at the default scale, so only a non-default scale needs
                // applying.
                if (_scaleFactor != 1f) panel.SetScale(_scaleFactor);
                _panels[deviceEntry.DeviceId] = panel;
                Controls.Add(panel);
                hasNewPanels = true;
            }

            panel.UpdateData(deviceEntry.Data);
            // Also re-shows a panel hidden by an earlier message or by ShowNoDeviceMessage.
            panel.Visible = true;
        }

        // Prune panels for devices no longer in data
        foreach (var kvp in _panels)
        {
            // Hidden panels keep their state and event subscriptions, so a returning device reuses
            // its panel.
            if (!activeIds.Contains(kvp.Key))
                kvp.Value.Visible = false;
        }

        // Animates, which resizes the form to fit its content, only when panels were added and the
        // position is not yet fixed.
        LayoutSections(hasNewPanels && !_positionFixed);
        UpdateTitle();

        // Place the form at the bottom right once, unless a saved position was
        // restored or the user has already moved or resized the form.
        if (!_positionFixed)
        {
            PositionAtBottomRight();
            _positionFixed = true;
        }
    }

    /// <summary>
    /// Entries without a definition are skipped. A definition is cached even when its panel does
    /// not exist yet.
    /// </summary>
    private void ApplyDeviceConfig(WsDeviceControlConfig config)
    {
        foreach (var entry in config.Devices)
        {
            if (entry.Definition != null)
            {
                _definitions[entry.DeviceId] = entry.Definition;
                if (_panels.TryGetValue(entry.DeviceId, out var panel))
                {
                    panel.ApplyDynamicDefinition(entry.Definition);
                    if (_scaleFactor != 1f) panel.SetScale(_scaleFactor);
                }
            }
        }

        if (_panels.Count > 0)
            LayoutSections(true);
    }

    private void ApplyConnectionState(WsDeviceConnectionState state)
    {
        // The state is ignored unless the message asks for controls to be disabled on disconnect.
        // Unknown device ids are ignored too.
        if (!state.DisableControlsOnDisconnect)
            return;

        if (_panels.TryGetValue(state.DeviceId, out var panel))
        {
            panel.UpdateConnectionState(state.ConnectionState);
        }
    }

    /// <summary>
    ///     The event handler when a command control requests a send.
    /// </summary>
    private void OnCommandRequested(object? sender, DeviceCommandEventArgs e)
    {
        Logger.LogLudicrous(DeviceControl.AreaName, DeviceControl.SendingCommandReceivedFromControl + e.DeviceId + DeviceControl.SeparatorColon + e.Command);
        // Runs the send off the UI thread without awaiting it. Failures are logged inside
        // SendCommandAsync.
        _ = Task.Run(() => SendCommandAsync(e.DeviceId, e.Command));
    }

    /// <summary>
    ///     The event handler when a control requests a tune.
    /// </summary>
    private void OnTuneRequested(object? sender, string deviceId)
    {
        Logger.LogLudicrous(DeviceControl.AreaName, DeviceControl.SendingTuneRequestReceivedFromControl + deviceId);
        // The tune request is sent with no fields set. The device id only appears in the log line.
        _ = Task.Run(() => SendTuneAsync());
    }

    private async Task SendCommandAsync(string deviceId, string command)
    {
        // Takes a local copy, because ReconnectLoop can replace or clear _webSocket at any moment.
        var ws = _webSocket;
        if (ws is not { State: WebSocketState.Open })
            return;

        var msg = new WsDeviceCommand { DeviceId = deviceId, Command = command };
        var json = WsMessageSerializer.Serialize(msg);
        var bytes = Encoding.UTF8.GetBytes(json);

        await _sendLock.WaitAsync();
        try
        {
            // State is checked again because the socket may have closed while waiting for the
            // lock.
            if (ws.State != WebSocketState.Open)
                return;

            // Not tied to the form's token, so closing the form does not cancel a send already in
            // progress.
            await ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None);
        }
        catch(Exception ex)
        {
            Logger.LogLudicrous(DeviceControl.AreaName, DeviceControl.FailedToSendDeviceCommand + ex.Message);
        }
        finally
        {
            _sendLock.Release();
        }
    }

    /// <summary>
    ///     Send tune command to IxriNex instance
    /// </summary>
    private async Task SendTuneAsync()
    {
        // Follows the same snapshot, lock and recheck steps as SendCommandAsync.
        var ws = _webSocket;
        if (ws is not { State: WebSocketState.Open })
            return;

        var msg = new WsTuneRequest ();
        var json = WsMessageSerializer.Serialize(msg);
        var bytes = Encoding.UTF8.GetBytes(json);

        await _sendLock.WaitAsync();
        try
        {
            if (ws.State != WebSocketState.Open)
                return;

            await ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None);
        }
        catch(Exception ex)
        {
            Logger.LogLudicrous(DeviceControl.AreaName, DeviceControl.FailedToSendTuneCommand + ex.Message);
        }
        finally
        {
            _sendLock.Release();
        }
    }

    // ---------------------------------------------------------------
    // UI helpers
    // ---------------------------------------------------------------

    private void UpdateOfflineMessage()
    {
        if (_messageLabel != null)
        {
            _messageLabel.Text = DeviceControl.DisconnectedFromIxriNex;
        }
    }

    /// <summary>
    ///     Reposition and resize sections, then resize the form to fit.
    ///     Panels are sorted: VFD/UI first, then serial, then HID.
    /// </summary>
    private static readonly string[] SectionOrder =
    {
        DeviceControl.VfdUi,
        DeviceControl.SerialProtocol,
        DeviceControl.HidProtocol
    };
    /// <summary>
    /// The flag is cleared in a finally block so that an exception inside the layout cannot leave
    /// user resizes ignored. Visible panels and the form are repainted at once afterwards.
    /// </summary>
    private void LayoutSections(bool animate = true)
    {
        _inLayout = true;
        try
        {
            PerformLayoutInternal(animate);
        }
        finally
        {
            _inLayout = false;
        }

        foreach (var p in _panels.Values)
            if (p.Visible)
                p.Refresh();
        Refresh();
    }

    private void PerformLayoutInternal(bool animate)
    {
        // The sort key is the index of the first SectionOrder entry found in the id. Ids matching
        // none sort last with key 3. OrderBy is stable, so ties keep dictionary order.
        var sortedIds = _panels.Keys.OrderBy(id =>
        {
            for (var i = 0; i < SectionOrder.Length; i++)
            {
                if (id.IndexOf(SectionOrder[i], StringComparison.OrdinalIgnoreCase) >= 0)
                    return i;
            }
            return SectionOrder.Length;
        }).ToList();

        // Each panel lays itself out first, so its Width and Height are current before positions
        // are computed.
        foreach (var id in sortedIds)
        {
            var p = _panels[id];
            if (p.Visible)
                p.PerformLayout(_horizontal);
        }

        var visiblePanels = new List<DeviceSectionPanel>();
        foreach (var id in sortedIds)
        {
            var p = _panels[id];
            if (p.Visible)
                visiblePanels.Add(p);
        }

        if (visiblePanels.Count == 0)
            return;

        // 24 is TitleBarHeight 22 plus EdgePadding 2, so panels start just below the title bar.
        var top = 24;

        if (_horizontal)
        {
            // ---- Horizontal: place side-by-side, size for widest layout ----
            var totalWidth = EdgePadding;
            var maxHeight  = 0;
            var maxPanelWidth = 0;
            foreach (var p in visiblePanels)
            {
                totalWidth += p.Width + PanelGap;
                maxHeight   = Math.Max(maxHeight, p.Height);
                maxPanelWidth = Math.Max(maxPanelWidth, p.Width);
            }

            // Example: two panels of widths 200 and 150 give 2 + 202 + 152 = 356, then 356 - 2 + 2
            // = 356. minW is then max(204, 150) = 204.
            totalWidth = totalWidth - PanelGap + EdgePadding;
            var minW       = Math.Max(maxPanelWidth + 4, MinWidthVertical);
            MinimumSize = new Size(minW, MinHeight);

            // Panels go side by side when animating or when they fit the current width. Otherwise
            // they are stacked.
            if (animate || totalWidth <= ClientSize.Width)
            {
                var x = EdgePadding;
                foreach (var p in visiblePanels)
                {
                    p.Location =  new Point(x, top);
                    x          += p.Width + PanelGap;
                }
                var neededW = Math.Max(x - PanelGap + EdgePadding, MinWidthVertical);
                var neededH = Math.Max(maxHeight + top + EdgePadding, MinHeight);

                // Without animation, the user's width is kept but never allowed below minW.
                var applyW = animate ? neededW : Math.Max(ClientSize.Width, minW);
                ClientSize = new Size(applyW, neededH);
            }
            else
            {
                // ---- Vertical fallback: stack top to bottom ----
                var y            = top;
                // Starts at 4, matching the 4-pixel allowance added to each panel width.
                var maxW         = 4;
                foreach (var p in visiblePanels)
                {
                    p.Location =  new Point(EdgePadding, y);
                    y          += p.Height + PanelGap;
                    maxW       =  Math.Max(maxW, p.Width + 4);
                }
                var neededH = Math.Max(y + EdgePadding, MinHeight);
                var applyW  = animate ? Math.Max(maxW, MinWidthVertical) : Math.Max(ClientSize.Width, minW);
                ClientSize = new Size(applyW, neededH);
            }
        }
        else
        {
            // ---- Vertical: place side-by-side, size to fit ----
            var x       = EdgePadding;
            var maxH    = top + EdgePadding;
            foreach (var p in visiblePanels)
            {
                p.Location =  new Point(x, top);
                x          += p.Width + PanelGap;
                maxH       =  Math.Max(maxH, p.Height + top + EdgePadding);
            }
            // MinimumSize width is pinned to the panels' total width, so the user cannot narrow
            // the form below them. ClientSize is set whether or not animate is true.
            var neededW = x - PanelGap + EdgePadding;
            MinimumSize = new Size(neededW, MinHeight);
            var neededH = Math.Max(maxH, MinHeight);
            ClientSize = new Size(neededW, neededH);
        }

        // Needed because the Resize handler skipped this work while _inLayout was set.
        ApplyLayoutFromClientSize();
    }

    /// <summary>
    /// Reuses an existing label. Otherwise it hides all panels, keeping them in _panels, and adds a
    /// new fill label, which ApplyDeviceData disposes again when data arrives.
    /// </summary>
    private void ShowNoDeviceMessage()
    {
        if (_messageLabel != null)
        {
            _messageLabel.Visible = true;
            _messageLabel.Text    = DeviceControl.NoDevicesConnected;
            return;
        }

        foreach (var p in _panels.Values)
            p.Visible = false;

        _messageLabel = new Label
        {
            Text      = DeviceControl.NoDevicesConnected,
            ForeColor = ThemeApplier.TextPrimary,
            BackColor = Color.Transparent,
            Font      = new Font(StringTable.GetString35(), 8.5f),
            AutoSize  = false,
            TextAlign = ContentAlignment.MiddleCenter,
            Dock      = DockStyle.Fill
        };
        Controls.Add(_messageLabel);
    }

    private void UpdateTitle()
    {
        // Uses the same ordering as PerformLayoutInternal. The title becomes the visible panels'
        // titles joined by the separator, or the default title when none are visible.
        var titles = _panels.Keys
            .OrderBy(id =>
            {
                for (var i = 0; i < SectionOrder.Length; i++)
                {
                    if (id.IndexOf(SectionOrder[i], StringComparison.OrdinalIgnoreCase) >= 0)
                        return i;
                }
                return SectionOrder.Length;
            })
            .Where(id => _panels[id].Visible)
            .Select(id => _panels[id].CurrentTitle);

        var title = string.Join(DeviceControl.TitleSeparator, titles);
        if (_titleLabel != null)
            _titleLabel.Text = string.IsNullOrEmpty(title) ? DeviceControl.TitleDefault : title;
    }

    /// <summary>
    ///     Handle mutually-exclusive scale checkboxes. Checking one
    ///     unchecks the other, and toggling to "off" resets to 1.0.
    /// </summary>
    private void OnScaleItemChanged(
        ToolStripMenuItem active, ToolStripMenuItem other, float targetScale)
    {
        // Setting other.Checked raises other's handler, which returns here. Example: with 1.5
        // checked, checking 2.0 unchecks 1.5 and sets the scale to 2.0. Unchecking 2.0 sets it
        // back to 1.0.
        if (_updatingScale) return;
        _updatingScale = true;
        try
        {
            if (active.Checked)
                other.Checked = false;
            _scaleFactor = active.Checked ? targetScale : 1f;
            Settings.DeviceFormScaleFactor = _scaleFactor;
            foreach (var panel in _panels.Values)
                panel.SetScale(_scaleFactor);
            LayoutSections(animate: true);
        }
        finally
        {
            _updatingScale = false;
        }
    }

    /// <summary>
    ///     Safe invoke for use when form may be disposing.
    /// </summary>
    private void SafeInvoke(Action action)
    {
        // Drops the action when the form is gone or has no handle. BeginInvoke queues it without
        // waiting, and the catches cover the form closing between this check and the call.
        if (IsDisposed || Disposing || !IsHandleCreated)
            return;
        try
        {
            BeginInvoke(action);
        }
        catch(ObjectDisposedException) { }
        catch(InvalidOperationException) { }
    }
}
