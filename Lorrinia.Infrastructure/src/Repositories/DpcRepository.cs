/*
 * Fetches the device posture profile and the display names of its rule tokens, and reports this
 * device's posture back. Each call runs as the signed-in user of the context's workspace, through
 * a client created for that call and disposed after it. Initialize must run first, since every
 * method uses the factory it stores.
 */
using Lorrinia.Entities.DTOs;
using Lorrinia.Entities.DTOs.Auth.UserConfig;
using Lorrinia.Entities.DTOs.Dpc;
using Lorrinia.Entities.Services;

namespace Lorrinia.Infrastructure.Repositories;

public static class DpcRepository
{
    private static IApiClientFactory _factory = null!;

    public static void Initialize(IApiClientFactory factory) => _factory = factory;

    /// <summary>
    /// The posture profile; null when there is none (404) or on failure.
    /// </summary>
    public static async Task<DpcParamsResponse?> GetDpcParamsAsync(SignInContext context)
    {
        using var client = _factory.Create();
        return await client.Get("/posture-checks/me").As(context).SendAsync<DpcParamsResponse>();
    }

    /// <summary>
    /// The display names of the rule tokens.
    /// </summary>
    public static async Task<IEnumerable<NameValueType>?> GetDpcConstants(SignInContext context)
    {
        using var client = _factory.Create();
        return await client.Get("/posture-checks/constants").As(context).SendAsync<List<NameValueType>>();
    }

    public static async Task SendPostureData(SignInContext context, UpdateDpcContext posture)
    {
        using var client = _factory.Create();
        // Posture is sent to this device's own route, keyed by its serial through
        // DeviceRepository.DevicePath. Whether the backend accepted it is not returned.
        await client.Patch(DeviceRepository.DevicePath("posture")).As(context).WithJsonBody(posture).SendForSuccessAsync();
    }
}
