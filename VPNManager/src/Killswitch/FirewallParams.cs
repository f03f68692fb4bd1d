/*
 * Fixed allowances that KillswitchManager adds as outbound allow rules each time it applies its
 * rules.
 */
namespace VPNManager.Killswitch
{
    public class FirewallParams
    {
        public bool AllowIKEv2 { get; set; }
        public List<string> AllowedApps { get; set; } = new();
        public List<ushort> AllowedTcpPorts { get; set; } = new();
    }
}
