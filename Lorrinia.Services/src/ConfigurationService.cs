using System.ComponentModel;
using System.Reflection;
using Lorrinia.Entities.DTOs.Auth;
using Lorrinia.Entities.DTOs.Auth.UserConfig;
using Lorrinia.Entities.Enums;
using Lorrinia.Entities.Services;

namespace Lorrinia.Services;

/// <summary>
/// The user's settings, as the workspace's user config allows them: where the user may not change
/// a feature the server's value wins, and a feature outside the plan is off. Every change of an
/// effective value raises PropertyChanged and the events the other services listen to.
/// </summary>
public class ConfigurationService : IConfigurationService
{
    private UserConfigResponse? _userConfig;
    private bool _alwaysOnVpn;
    private bool _automaticWiFiSecurity;
    private bool _trustedWiFiNetworks;
    private bool _connectOnLaunch;
    private bool _notifications;
    private bool _automaticUpdates;
    private bool _crashReport;
    private bool _useVpnDns;
    /// <summary>
    /// Null until the user picks a protocol; the server's default applies meanwhile.
    /// </summary>
    private VpnProtocol? _vpnProtocol;

    public event PropertyChangedEventHandler? PropertyChanged;
    public event EventHandler<string>? AlwaysOnParametersChanged;
    public event EventHandler<VpnProtocol>? ProtocolChanged;
    public event EventHandler<bool>? UpdateConfigChanged;
    public event EventHandler? WirelessNetworksConfigChanged;
    public event EventHandler<bool>? PrivateDnsChanged;

    public UserConfigResponse UserConfig => _userConfig!;
    public bool? DisableSignOut => _userConfig?.SignOutDisable?.Value;
    public bool? KillSwitch => _userConfig?.KillSwitch?.Value;
    public bool TrustedRouters => _userConfig?.TrustedRouters is { HasInPlan: true, Value: true };
    public bool IsProtocolLockedByAdmin => _userConfig?.WindowsConfig?.DefaultProtocol?.CanUserChange == false;
    public VpnProtocol DefaultVpnProtocol => Selected<VpnProtocol>(_userConfig?.ProtocolTypes) ?? VpnProtocol.WireGuard;
    public AgentUpdateType AgentUpdateType => Selected<AgentUpdateType>(_userConfig?.AgentUpdateTypes) ?? AgentUpdateType.NOTIFY_USERS;
    public bool UpdateBeforeConnect => _userConfig?.UpdateBeforeConnectToNetwork?.Value == true;

    public bool AlwaysOnVpn { get => Allowed(_userConfig?.AlwaysOnVPN, _alwaysOnVpn); set => Apply(() => _alwaysOnVpn = value); }
    public bool AutomaticWiFiSecurity { get => Allowed(_userConfig?.AutomaticWiFiSecurity, _automaticWiFiSecurity); set => Apply(() => _automaticWiFiSecurity = value); }
    public bool ConnectOnLaunch { get => Allowed(_userConfig?.ConnectOnLaunch, _connectOnLaunch); set => Apply(() => _connectOnLaunch = value); }
    public bool Notifications { get => Allowed(_userConfig?.ConnectDisconnectNotification, _notifications); set => Apply(() => _notifications = value); }
    public bool AutomaticUpdates { get => Allowed(_userConfig?.WindowsConfig?.AgentUpdate, _automaticUpdates); set => Apply(() => _automaticUpdates = value); }
    public bool CrashReport { get => Allowed(_userConfig?.CrashReport, _crashReport); set => Apply(() => _crashReport = value); }
    public bool UseVpnDns { get => Allowed(_userConfig?.WindowsConfig?.DNSLeakStub, _useVpnDns); set => Apply(() => _useVpnDns = value); }

    /// <summary>
    /// The SSID policy has no value flag: being in the plan turns it on where the user may not
    /// change it.
    /// </summary>
    public bool TrustedWiFiNetworks
    {
        get => _userConfig?.SSIDs is not { } ssids ? _trustedWiFiNetworks : ssids.HasInPlan && (!ssids.CanUserChange || _trustedWiFiNetworks);
        set => Apply(() => _trustedWiFiNetworks = value);
    }

