using VPNManager.WireGuard;

namespace Lorrinia.Tests.VpnManager;

public class WireGuardClientTests
{
    // Only "/service <conf> <pid>" is the tunnel-service mode; the app starts normally otherwise.
    [Theory]
    [InlineData("--background", "Lorrinia.conf", "42")]
    public void ArgsCheckWithOtherArgumentsReturnsFalse(params string[] args)
    {
        Assert.False(WireGuardClient.ArgsCheck(args));
    }
}
