using System.Text.Json.Serialization;

namespace Lorrinia.Entities.DTOs.Auth.UserConfig
{
    /// <summary>
    /// A named option of the user config, such as a protocol or an agent update type.
    /// </summary>
    public class NameValueType
    {
        [JsonPropertyName("name")]
        public string Name { get; set; } = string.Empty;

        [JsonPropertyName("value")]
        public string Value { get; set; } = string.Empty;
    }
}
