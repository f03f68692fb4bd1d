/*
 * Defines the string identifiers for event kinds. They cover sign-out, user and device deletion,
 * gateway and network access, firewall, posture, profile, split-tunnel and DNS changes, network
 * renames, new versions, connection and plain messages.
 */
namespace Lorrinia.Infrastructure.Constants;

public static class EventConstants
{
    /// <summary>
    /// Each value is const, so it is copied into calling assemblies at compile time, and changing
    /// one means rebuilding those callers.
    /// </summary>
    public const string SignOut = "SIGN_OUT";
    public const string UserDelete = "USER_DELETE";
    public const string DeviceDelete = "DEVICE_DELETE";
    public const string RemoveGatewayAccess = "REMOVE_GATEWAY_ACCESS";
    public const string GrantGatewayAccess = "GRANT_GATEWAY_ACCESS";
    public const string RemoveNetworkAccess = "REMOVE_NETWORK_ACCESS";
    public const string GrantNetworkAccess = "GRANT_NETWORK_ACCESS";
    public const string FirewallEnableDisable = "FIREWALL_ENABLE_DISABLE";
    public const string PostureCheckProfileChange = "POSTURE_CHECK_PROFILE_CHANGE";
    public const string UserConfigProfileChange = "USER_CONFIG_PROFILE_CHANGE";
    public const string SplitTunnelingChange = "SPLIT_TUNNELING_CHANGE";
    public const string PrivateDnsChange = "PRIVATE_DNS_CHANGE";
    public const string NetworkRename = "NETWORK_RENAME";
    public const string NewVersion = "NEW_VERSION";
    public const string Connected = "CONNECTED";
    public const string Message = "MESSAGE";
}
