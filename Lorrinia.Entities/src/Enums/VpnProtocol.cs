/*
 * Two VPN protocols; WireGuard is zero and so the default.
 */
namespace Lorrinia.Entities.Enums
{
    public enum VpnProtocol
    {
        WireGuard,
        OpenVpn
    }
}
