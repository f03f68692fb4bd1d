/*
 * An immutable record of one connection: fourteen nullable strings, each set once by the
 * constructor and exposed through a get-only property, so an instance cannot change after it is
 * built.
 */
namespace Lorrinia.Entities.DTOs.Sessions
{
    /// <summary>
    /// The record of one VPN connection, sent to the server once the tunnel is up.
    /// </summary>
    public class CreateSessionContext
    {
        /// <summary>
        /// Every parameter is a positional string, so swapping two of them, such as userPublicIp
        /// and userPrivateIp, still compiles; named arguments at call sites guard against that
        /// mistake.
        /// </summary>
        public CreateSessionContext(string? deviceId, string? deviceModel, string? deviceOsName, string? deviceOsVersion,
            string? deviceOsArch, string? deviceSource, string? deviceAgentVersion, string? networkId, string? networkName,
            string? gatewayPublicIp, string? gatewayCityLocated, string? gatewayCountryCode, string? userPublicIp,
            string? userPrivateIp)
        {
            // Values are stored exactly as given, with no null check or trimming, so a null
            // argument stays null.
            DeviceId = deviceId;
            DeviceModel = deviceModel;
            DeviceOsName = deviceOsName;
            DeviceOsVersion = deviceOsVersion;
            DeviceOsArch = deviceOsArch;
            DeviceSource = deviceSource;
            DeviceAgentVersion = deviceAgentVersion;
            NetworkId = networkId;
            NetworkName = networkName;
            GatewayPublicIp = gatewayPublicIp;
            GatewayCityLocated = gatewayCityLocated;
            GatewayCountryCode = gatewayCountryCode;
            UserPublicIp = userPublicIp;
            UserPrivateIp = userPrivateIp;
        }

        public string? DeviceId { get; }
        public string? DeviceModel { get; }
        public string? DeviceOsName { get; }
        public string? DeviceOsVersion { get; }
        public string? DeviceOsArch { get; }
        public string? DeviceSource { get; }
        public string? DeviceAgentVersion { get; }
        public string? NetworkId { get; }
        public string? NetworkName { get; }
        public string? GatewayPublicIp { get; }
        public string? GatewayCityLocated { get; }
        public string? GatewayCountryCode { get; }
        public string? UserPublicIp { get; }
        public string? UserPrivateIp { get; }
    }
}
