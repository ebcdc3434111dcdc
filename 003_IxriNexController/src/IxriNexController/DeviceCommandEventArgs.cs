using System;

namespace IxriNexController;

/// <summary>
/// Event data for device command events.
/// </summary>
public sealed class DeviceCommandEventArgs(string deviceId, string command) : EventArgs
{
    /// <summary>
    /// Gets the device ID that triggered the command.
    /// </summary>
    public string DeviceId { get; } = deviceId;

    /// <summary>
    /// Gets the command text sent by the device.
    /// </summary>
    public string Command { get; } = command;
}
