using VPNManager.Common;
using VPNManager.WireGuard;

namespace Lorrinia.Tests.VpnManager;

public class WireGuardClientTests
{
    // Only "/service <conf> <pid>" is the tunnel-service mode; the app starts normally otherwise.
    [Fact]
    public void ArgsCheckWithOtherArgumentsReturnsFalse()
    {
        Assert.False(WireGuardClient.ArgsCheck(["--background", "Lorrinia.conf", "42"]));
    }

    // Nobody listens to the states: the service can't be added here, and Connect ends DISCONNECTED
    // without throwing.
    [Fact]
    public void ConnectWithoutStateSubscriberEndsDisconnected()
    {
        var config = new WireGuardConfig(Path.Combine(Path.GetTempPath(), "Lorrinia.conf"));
        var client = new WireGuardClient(config, "Lorrinia", AppDomain.CurrentDomain.BaseDirectory);

        client.Connect(config, CancellationToken.None);

        Assert.Equal(VpnState.DISCONNECTED, client.State);
    }
}
