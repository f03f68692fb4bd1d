namespace Lorrinia.Infrastructure.Utilities.WMI;

/// <summary>
/// The device as WMI describes it; SerialNumber is the encoded serial that serves as device id.
/// </summary>
public class OsData
{
    public string? Hostname { get; set; }
    public string? Version { get; set; }
    public string? SerialNumber { get; set; }
}
