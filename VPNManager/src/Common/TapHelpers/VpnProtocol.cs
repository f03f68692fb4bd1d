/*
 * The two tunnel protocols; KillswitchWhitelist records one per connection.
 */
namespace VPNManager.Common.TapHelpers
{
    public enum VpnProtocol { OpenVPN, WireGuard }
}
