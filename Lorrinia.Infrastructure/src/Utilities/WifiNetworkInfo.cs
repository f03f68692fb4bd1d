namespace Lorrinia.Infrastructure.Utilities
{
    /// <summary>
    /// The connected Wi-Fi network and whether it uses a cipher other than none or WEP.
    /// </summary>
    public class WifiNetworkInfo
    {
        public string? SSID { get; init; }
        public bool IsSecured { get; init; }
    }
}
