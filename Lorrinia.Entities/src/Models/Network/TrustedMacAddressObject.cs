using System.Text.Json.Serialization;

namespace Lorrinia.Entities.Models.Network
{
    /// <summary>
    /// A router MAC address from the user config (12 upper-case hex digits, no separators) and
    /// whether it is trusted.
    /// </summary>
    public class TrustedMacAddressObject
    {
        [JsonPropertyName("macAddress")]
        public string MacAddress { get; set; } = string.Empty;

        [JsonPropertyName("value")]
        public bool Value { get; set; }
    }
}
