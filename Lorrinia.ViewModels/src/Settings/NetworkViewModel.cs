using Lorrinia.Entities.Services;
using Lorrinia.ViewModels.Common;

namespace Lorrinia.ViewModels.Settings;

/// <summary>
/// The Network tab passes the configuration's settings through; a "SetByAdmin" flag is true where
/// the admin's config does not let the user change that setting.
/// </summary>
public class NetworkViewModel : BaseViewModel
{
    private readonly IConfigurationService _configurationService;

    public bool AlwaysOnVpn { get => _configurationService.AlwaysOnVpn; set => _configurationService.AlwaysOnVpn = value; }
    public bool AutomaticWiFiSecurity { get => _configurationService.AutomaticWiFiSecurity; set => _configurationService.AutomaticWiFiSecurity = value; }
    public bool TrustedWiFiNetworks { get => _configurationService.TrustedWiFiNetworks; set => _configurationService.TrustedWiFiNetworks = value; }
    public bool UseVpnDns { get => _configurationService.UseVpnDns; set => _configurationService.UseVpnDns = value; }

    public bool IsAlwaysOnVpnSetByAdmin => _configurationService.UserConfig?.AlwaysOnVPN?.CanUserChange == false;
    public bool IsAutomaticWiFiSecuritySetByAdmin => _configurationService.UserConfig?.AutomaticWiFiSecurity?.CanUserChange == false;
    public bool IsTrustedWiFiNetworksSetByAdmin => _configurationService.UserConfig?.SSIDs?.CanUserChange == false;
    public bool IsUseVpnDnsSetByAdmin => _configurationService.UserConfig?.WindowsConfig?.DNSLeakStub?.CanUserChange == false;

    /// <summary>
    /// Any change, including a new user config, refreshes every binding of the tab.
    /// </summary>
    public NetworkViewModel(IConfigurationService configurationService)
    {
        _configurationService = configurationService;
        _configurationService.PropertyChanged += (s, e) => OnPropertyChanged(string.Empty);
    }
}
