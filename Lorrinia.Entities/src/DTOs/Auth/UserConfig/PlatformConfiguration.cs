/*
 * Holds a platform's four settings read from JSON, each a UserConfigurableFeature; a key missing
 * from the JSON leaves its property null.
 */
using System.Text.Json.Serialization;

namespace Lorrinia.Entities.DTOs.Auth.UserConfig
{
    public class PlatformConfiguration
    {
        [JsonPropertyName("defaultProtocol")]
        public UserConfigurableFeature DefaultProtocol { get; set; }

        /// <summary>
        /// The JSON key has a "has" prefix that the C# property name drops, so only the attribute
        /// links them.
        /// </summary>
        [JsonPropertyName("hasDNSLeakStub")]
        public UserConfigurableFeature DNSLeakStub { get; set; }

        [JsonPropertyName("hasNotifyReconnect")]
        public UserConfigurableFeature NotifyReconnect { get; set; }

        [JsonPropertyName("agentUpdate")]
        public UserConfigurableFeature AgentUpdate { get; set; }
    }
}
