/*
 * Decides whether the tunnel must be held up, and dials it when needed. Initialize subscribes
 * Evaluate to Wi-Fi, configuration, selected-network and internet changes; Release removes those
 * handlers and clears the forced flag, and the pair can be repeated. Each evaluation first works
 * out whether the current router or Wi-Fi is trusted, then whether to force the tunnel.
 * TrustedStateChanged and ForcibleStateChanged are raised only when their value flips.
 */
using Lorrinia.Entities.Enums;
using Lorrinia.Entities.Models.Network;
using Lorrinia.Entities.Services;
using Lorrinia.Infrastructure.Extensions;

namespace Lorrinia.Services;

/// <summary>
/// Keeps the tunnel up when it must be: always while always-on VPN is set, and on an unsecured
/// Wi-Fi network that isn't trusted while automatic Wi-Fi security is set. A tunnel held up this
/// way is "forced", and the user can't turn it off.
/// </summary>
public class AlwaysOnService : IAlwaysOnService
{
    private readonly IWirelessNetworksService _wirelessNetworksService;
    private readonly INetworksService _networksService;
    private readonly IVpnService _vpnService;
    private readonly IConfigurationService _configurationService;
    private readonly INetworkMonitoringService _networkMonitoringService;
    private readonly ILogger _logger;
    /// <summary>
    /// Guards against subscribing twice. A repeated Initialize only re-evaluates, and Release
    /// without Initialize does nothing.
    /// </summary>
    private bool _initialized;

    public AlwaysOnService(IWirelessNetworksService wirelessNetworksService, INetworksService networksService, IVpnService vpnService,
        IConfigurationService configurationService, IBannerService bannerService, ISocketService socketService,
        INetworkMonitoringService networkMonitoringService, ILogger logger)
    {
        _wirelessNetworksService = wirelessNetworksService;
        _networksService = networksService;
        _vpnService = vpnService;
        _configurationService = configurationService;
        _networkMonitoringService = networkMonitoringService;
        _logger = logger;
    }

    public event EventHandler? ForcibleStateChanged;
    public event EventHandler? TrustedStateChanged;

    public bool CurrentGatewayTrusted { get; private set; }
    public bool ConnectedForcibly { get; private set; }

    /// <summary>
    /// The single-instance port, which must stay reachable while the tunnel is forced.
    /// </summary>
    public int AppLockTcpPort { get; private set; }

    public void Initialize()
    {
        if (_initialized)
        {
            Evaluate();
            return;
        }
        _initialized = true;
        _wirelessNetworksService.ConnectedNetworkChanged += OnConditionsChanged;
        _configurationService.AlwaysOnParametersChanged += OnConditionsChanged;
        _networkMonitoringService.InternetConnectionStateChanged += OnInternetConnectionStateChanged;
        _networksService.SelectedNetworkChanged += OnConditionsChanged;
        Evaluate();
    }

    public void Release()
    {
        if (!_initialized)
            return;
        _initialized = false;
        _wirelessNetworksService.ConnectedNetworkChanged -= OnConditionsChanged;
        _configurationService.AlwaysOnParametersChanged -= OnConditionsChanged;
        _networkMonitoringService.InternetConnectionStateChanged -= OnInternetConnectionStateChanged;
        _networksService.SelectedNetworkChanged -= OnConditionsChanged;
        // Releasing raises ForcibleStateChanged if the tunnel was forced.
        SetForcedConnectionState(false);
    }

    public void SetAppLockTcpPort(int port) => AppLockTcpPort = port;

    public void SetForcedConnectionState(bool state)
    {
        if (ConnectedForcibly == state)
            return;
        ConnectedForcibly = state;
        ForcibleStateChanged?.Invoke(this, EventArgs.Empty);
    }

    private void OnConditionsChanged(object? sender, object? e) => Evaluate();

    private void OnInternetConnectionStateChanged(object? sender, bool online)
    {
        // Going offline changes nothing here. Only regaining the connection re-evaluates, so a
        // forced tunnel that is down gets dialled once a network is back.
        if (online)
            Evaluate();
    }

    /// <summary>
    /// Dials when forcing starts or its conditions change; the drops of a forced tunnel are
    /// VpnService's own to handle.
    /// </summary>
    private void Evaluate()
    {
        var ssid = _wirelessNetworksService.ConnectedNetwork;
        bool routerTrusted = VpnService.IsCurrentRouterTrusted(_configurationService);
        // Trusted if the router is trusted, or if trusted Wi-Fi networks are enabled and the
        // connected SSID is on the trusted list. With no Wi-Fi (ssid null), only the router
        // counts.
        bool trusted = routerTrusted || (ssid != null && _configurationService.TrustedWiFiNetworks
            && _wirelessNetworksService.TrustedNetworks.Any(n => n.Ssid == ssid));
        if (CurrentGatewayTrusted != trusted)
        {
            CurrentGatewayTrusted = trusted;
            TrustedStateChanged?.Invoke(this, EventArgs.Empty);
        }

        // A wired connection has no SSID, so it is never unsafe.
        bool unsafeWiFi = ssid != null && !trusted && !_wirelessNetworksService.IsConnectedNetworkSecured();
        // A trusted router overrides both settings. For example, with always-on off, automatic
        // Wi-Fi security on and an open untrusted network, force is true; once that router is
        // trusted, force is false.
        bool force = !routerTrusted && (_configurationService.AlwaysOnVpn || (_configurationService.AutomaticWiFiSecurity && unsafeWiFi));
        SetForcedConnectionState(force);

        // Dials only when the VPN is neither connected, connecting nor reconnecting, so repeated
        // events don't start a second dial.
        if (force && !_vpnService.State.IsActive() && !_vpnService.IsReconnecting)
        {
            // The log write is not awaited, so Evaluate stays synchronous.
            _ = _logger.LogInfoAsync($"Always-on: forcing the tunnel (always-on={_configurationService.AlwaysOnVpn}, unsecured Wi-Fi={unsafeWiFi})");
            _vpnService.AlwaysOnActionRequired(true);
        }
    }
}
