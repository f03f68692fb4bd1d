using System.Net;

namespace VPNManager.OpenVpn
{
    public class OpenVpnConfig
    {
        public OpenVpnConfigFiles Files { get; }

        // The management interface endpoint; a free loopback port is chosen when it is null.
        public IPEndPoint? ManagementEndpoint { get; }

        public OpenVpnCredentials? AuthCredential { get; set; }

        public OpenVpnConfig(OpenVpnConfigFiles files, IPEndPoint? managementEndpoint = null)
        {
            Files = files;
            ManagementEndpoint = managementEndpoint;
        }
    }
}
