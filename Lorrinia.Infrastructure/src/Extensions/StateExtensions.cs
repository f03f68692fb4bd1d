using Lorrinia.Entities.Enums;
using VPNManager.Common;

namespace Lorrinia.Infrastructure.Extensions;

public static class StateExtensions
{
    /// <summary>
    /// Connected or on the way there.
    /// </summary>
    public static bool IsActive(this ConnectionState state) =>
        state is ConnectionState.Connected or ConnectionState.Connecting;

    /// <summary>
    /// A VPN client's state as the app shows it; every intermediate tunnel state is Connecting.
    /// </summary>
    public static ConnectionState MapToConnectionState(this VpnState state) => state switch
    {
        VpnState.CONNECTED => ConnectionState.Connected,
        VpnState.DISCONNECTED => ConnectionState.Disconnected,
        VpnState.DISCONNECTING or VpnState.EXITING => ConnectionState.Disconnecting,
        _ => ConnectionState.Connecting
    };
}
