namespace VPNManager.OpenVpn
{
    // The auth-user-pass file: user name on the first line, password on the second.
    public class OpenVpnCredentials
    {
        public string FilePath { get; }

        public OpenVpnCredentials(string credentialsFilePath)
        {
            FilePath = credentialsFilePath;
        }
    }
}
