using Lorrinia.Entities.DTOs;
using Lorrinia.Entities.DTOs.Networks;
using Lorrinia.Entities.Services;

namespace Lorrinia.Infrastructure.Repositories;

public static class NetworkRepository
{
    private static IApiClientFactory _factory = null!;

    public static void Initialize(IApiClientFactory factory) => _factory = factory;

    /// <summary>
    /// All of the account's networks with their gateways, inactive ones included; null on failure.
    /// </summary>
    public static async Task<List<NetworkResponse>?> GetNetworks(SignInContext context)
    {
        using var client = _factory.Create();
        return await client.Get("/networks/me").As(context).SendAsync<List<NetworkResponse>>();
    }

    /// <summary>
    /// The user's public IP as the backend sees it.
    /// </summary>
    public static async Task<string?> GetPublicIpAsync(SignInContext context)
    {
        using var client = _factory.Create();
        return await client.Get("/users/me/ip").As(context).SendForTextAsync();
    }

    /// <summary>
    /// The raw WireGuard or OpenVPN config for one gateway; null or empty when refused.
    /// </summary>
    public static async Task<string?> GetVpnConfigAsync(SignInContext context, NetworkContext networkContext, string protocol)
    {
        using var client = _factory.Create();
        return await client
            .Get($"/networks/{networkContext.NetworkId}/gateways/{networkContext.GatewayId}/config?protocol={protocol}&serialId={Uri.EscapeDataString(networkContext.SerialId)}")
            .As(context)
            .SendForTextAsync();
    }

    /// <summary>
    /// The gateway's address inside the tunnel, used for the health check.
    /// </summary>
    public static async Task<string?> GetGatewayPrivateIpAsync(SignInContext context, string networkId, string gatewayId, string protocol, CancellationToken cancellationToken)
    {
        using var client = _factory.Create();
        return await client
            .Get($"/networks/{networkId}/gateways/{gatewayId}/private-ip?protocol={protocol}")
            .As(context)
            .SendForTextAsync(cancellationToken);
    }
}
