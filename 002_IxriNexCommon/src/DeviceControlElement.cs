using System.Text.Json.Serialization;

namespace IxriNex.Common
{
    /// <summary>
    /// One manual control of a theme definition: a toggle labelled Label that sends Command when
    /// clicked and shows as on while the device data value under ResponseKey is set.
    /// </summary>
    public sealed class DeviceControlElement
    {
        [JsonPropertyName("label")]
        public string Label { get; set; } = string.Empty;

        [JsonPropertyName("command")]
        public string Command { get; set; } = string.Empty;

        [JsonPropertyName("responseKey")]
        public string ResponseKey { get; set; } = string.Empty;
    }
}
