using VPNManager.Common.TapHelpers;

namespace VPNManager.Killswitch
{
    // Per-connection allow-list: the protocol and the VPN server the tunnel goes to.
    public class KillswitchWhitelist
    {
        public VpnProtocol? Protocol { get; set; }
        public string? ServerIp { get; set; }
    }
}
