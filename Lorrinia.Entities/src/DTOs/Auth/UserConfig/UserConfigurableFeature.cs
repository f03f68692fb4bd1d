/*
 * Adds a canUserChange JSON flag to the fields inherited from FeatureToggle.
 */
using System.Text.Json.Serialization;

namespace Lorrinia.Entities.DTOs.Auth.UserConfig
{
    public class UserConfigurableFeature : FeatureToggle
    {
        [JsonPropertyName("canUserChange")]
        public bool CanUserChange { get; set; }
    }
}
