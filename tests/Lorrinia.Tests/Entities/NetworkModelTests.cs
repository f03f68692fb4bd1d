/*
 * Checks how NetworkModel picks a gateway and merges a NetworkResponse into itself, and that
 * UserConfigResponse reads the server's JSON names into its own, differently named members. Gw
 * builds a gateway that is active with a local address unless told otherwise, and Model wraps
 * gateways in a network named Office.
 */
using Lorrinia.Entities.DTOs.Auth;
using Lorrinia.Entities.DTOs.Networks;
using Lorrinia.Entities.Enums;
using Lorrinia.Entities.Models.Network;
using Lorrinia.Infrastructure.Utilities;

namespace Lorrinia.Tests.Entities;

public class NetworkModelTests
{
    private static Gateway Gw(string id, long? rtt, GatewayStatus status = GatewayStatus.ACTIVE, string ip = "127.0.0.1") =>
        new() { Id = id, PublicIp = ip, Status = status, RoundtripTime = rtt };

    internal static NetworkModel Model(params Gateway[] gateways)
    {
        var model = new NetworkModel(new Network { Name = "Office" });
        foreach (var gateway in gateways) model.Gateways.Add(gateway);
        return model;
    }

    [Fact]
    public void GetFastestGateway_PassesOverExcludedInactiveAndUnreachable()
    {
        var model = Model(Gw("excluded", 5), Gw("inactive", 6, GatewayStatus.INACTIVE), Gw("dead", 1000000),
            Gw("unmeasured", null), Gw("slow", 90), Gw("fast", 40));

        // With only "excluded" (round trip 5) left out, "fast" at 40 beats "slow" at 90, so the
        // inactive, the 1000000 and the unmeasured gateways must all be passed over.
        Assert.Equal("fast", model.GetFastestGateway(["excluded"])?.Id);
        // Excluding the three others leaves only the inactive, the 1000000 and the unmeasured
        // gateways, and null is expected, so none of them may ever be chosen.
        Assert.Null(model.GetFastestGateway(["excluded", "slow", "fast"]));
    }

    [Fact]
    public void UpdateFromDto_AddsRemovesAndUpdatesGatewaysInPlace()
    {
        var kept = Gw("kept", 30);
        var model = Model(kept, Gw("gone", 10));
        var dto = new NetworkResponse
        {
            Network = new Network { Name = "Renamed", SplitTunnelling = true },
            Gateways = [Gw("kept", null, ip: "10.0.0.9"), Gw("new", null), Gw("off", null, GatewayStatus.INACTIVE)]
        };

        model.UpdateFromDto(dto);

        // "gone" is dropped because the response lacks it, and "off" is not added because it is
        // inactive. "new" is appended after the kept gateway.
        Assert.Equal(["kept", "new"], model.Gateways.Select(g => g.Id));
        // The kept gateway stays the same object and takes the response's address. It keeps its
        // measured round trip of 30 even though the response carries null.
        Assert.Same(kept, model.Gateways[0]);
        Assert.Equal("10.0.0.9", kept.PublicIp);
        Assert.Equal(30, kept.RoundtripTime);
        Assert.Equal("Renamed", model.Name);
        Assert.True(model.SplitTunnelling);
    }

    [Fact]
    public void UserConfigResponse_ParsesTheServersNames()
    {
        // The JSON uses the server's names (isSignOutDisable, isAlwaysOnVPN, ssids,
        // windowsConfiguration), and the asserts below read them through the model's own member
        // names.
        const string json = """
            {"isSignOutDisable":{"hasInPlan":true,"value":true},
             "isAlwaysOnVPN":{"hasInPlan":true,"value":false,"canUserChange":false},
             "macAddresses":[{"macAddress":"AABBCCDDEEFF","value":true}],
             "ssids":{"hasInPlan":true,"canUserChange":true,"value":["Home"]},
             "windowsConfiguration":{"defaultProtocol":{"hasInPlan":true,"value":true,"canUserChange":false}},
             "protocolTypes":[{"name":"WIREGUARD","value":"WireGuard"}]}
            """;

        var config = JsonDeserializer.Deserialize<UserConfigResponse>(json)!;

        Assert.True(config.SignOutDisable.Value);
        Assert.False(config.AlwaysOnVPN.CanUserChange);
        Assert.Equal("AABBCCDDEEFF", config.MacAddresses.Single(m => m.Value).MacAddress);
        Assert.Equal(["Home"], config.SSIDs.Value);
        Assert.False(config.WindowsConfig.DefaultProtocol.CanUserChange);
        Assert.Equal("WIREGUARD", config.ProtocolTypes[0].Name);
    }
}
