/*
 * Declares the contract for a user settings holder. It exposes the options as properties, reports
 * changes through INotifyPropertyChanged and through separate typed events, and is also
 * IReleasable. It can be filled either from individual values or from a UserConfigResponse. Only
 * some properties have setters; the others are read-only.
 */
using System.ComponentModel;
using Lorrinia.Entities.DTOs.Auth;
using Lorrinia.Entities.Enums;
using Lorrinia.Entities.Interfaces;

namespace Lorrinia.Entities.Services;

public interface IConfigurationService: INotifyPropertyChanged, IReleasable
{
    event EventHandler<string> AlwaysOnParametersChanged;
    event EventHandler<VpnProtocol> ProtocolChanged;
    event EventHandler<bool> UpdateConfigChanged;
    event EventHandler WirelessNetworksConfigChanged;
    event EventHandler<bool> PrivateDnsChanged;

	UserConfigResponse UserConfig { get; }
    /// <summary>
    /// DisableSignOut and KillSwitch are nullable bools, so a missing value can be told apart from
    /// true or false.
    /// </summary>
    bool? DisableSignOut { get; }
    bool? KillSwitch { get; }
    bool AlwaysOnVpn { get; set; }
    bool AutomaticWiFiSecurity { get; set; }
    bool TrustedWiFiNetworks { get; set; }
    bool TrustedRouters { get; }
    bool ConnectOnLaunch { get; set; }
    bool Notifications { get; set; }
    bool AutomaticUpdates { get; set; }
    bool CrashReport { get; set; }
    bool UseVpnDns { get; set; }
    bool IsProtocolLockedByAdmin { get; }
    VpnProtocol VpnProtocol { get; set; }
    VpnProtocol DefaultVpnProtocol { get; }
    AgentUpdateType AgentUpdateType { get; }
    bool UpdateBeforeConnect { get; }

	/// <summary>
	/// The protocol comes in here as a string, whereas the VpnProtocol property holds the enum.
	/// </summary>
	void LoadSettings(bool alwaysOnVpn, bool automaticWiFiSecurity, bool trustedWiFiNetworks, bool connectOnLaunch, bool notifications, bool automaticUpdates, bool crashReport, bool useVpnDns, string vpnProtocol);
	void LoadSettings(UserConfigResponse userConfig);
}
