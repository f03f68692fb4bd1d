/*
 * One network adapter's name, connection label and connection status, as read from WMI.
 */
namespace Lorrinia.Infrastructure.Utilities.WMI;

/// <summary>
/// One Win32_NetworkAdapter row.
/// </summary>
public class NetworkAdapterInfo
{
    public string Name { get; set; } = string.Empty;
    public string NetConnectionID { get; set; } = string.Empty;
    public Entities.Enums.NetConnectionStatus NetConnectionStatus { get; set; }
}
