using Lorrinia.Entities.DTOs;
using Lorrinia.Entities.Services;
using Lorrinia.Infrastructure.Utilities.WMI;

namespace Lorrinia.Infrastructure.Repositories;

public static class DeviceRepository
{
    private static IApiClientFactory _factory = null!;

    public static void Initialize(IApiClientFactory factory) => _factory = factory;

    /// <summary>
    /// Reports this device's VPN status, e.g. "CONNECTED" or "ONLINE".
    /// </summary>
    public static async Task SendDeviceStatusAsync(SignInContext context, string status)
    {
        using var client = _factory.Create();
        await client.Patch(DevicePath("status")).As(context).WithJsonBody(new { status }).SendForSuccessAsync();
    }

    /// <summary>
    /// The route of this device's sub-resource, by its encoded serial.
    /// </summary>
    internal static string DevicePath(string resource) =>
        $"/devices/{Uri.EscapeDataString(OperatingSystemDataUtility.GetOsData()?.SerialNumber ?? string.Empty)}/{resource}";
}
