/*
 * Maps the user configuration JSON onto one object, grouped by region into agent, general,
 * network, platform and protocol settings, plus a list of whitelisted networks. Most settings are
 * FeatureToggle or UserConfigurableFeature objects; the rest are plain values, lists or
 * NameValueType arrays. Any key absent from the JSON leaves its reference property null and Period
 * at zero, so readers must check these before use.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Lorrinia.Entities.DTOs.Auth.UserConfig;
using Lorrinia.Entities.Models.Network;

namespace Lorrinia.Entities.DTOs.Auth
{
    public class UserConfigResponse
    {
        #region Agent settings

        /// <summary>
        /// This key maps to a plain FeatureToggle, which lacks the canUserChange flag that the
        /// general and network settings carry.
        /// </summary>
        [JsonPropertyName("isSignOutDisable")]
        public FeatureToggle SignOutDisable { get; set; }

        [JsonPropertyName("period")]
        public int Period { get; set; }

        [JsonPropertyName("timeType")]
        public string TimeType { get; set; }

        [JsonPropertyName("isUpdateBeforeConnectToNetwork")]
        public FeatureToggle UpdateBeforeConnectToNetwork { get; set; }

        #endregion

        #region General application settings

        [JsonPropertyName("hasConnectOnLaunch")]
        public UserConfigurableFeature ConnectOnLaunch { get; set; }

        [JsonPropertyName("hasConnectDisconnectNotification")]
        public UserConfigurableFeature ConnectDisconnectNotification { get; set; }

        [JsonPropertyName("isCrashReport")]
        public UserConfigurableFeature CrashReport { get; set; }

        #endregion

        #region Network application settings

        [JsonPropertyName("isAutomaticVPNConnection")]
        public UserConfigurableFeature AutomaticVPNConnection { get; set; }

        [JsonPropertyName("isAlwaysOnVPN")]
        public UserConfigurableFeature AlwaysOnVPN { get; set; }

        [JsonPropertyName("isKillSwitch")]
        public UserConfigurableFeature KillSwitch { get; set; }

        [JsonPropertyName("isTrustedRouters")]
        public UserConfigurableFeature TrustedRouters { get; set; }

        [JsonPropertyName("macAddresses")]
        public List<TrustedMacAddressObject> MacAddresses { get; set; }

        [JsonPropertyName("isAutomaticWiFiSecurity")]
        public UserConfigurableFeature AutomaticWiFiSecurity { get; set; }

        [JsonPropertyName("ssids")]
        public SSIDConfig SSIDs { get; set; }

        #endregion

        #region Platform configuration

        /// <summary>
        /// Only a Windows entry is declared, and System.Text.Json by default ignores JSON keys with
        /// no matching property.
        /// </summary>
        [JsonPropertyName("windowsConfiguration")]
        public PlatformConfiguration WindowsConfig { get; set; }

        #endregion

        #region Protocol settings

        /// <summary>
        /// Each array is null when its key is missing from the JSON.
        /// </summary>
        [JsonPropertyName("agentUpdateTypes")]
        public NameValueType[] AgentUpdateTypes { get; set; }

        [JsonPropertyName("protocolTypes")]
        public NameValueType[] ProtocolTypes { get; set; }

        #endregion

        /// <summary>
        /// The attribute binds the lowercase JSON key to a C# name with different casing.
        /// </summary>
        [JsonPropertyName("whitelistNetworks")]
        public List<string> WhiteListNetworks { get; set; }
    }
}
