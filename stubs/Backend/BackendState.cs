// Stand-in for the Lorrinia backend: the in-memory data (user, tokens, networks, devices, sessions),
// made at start.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Lorrinia.Stubs.Backend
{
    internal sealed record User(string Id, string Email, string FirstName, string LastName, string Workspace);

    internal sealed record Region(string Id, string City, string Code);

    internal sealed record Gateway(string Id, string Status, string PublicIp, string RegionId, Region Region)
    {
        [JsonIgnore] public string PrivateIp { get; init; } = "127.0.0.1";

        // The gateway's WireGuard public key; its private half stays on the (absent) gateway.
        [JsonIgnore] public string WireGuardPublicKey { get; init; } = BackendState.NewKey();
    }

    internal sealed record PrivateDns(string RegionId, bool Enabled, string[] DnsIps, string[] SearchDomains);

    internal sealed record Network(string Id, string Name, bool SplitTunnelling, bool IsFirewallEnabled, PrivateDns[] PrivateDns);

    internal sealed record NetworkItem(Network Network, Gateway[] Gateways);

    internal sealed record TokenPair(string AccessToken, string RefreshToken);

    internal sealed class DeviceState
    {
        public string? Status { get; set; }
        public JsonElement? Posture { get; set; }
    }

    internal sealed class BackendState
    {
        private readonly object _lock = new();
        private readonly Dictionary<string, string> _refreshByAccess = new();
        private readonly Dictionary<string, string> _accessByRefresh = new();

        public BackendState(string signOutCode, string agentVersion)
        {
            SignOutCode = signOutCode;
            AgentVersion = agentVersion;
            AgentFile = RandomNumberGenerator.GetBytes(256 * 1024);

            var frankfurt = new Region("eu-central", "Frankfurt", "DE");
            var virginia = new Region("us-east", "Ashburn", "US");
            string office = Guid.NewGuid().ToString(), lab = Guid.NewGuid().ToString();
            Networks =
            [
                new NetworkItem(
                    new Network(office, "Office", false, false,
                        [new PrivateDns(frankfurt.Id, true, ["10.0.0.53"], ["corp.example"])]),
                    [
                        new Gateway(Guid.NewGuid().ToString(), "ACTIVE", "127.0.0.1", frankfurt.Id, frankfurt),
                        new Gateway(Guid.NewGuid().ToString(), "INACTIVE", "127.0.0.2", virginia.Id, virginia) { PrivateIp = "10.9.0.1" }
                    ]),
                new NetworkItem(
                    new Network(lab, "Lab", true, true,
                        [new PrivateDns(virginia.Id, false, ["10.1.0.53"], ["lab.example"])]),
                    [new Gateway(Guid.NewGuid().ToString(), "INACTIVE", "127.0.0.3", virginia.Id, virginia) { PrivateIp = "10.10.0.1" }])
            ];
        }

        public User User { get; } = new(Guid.NewGuid().ToString(), "alex.morgan@example.com", "Alex", "Morgan", "example");

        public NetworkItem[] Networks { get; }

        public string SignOutCode { get; }

        public string AgentVersion { get; }

        public byte[] AgentFile { get; }

        public ConcurrentDictionary<string, DeviceState> Devices { get; } = new();

        public ConcurrentQueue<JsonElement> Sessions { get; } = new();

        public object PostureProfile { get; } = new
        {
            name = "Default posture",
            runAt = new { type = "CONTINUOUSLY", interval = "EVERY_20_MINUTES" },
            platforms = new[]
            {
                new { type = "WINDOWS", rules = new object[] { new { type = "PROCESS", process = new[] { "explorer.exe" } } } }
            }
        };

        public object[] PostureConstants { get; } =
        [
            new { name = "ANTI_VIRUS", value = "Antivirus" },
            new { name = "WINDOWS_DEFENDER", value = "Windows Defender" },
            new { name = "DISK_ENCRYPTION", value = "Disk encryption" },
            new { name = "REAL_TIME_PROTECTION", value = "Real-time protection" }
        ];

        public object UserConfig { get; } = new
        {
            isSignOutDisable = new { hasInPlan = false, value = false },
            period = 30,
            timeType = "DAYS",
            isUpdateBeforeConnectToNetwork = new { hasInPlan = false, value = false },
            hasConnectOnLaunch = new { hasInPlan = true, value = false, canUserChange = true },
            hasConnectDisconnectNotification = new { hasInPlan = true, value = true, canUserChange = true },
            isCrashReport = new { hasInPlan = true, value = false, canUserChange = true },
            isAutomaticVPNConnection = new { hasInPlan = true, value = false, canUserChange = true },
            isAlwaysOnVPN = new { hasInPlan = true, value = false, canUserChange = true },
            isKillSwitch = new { hasInPlan = true, value = false, canUserChange = true },
            isTrustedRouters = new { hasInPlan = true, value = false, canUserChange = true },
            macAddresses = new[] { new { macAddress = "0A1B2C3D4E5F", value = true } },
            isAutomaticWiFiSecurity = new { hasInPlan = true, value = false, canUserChange = true },
            ssids = new { hasInPlan = true, canUserChange = true, value = new[] { "Office-WiFi" } },
            windowsConfiguration = new
            {
                defaultProtocol = new { hasInPlan = true, value = true, canUserChange = true },
                hasDNSLeakStub = new { hasInPlan = true, value = false, canUserChange = true },
                hasNotifyReconnect = new { hasInPlan = true, value = true, canUserChange = true },
                agentUpdate = new { hasInPlan = true, value = true, canUserChange = true }
            },
            agentUpdateTypes = new[] { new { name = "NOTIFY_USERS", value = "Notify users" } },
            protocolTypes = new[] { new { name = "WIREGUARD", value = "WireGuard" }, new { name = "OPENVPN", value = "OpenVPN" } },
            whitelistNetworks = Array.Empty<string>()
        };

        public TokenPair Issue()
        {
            var pair = new TokenPair(NewToken(), NewToken());
            lock (_lock)
            {
                _refreshByAccess[pair.AccessToken] = pair.RefreshToken;
                _accessByRefresh[pair.RefreshToken] = pair.AccessToken;
            }
            return pair;
        }

        public bool IsValid(string? accessToken)
        {
            lock (_lock)
            {
                return accessToken != null && _refreshByAccess.ContainsKey(accessToken);
            }
        }

        // A new pair for a known refresh token; the old pair stops working.
        public TokenPair? Refresh(string? refreshToken)
        {
            lock (_lock)
            {
                if (refreshToken == null || !_accessByRefresh.TryGetValue(refreshToken, out var access))
                {
                    return null;
                }
                Revoke(access);
            }
            return Issue();
        }

        public void Revoke(string accessToken)
        {
            lock (_lock)
            {
                if (_refreshByAccess.Remove(accessToken, out var refresh))
                {
                    _accessByRefresh.Remove(refresh);
                }
            }
        }

        public Gateway? FindGateway(string networkId, string gatewayId) =>
            Networks.FirstOrDefault(n => n.Network.Id == networkId)?.Gateways.FirstOrDefault(g => g.Id == gatewayId);

        public string? VpnConfig(string networkId, Gateway gateway, string? protocol)
        {
            if (string.Equals(protocol, "wireguard", StringComparison.OrdinalIgnoreCase))
            {
                var network = Networks.First(n => n.Network.Id == networkId).Network;
                var dns = network.PrivateDns.FirstOrDefault(d => d.Enabled && d.RegionId == gateway.RegionId)?.DnsIps ?? ["10.8.0.1"];
                return "[Interface]\n" +
                       $"PrivateKey = {NewKey()}\n" +
                       "Address = 10.8.0.2/32\n" +
                       $"DNS = {string.Join(", ", dns)}\n\n" +
                       "[Peer]\n" +
                       $"PublicKey = {gateway.WireGuardPublicKey}\n" +
                       "AllowedIPs = 0.0.0.0/0\n" +
                       $"Endpoint = {gateway.PublicIp}:51820\n" +
                       "PersistentKeepalive = 25\n";
            }
            if (string.Equals(protocol, "openvpn", StringComparison.OrdinalIgnoreCase))
            {
                return "client\ndev tun\nproto udp\n" +
                       $"remote {gateway.PublicIp} 1194\n" +
                       "resolv-retry infinite\nnobind\npersist-key\npersist-tun\n" +
                       "remote-cert-tls server\ncipher AES-256-GCM\nauth SHA256\nverb 3\n";
            }
            return null;
        }

        // A WireGuard key: 32 random bytes, clamped as Curve25519 private keys are.
        public static string NewKey()
        {
            var key = RandomNumberGenerator.GetBytes(32);
            key[0] &= 248;
            key[31] = (byte)((key[31] & 127) | 64);
            return Convert.ToBase64String(key);
        }

        private static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
    }
}
