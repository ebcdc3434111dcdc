using IxriNex.Common;

using Launcher;

namespace IxriNexController;

/// <summary>
///     One device in the device window: its name, its data as "key: value" lines, a tune button,
///     and the buttons of its control definition (elements, fan speeds 0 to MaxSpeed), whose clicks
///     raise the commands. Disabled while the device is not connected.
/// </summary>
internal sealed class DeviceSectionPanel : FlowLayoutPanel
{
    private readonly string                     _deviceId;
    private readonly Label                      _dataLabel = new() { AutoSize = true };
    private readonly FlowLayoutPanel            _buttons   = new() { AutoSize = true, Margin = Padding.Empty };
    private readonly Font                       _baseFont;
    private          Dictionary<string, string> _data = [];

    public event EventHandler<DeviceCommandEventArgs>? CommandRequested;
    public event EventHandler<string>?                 TuneRequested;

    public string CurrentTitle { get; }

    public DeviceSectionPanel(string deviceId, string deviceName, DeviceControlDefinition? definition)
    {
        _deviceId    = deviceId;
        CurrentTitle = deviceName;
        AutoSize     = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        WrapContents = false;
        BackColor    = ThemeApplier.Surface;
        ForeColor    = ThemeApplier.TextPrimary;
        _baseFont    = Font;
        Controls.Add(new Label { Text = deviceName, AutoSize = true });
        Controls.Add(_dataLabel);
        Controls.Add(_buttons);
        if (definition != null)
            ApplyDynamicDefinition(definition);
        else
            AddTuneButton();
    }

    /// <summary>
    ///     Replaces the control buttons with those of the definition.
    /// </summary>
    public void ApplyDynamicDefinition(DeviceControlDefinition definition)
    {
        _buttons.Controls.Clear();
        AddTuneButton();
        foreach (var element in definition.Elements ?? [])
            AddButton(element.Label, () => RequestCommand(element.Command)).Tag = element;
        if (definition.FanControl is { } fan)
            for (var speed = 0; speed <= fan.MaxSpeed; speed++)
            {
                var command = fan.SetCommandPrefix + speed;
                AddButton("Fan " + speed, () => RequestCommand(command));
            }
        UpdateData(_data);
    }

    /// <summary>
    ///     Shows the data; an element button whose response key is in it shows that value too.
    /// </summary>
    public void UpdateData(Dictionary<string, string> data)
    {
        _data           = data;
        _dataLabel.Text = string.Join(Environment.NewLine, data.Select(kv => kv.Key + ": " + kv.Value));
        foreach (Control button in _buttons.Controls)
            if (button.Tag is DeviceControlElement element)
                button.Text = data.TryGetValue(element.ResponseKey, out var value) ? element.Label + " " + value : element.Label;
    }

    public void UpdateConnectionState(string connectionState) => Enabled = connectionState == "Connected";

    public void SetScale(float scale) => Font = new Font(_baseFont.FontFamily, _baseFont.Size * scale);

    /// <summary>
    ///     Lays the name, data and buttons out in a row when horizontal, else in a column.
    /// </summary>
    public void PerformLayout(bool horizontal)
    {
        FlowDirection = horizontal ? FlowDirection.LeftToRight : FlowDirection.TopDown;
        PerformLayout();
    }

    private void AddTuneButton() => AddButton("Tune", () => TuneRequested?.Invoke(this, _deviceId));

    private void RequestCommand(string command) => CommandRequested?.Invoke(this, new DeviceCommandEventArgs(_deviceId, command));

    private Button AddButton(string text, Action click)
    {
        var button = new Button { Text = text, AutoSize = true };
        button.Click += (_, _) => click();
        _buttons.Controls.Add(button);
        return button;
    }
}
