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
    /// Returns the config to use plus the unmodified raw text.
    /// </summary>
    Task<(string Config, string RawConfig)> PrepareWireGuardConfigAsync(SignInContext context, string networkId, string gatewayId, string filename);
}
