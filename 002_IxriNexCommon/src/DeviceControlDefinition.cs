using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace IxriNex.Common
{
    /// <summary>
    /// Represents the control settings from a theme definition including fan control (if required) and elements (list of manual tuning controls that can be toggled on and off)
    /// </summary>
    public sealed class DeviceControlDefinition
    {
        /// <summary>
        /// This has no default, so it stays null when the theme has no fanControl entry. Check for
        /// null before use.
        /// </summary>
        [JsonPropertyName("fanControl")]
        public FanControlDefinition FanControl { get; set; }

        /// <summary>
        /// A missing elements entry gives an empty list, but an explicit JSON null sets it to null.
        /// </summary>
        [JsonPropertyName("elements")]
        public List<DeviceControlElement> Elements { get; set; } = [];
    }
}
