using VPNManager.Common.Utils;

namespace VPNManager.OpenVpn
{
    // Payload of the "CONNECT OVPN" command; the file names are relative to the local state folder.
    public class OvpnConnectParamsDto
    {
        public string ConfigFile { get; set; } = "";
        public string CredentialsFile { get; set; } = "";
        public XRayProxyParams? ProxyParams { get; set; }
    }
}
