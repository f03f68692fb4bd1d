namespace VPNManager.Common
{
    // The names match OpenVPN's ">STATE:" names, so a management line maps onto a member directly.
    public enum VpnState
    {
        DISCONNECTED,
        CONNECTING,
        RESOLVE,
        TCP_CONNECT,
        WAIT,
        AUTH,
        AUTH_PENDING,
        GET_CONFIG,
        ASSIGN_IP,
        ADD_ROUTES,
        CONNECTED,
        RECONNECTING,
        EXITING,
        DISCONNECTING
    }

    public static class VpnStateExtensions
    {
        // Starting or connected; a tunnel that is stopping or stopped is not active.
        public static bool IsActive(this VpnState state) =>
            state != VpnState.DISCONNECTED && state != VpnState.DISCONNECTING && state != VpnState.EXITING;
    }
}
