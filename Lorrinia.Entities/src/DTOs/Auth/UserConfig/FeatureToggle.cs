using System.Text.Json.Serialization;

namespace Lorrinia.Entities.DTOs.Auth.UserConfig
{
    /// <summary>
    /// A feature as the plan grants it: whether it is in the plan, and its value.
    /// </summary>
    public class FeatureToggle
    {
        [JsonPropertyName("hasInPlan")]
        public bool HasInPlan { get; set; }

        [JsonPropertyName("value")]
        public bool Value { get; set; }
    }
}
