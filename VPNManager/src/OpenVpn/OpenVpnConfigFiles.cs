/*
 * Holds the path of an OpenVPN config file, fixed at construction.
 */
namespace VPNManager.OpenVpn
{
    public class OpenVpnConfigFiles
    {
        public string ConfigFile { get; }

        public OpenVpnConfigFiles(string configFilePath)
        {
            ConfigFile = configFilePath;
        }
    }
}
