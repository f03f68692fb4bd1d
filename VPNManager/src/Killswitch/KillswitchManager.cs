/*
 * Keeps Windows Firewall in step with the kill switch's inputs. Enable stores the whitelist and
 * applies the rules. SetVpnParameters and SetVpnIpAddress store their value and reapply only while
 * enabled, so they may be called before Enable. One lock serializes all four entry points. Each
 * apply deletes every rule named RuleName, rebuilds the rules from the current inputs and then
 * blocks outbound traffic by policy.
 */
using VPNManager.Common.Utils;
using VPNManager.OpenVpn;
using VPNManager.WireGuard;

namespace VPNManager.Killswitch
{
    // Windows Firewall kill switch: outbound traffic is blocked by policy and only the rules named
    // RuleName (loopback, the allowed apps and TCP ports, IKEv2, DHCP, the VPN server and the tunnel
    // address) let traffic out. Disable deletes those rules and allows outbound traffic again.
    public class KillswitchManager
    {
        /// <summary>
        /// Every rule shares this name, so a single netsh delete by name removes them all.
        /// </summary>
        private const string RuleName = "VPNManager Killswitch";

        private readonly FirewallParams _firewallParams;
        private readonly object _lock = new object();
        private KillswitchWhitelist? _whitelist;
        private string? _vpnIpAddress;
        private bool _enabled;

        public KillswitchManager(WireGuardClient? wireGuardClient, OpenVpnClient openVpnClient, FirewallParams firewallParams)
        {
            _firewallParams = firewallParams;
        }

        public void Enable(KillswitchWhitelist whitelist)
        {
            lock (_lock)
            {
                _whitelist = whitelist;
                ApplyRules();
                // Set after ApplyRules, so if a netsh call throws, _enabled keeps its previous
                // value.
                _enabled = true;
            }
        }

        public void Disable()
        {
            lock (_lock)
            {
                _enabled = false;
                DeleteRules();
                Netsh("advfirewall set allprofiles firewallpolicy blockinbound,allowoutbound");
            }
        }

        public void SetVpnParameters(KillswitchWhitelist whitelist)
        {
            lock (_lock)
            {
                _whitelist = whitelist;
                if (_enabled)
                {
                    ApplyRules();
                }
            }
        }

        public void SetVpnIpAddress(string ipAddress)
        {
            lock (_lock)
            {
                _vpnIpAddress = ipAddress;
                if (_enabled)
                {
                    ApplyRules();
                }
            }
        }

        private void ApplyRules()
        {
            // Deleting first keeps repeated applies from piling up duplicate rules.
            DeleteRules();
            AddRule("remoteip=127.0.0.0/8");
            // DHCP: client port 68 to server port 67, so the machine can still get an address.
            AddRule("protocol=UDP localport=68 remoteport=67");
            foreach (var app in _firewallParams.AllowedApps)
            {
                AddRule($"program=\"{app}\"");
            }
            foreach (var port in _firewallParams.AllowedTcpPorts)
            {
                // For example, port 443 gives "protocol=TCP localport=443".
                AddRule($"protocol=TCP localport={port}");
            }
            if (_firewallParams.AllowIKEv2)
            {
                AddRule("protocol=UDP remoteport=500,4500");
                // IP protocol 50 is ESP, which IKEv2 (IPsec) uses besides UDP ports 500 and 4500.
                AddRule("protocol=50");
            }
            if (!string.IsNullOrEmpty(_whitelist?.ServerIp))
            {
                AddRule($"remoteip={_whitelist.ServerIp}");
            }
            if (!string.IsNullOrEmpty(_vpnIpAddress))
            {
                AddRule($"localip={_vpnIpAddress}");
            }
            // The block policy comes last, once the allow rules exist.
            Netsh("advfirewall set allprofiles firewallpolicy blockinbound,blockoutbound");
        }

        private static void AddRule(string condition) =>
            Netsh($"advfirewall firewall add rule name=\"{RuleName}\" dir=out action=allow {condition}");

        // netsh fails when no rule has the name, which only means there is nothing to delete.
        private static void DeleteRules()
        {
            try
            {
                Netsh($"advfirewall firewall delete rule name=\"{RuleName}\"");
            }
            catch (InvalidOperationException) { }
        }

        /// <summary>
        /// NetworkUtil.Run throws on a non-zero exit, so ApplyRules stops at the first rule that
        /// fails.
        /// </summary>
        private static void Netsh(string arguments) => NetworkUtil.Run("netsh", arguments);
    }
}
