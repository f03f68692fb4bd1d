using VPNManager.OpenVpn;
using Lorrinia.Entities.DTOs;

namespace Lorrinia.Entities.Services;

/// <summary>
/// Builds per-protocol tunnel configs for one network and gateway.
/// </summary>
public interface IVpnConfigService
{
    Task<OpenVpnConfig> PrepareOpenVPNConfigAsync(SignInContext context, string networkId, string gatewayId, string filename);
    /// <summary>
    /// Returns the path of the written config file and the tunnel address it assigns.
    /// </summary>
    Task<(string? filename, string? localIpAddress)> PrepareWireGuardConfigAsync(SignInContext context, string networkId, string gatewayId, string filename);
}
