namespace IxriNexController.Properties;

/// <summary>
/// The device window's texts.
/// </summary>
internal static class Resources
{
    internal static class DeviceControl
    {
        /// <summary>
        /// The Logger module name of the device window.
        /// </summary>
        internal const string AreaName                              = "DeviceControl";
        internal const string TitleDefault                          = "Devices";
        internal const string TitleSeparator                        = " | ";
        internal const string SeparatorColon                        = ": ";
        internal const string NoDevicesConnected                    = "No devices connected";
        internal const string DisconnectedFromIxriNex               = "Disconnected from IxriNex";
        internal const string SendingCommandReceivedFromControl     = "Sending command received from control: ";
        internal const string SendingTuneRequestReceivedFromControl = "Sending tune request received from control: ";
        internal const string FailedToSendDeviceCommand             = "Failed to send device command: ";
        internal const string FailedToSendTuneCommand               = "Failed to send tune command: ";

        /// <summary>
        /// Parts of a device id that sort its panel first, second and third.
        /// </summary>
        internal const string VfdUi          = "VFD";
        internal const string SerialProtocol = "Serial";
        internal const string HidProtocol    = "HID";
    }

    internal static class TitleBarToolTip
    {
        internal const string DoubleClickToMinimizeToClickAndDragToMove = "Double-click to minimize, click and drag to move";
    }
}
