using System.Text.Json.Serialization;

namespace IxriNex.Common
{
    /// <summary>
    /// Represents the fan control settings from a theme definition
    /// </summary>
    public sealed class FanControlDefinition
    {
        /// <summary>
        /// Each default applies only when the theme JSON omits that property. An explicit value in
        /// the file replaces it.
        /// </summary>
        [JsonPropertyName("responseKey")]
        public string ResponseKey { get; set; } = "FN";

        [JsonPropertyName("maxSpeed")]
        public int MaxSpeed { get; set; } = 5;
              
        [JsonPropertyName("setCommandPrefix")]
        public string SetCommandPrefix { get; set; } = "FC";     
    }      
}
