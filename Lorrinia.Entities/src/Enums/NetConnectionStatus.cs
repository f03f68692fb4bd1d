/*
 * Members take implicit values from 0 in declaration order, so Disconnected is 0 and
 * CredentialsRequired is 12; casting a raw status code depends on that order.
 */
namespace Lorrinia.Entities.Enums
{
    /// <summary>
    /// Win32_NetworkAdapter.NetConnectionStatus codes.
    /// </summary>
    public enum NetConnectionStatus
    {
        Disconnected,
        Connecting,
        Connected,
        Disconnecting,
        HardwareNotPresent,
        HardwareDisabled,
        HardwareMalfunction,
        MediaDisconnected,
        Authenticating,
        AuthenticationSucceeded,
        AuthenticationFailed,
        InvalidAddress,
        CredentialsRequired
    }
}
