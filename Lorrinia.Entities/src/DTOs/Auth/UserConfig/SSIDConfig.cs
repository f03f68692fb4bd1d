/*
 * Holds the SSID part of a user configuration: two flags and a list of SSID strings.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Lorrinia.Entities.DTOs.Auth.UserConfig
{
    public class SSIDConfig
    {
        [JsonPropertyName("hasInPlan")]
        public bool HasInPlan { get; set; }

        [JsonPropertyName("canUserChange")]
        public bool CanUserChange { get; set; }

        /// <summary>
        /// Stays null when the JSON omits "value".
        /// </summary>
        [JsonPropertyName("value")]
        public List<string> Value { get; set; }
    }
}
