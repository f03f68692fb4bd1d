using Lorrinia.Entities.DTOs;
using Lorrinia.Entities.Services;

namespace Lorrinia.Infrastructure.Repositories;

public static class UpdatesRepository
{
    private static IApiClientFactory _factory = null!;

    public static void Initialize(IApiClientFactory factory) => _factory = factory;

    /// <summary>
    /// The latest installer for a platform such as "X64_MSI"; needs no sign-in.
    /// </summary>
    public static async Task<AgentVersionResponse?> CheckForUpdatesAsync(string platform)
    {
        using var client = _factory.Create();
        return await client.Get($"/agent-versions/latest?platform={platform}").SendAsync<AgentVersionResponse>();
    }
}