    public VpnProtocol VpnProtocol
    {
        get => IsProtocolLockedByAdmin ? DefaultVpnProtocol : _vpnProtocol ?? DefaultVpnProtocol;
        set => Apply(() => _vpnProtocol = value);
    }

    public void LoadSettings(bool alwaysOnVpn, bool automaticWiFiSecurity, bool trustedWiFiNetworks, bool connectOnLaunch, bool notifications, bool automaticUpdates, bool crashReport, bool useVpnDns, string vpnProtocol)
    {
        Apply(() =>
        {
            _alwaysOnVpn = alwaysOnVpn;
            _automaticWiFiSecurity = automaticWiFiSecurity;
            _trustedWiFiNetworks = trustedWiFiNetworks;
            _connectOnLaunch = connectOnLaunch;
            _notifications = notifications;
            _automaticUpdates = automaticUpdates;
            _crashReport = crashReport;
            _useVpnDns = useVpnDns;
            // Values stored before the protocol names changed ("Wireguard", "OpenVPN") still
            // parse; anything else, such as the stored "Default", leaves the server's default.
            _vpnProtocol = Enum.TryParse<VpnProtocol>(vpnProtocol, ignoreCase: true, out var protocol) ? protocol : null;
        });
    }

    public void LoadSettings(UserConfigResponse userConfig)
    {
        // The trusted list may change with the config even when the effective flag does not;
        // Apply has already announced it when the flag changed.
        if (!Apply(() => _userConfig = userConfig).Contains(nameof(TrustedWiFiNetworks)))
            WirelessNetworksConfigChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Forgets the signed-out user's config, so no policy outlives the session.
    /// </summary>
    public void Release()
    {
        Apply(() => _userConfig = null);
    }

    private static bool Allowed(UserConfigurableFeature? feature, bool userValue) =>
        feature is null ? userValue : feature.HasInPlan && (feature.CanUserChange ? userValue : feature.Value);

    /// <summary>
    /// The first option the server lists whose name (the upper-case member name) is known.
    /// </summary>
    private static T? Selected<T>(NameValueType[]? options) where T : struct, Enum
    {
        foreach (var option in options ?? [])
        {
            if (Enum.TryParse<T>(option.Name, ignoreCase: true, out var value))
                return value;
        }
        return null;
    }

    private static readonly PropertyInfo[] EffectiveProperties = typeof(IConfigurationService).GetProperties();

    /// <summary>
    /// Makes a change and announces every effective value it changed; returns their names.
    /// </summary>
    private List<string> Apply(Action change)
    {
        var before = EffectiveProperties.Select(p => p.GetValue(this)).ToArray();
        change();
        var changed = EffectiveProperties.Where((p, i) => !Equals(before[i], p.GetValue(this))).Select(p => p.Name).ToList();

        foreach (var name in changed)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
        foreach (var name in changed.Intersect([nameof(AlwaysOnVpn), nameof(AutomaticWiFiSecurity), nameof(TrustedWiFiNetworks)]))
        {
            AlwaysOnParametersChanged?.Invoke(this, name);
        }
        if (changed.Contains(nameof(TrustedWiFiNetworks)))
            WirelessNetworksConfigChanged?.Invoke(this, EventArgs.Empty);
        if (changed.Contains(nameof(VpnProtocol)))
            ProtocolChanged?.Invoke(this, VpnProtocol);
        if (changed.Contains(nameof(AutomaticUpdates)) || changed.Contains(nameof(AgentUpdateType)))
            UpdateConfigChanged?.Invoke(this, AgentUpdateType != AgentUpdateType.DISABLED);
        if (changed.Contains(nameof(UseVpnDns)))
            PrivateDnsChanged?.Invoke(this, UseVpnDns);
        return changed;
    }
}
