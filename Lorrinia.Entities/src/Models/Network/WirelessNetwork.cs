namespace Lorrinia.Entities.Models.Network
{
    /// <summary>
    /// A trusted Wi-Fi network, known by its SSID.
    /// </summary>
    public class WirelessNetwork
    {
        public WirelessNetwork(string ssid)
        {
            Ssid = ssid;
        }

        public string Ssid { get; }
    }
}
