using System.Text.Json;

namespace IxriNex.Common
{
    /// <summary>
    /// Base of every WebSocket message. The JSON carries the message kind in Type: the class name
    /// without its "Ws" prefix, e.g. {"Type":"StatusChange","State":"Stopped"}.
    /// </summary>
    public abstract class WsMessage
    {
        public string Type => GetType().Name.Substring(2);
    }

    public static class WsMessageSerializer
    {
        private static readonly Dictionary<string, Type> MessageTypes = typeof(WsMessage).Assembly.GetTypes()
            .Where(t => !t.IsAbstract && typeof(WsMessage).IsAssignableFrom(t))
            .ToDictionary(t => t.Name.Substring(2));

        /// <summary>
        /// Writes the properties of the message's runtime type.
        /// </summary>
        public static string Serialize(WsMessage message) => JsonSerializer.Serialize(message, message.GetType());

        /// <summary>
        /// Null, never an exception, for a heartbeat, an unknown type or text that is not a
        /// complete JSON object.
        /// </summary>
        public static WsMessage Deserialize(string json)
        {
            try
            {
                using var document = JsonDocument.Parse(json);
                var root = document.RootElement;
                if (root.ValueKind == JsonValueKind.Object
                    && root.TryGetProperty("Type", out var type)
                    && type.ValueKind == JsonValueKind.String
                    && MessageTypes.TryGetValue(type.GetString(), out var messageType))
                {
                    return (WsMessage)root.Deserialize(messageType);
                }
            }
            catch (JsonException)
            {
            }

            return null;
        }
    }

    /// <summary>
    /// A /api/data command; Command is a BridgeState word such as Start or Status.
    /// </summary>
    public sealed class WsCommandRequest : WsMessage
    {
        public string Command { get; set; } = string.Empty;
        public string Data { get; set; }
    }

    /// <summary>
    /// Data is a string, or a WsLicenseInfo for LicenseStatus; a received one holds a JsonElement.
    /// </summary>
    public sealed class WsCommandResponse : WsMessage
    {
        public string Command { get; set; } = string.Empty;
        public string State { get; set; } = string.Empty;
        public object Data { get; set; }
    }

    public sealed class WsStatusChange : WsMessage
    {
        public string State { get; set; } = string.Empty;
    }

    public sealed class WsLicenseInfo
    {
        public bool LicenseValid { get; set; }
        public int TrialDaysLeft { get; set; }
        public bool TrialExpired { get; set; }
        public DateOnly ApplicationTerminateDate { get; set; }
    }

    /// <summary>
    /// Meter readings of one plugin, by meter type name.
    /// </summary>
    public sealed class WsMeterData : WsMessage
    {
        public string PluginId { get; set; } = string.Empty;
        public bool IsTxMode { get; set; }
        public Dictionary<string, double> Readings { get; set; } = [];
    }

    public sealed class WsTxFrequency : WsMessage
    {
        public int FrequencyHz { get; set; }
    }

    /// <summary>
    /// The meters registered with the radio, as the VITA sender uses them.
    /// </summary>
    public sealed class WsMeterConfig : WsMessage
    {
        public List<WsMeterConfigEntry> Meters { get; set; } = [];
    }

    public sealed class WsMeterConfigEntry
    {
        public string MeterId { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Units { get; set; } = string.Empty;
        public double Low { get; set; }
        public double High { get; set; }
    }

    public sealed class WsDeviceData : WsMessage
    {
        public List<WsDeviceDataEntry> Devices { get; set; } = [];
    }

    public sealed class WsDeviceDataEntry
    {
        public string DeviceId { get; set; } = string.Empty;
        public string DeviceName { get; set; } = string.Empty;
        public Dictionary<string, string> Data { get; set; } = [];
    }

    public sealed class WsDeviceControlConfig : WsMessage
    {
        public List<WsDeviceControlConfigEntry> Devices { get; set; } = [];
    }

    public sealed class WsDeviceControlConfigEntry
    {
        public string DeviceId { get; set; } = string.Empty;
        public DeviceControlDefinition Definition { get; set; }
    }

    /// <summary>
    /// ConnectionState is the plugin's connection state name, e.g. "Connected".
    /// </summary>
    public sealed class WsDeviceConnectionState : WsMessage
    {
        public string DeviceId { get; set; } = string.Empty;
        public string ConnectionState { get; set; } = string.Empty;
        public bool DisableControlsOnDisconnect { get; set; }
    }

    public sealed class WsDeviceCommand : WsMessage
    {
        public string DeviceId { get; set; } = string.Empty;
        public string Command { get; set; } = string.Empty;
    }

    /// <summary>
    /// The reply to a WsDeviceCommand: whether the device's plugin took the command.
    /// </summary>
    public sealed class WsDeviceCommandResponse : WsMessage
    {
        public string DeviceId { get; set; } = string.Empty;
        public string Command { get; set; } = string.Empty;
        public bool Success { get; set; }
    }

    public sealed class WsTuneRequest : WsMessage
    {
    }
}
