/*
 * Runs the static repositories against the backend from the Backend collection fixture, using a
 * context from its sign-in. It covers networks, WireGuard and OpenVPN configs, session creation
 * (checked through the backend's /stub/state JSON) and the update check. The second test shows
 * that forged tokens get null and a failed refresh rather than an exception.
 */
using System.Text.Json;
using Lorrinia.Entities.DTOs;
using Lorrinia.Entities.DTOs.Networks;
using Lorrinia.Entities.Enums;
using Lorrinia.Entities.DTOs.Sessions;
using Lorrinia.Infrastructure.Extensions;
using Lorrinia.Infrastructure.Repositories;

namespace Lorrinia.Tests.Services;

[Collection("Backend")]
public class RepositoryTests(BackendFixture backend)
{
    [Fact]
    public async Task NetworksConfigSessionAndUpdateCheck_GoThroughTheApiClient()
    {
        var context = await backend.SignInAsync();

        var networks = (await NetworkRepository.GetNetworks(context))!;
        // Single requires exactly one network with an active gateway; another network whose
        // gateways are all inactive is asserted below.
        var office = networks.Single(n => n.Gateways.Any(g => g.IsActive()));
        var gateway = office.Gateways.First(g => g.IsActive());
        Assert.Equal("127.0.0.1", gateway.PublicIp);
        Assert.Contains(networks, n => n.Gateways.All(g => !g.IsActive()));

        var request = new NetworkContext { SerialId = "SERIAL", NetworkId = office.Network.Id.ToString(), GatewayId = gateway.Id };
        var config = await NetworkRepository.GetVpnConfigAsync(context, request, "wireguard");
        Assert.Contains("[Peer]", config);
        // The WireGuard text must carry an Interface address, which ties GetVpnConfigAsync to
        // ParseIpAddress.
        Assert.NotNull(config!.ParseIpAddress());
        Assert.Contains("remote 127.0.0.1", await NetworkRepository.GetVpnConfigAsync(context, request, "openvpn"));

        await SessionRepository.CreateSessionAsync(context, new CreateSessionContext("SERIAL", "DESKTOP", "WINDOWS", "10.0", "X64", "AGENT", "1.0",
            office.Network.Id.ToString(), office.Network.Name, gateway.PublicIp, "City", "CC", "127.0.0.1", "10.8.0.2"), CancellationToken.None);
        var state = JsonDocument.Parse(await backend.Http.GetStringAsync(backend.Url + "/stub/state")).RootElement;
        // The session is found by its network name among the sessions the backend recorded.
        Assert.Contains(state.GetProperty("sessions").EnumerateArray(), s => s.GetProperty("networkName").GetString() == office.Network.Name);

        var update = await UpdatesRepository.CheckForUpdatesAsync("X64_MSI");
        Assert.NotNull(update?.Version);
        // The offered download URL must point at the same backend.
        Assert.StartsWith(backend.Url, update!.Url);
    }

    [Fact]
    public async Task WithoutAValidToken_TheBackendRefuses()
    {
        var stranger = new SignInContext { AccessToken = "forged", RefreshToken = "forged", Workspace = "example" };

        Assert.Null(await NetworkRepository.GetNetworks(stranger));
        Assert.Equal(RefreshTokenResult.Failed, await AuthRepository.RefreshTokenAsync(stranger));
    }
}
