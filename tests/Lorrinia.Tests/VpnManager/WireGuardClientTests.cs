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
}
