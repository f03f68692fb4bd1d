using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using VPNManager.Common;
using VPNManager.OpenVpn;
using VPNManager.WireGuard;
using Lorrinia.Entities.DTOs;
using Lorrinia.Entities.DTOs.Networks;
using Lorrinia.Entities.Enums;
using Lorrinia.Entities.Interfaces;
using Lorrinia.Entities.Models.Network;
using Lorrinia.Entities.Models.Sockets;
using Lorrinia.Entities.Services;
using Lorrinia.Infrastructure.Constants;
using Lorrinia.Infrastructure.Extensions;
using Lorrinia.Infrastructure.Repositories;
using Lorrinia.Infrastructure.Utilities;
using Lorrinia.Infrastructure.Utilities.WMI;
using Lorrinia.SharedResources.Strings;
using ILogger = Lorrinia.Entities.Services.ILogger;

namespace Lorrinia.Services
{
    public class VpnService : IVpnService, INotifyPropertyChanged, IAsyncReleasable
    {
        private bool _isReconnecting;

        /// <summary>
        /// Raised by the State setter on a real change, and also raised directly by the
        /// cycle-ending paths when State already reads Disconnected, so listeners still hear that
        /// outcome even though the setter skips unchanged values.
        /// </summary>
        public event EventHandler<ConnectionState> ConnectionStateChanged;
        public event EventHandler<VpnProtocol> VpnProtocolChanged;
        /// <summary>
        /// Raised only by CreateActiveSessionAsync, just before a session registration for the
        /// current connection is sent.
        /// </summary>
        public event EventHandler PublicIpChanged;
        /// <summary>
        /// Raised by InvokeDisconnectEvent with the caller's sender, or this service when none is
        /// given; that sender also decides whether the following teardown counts as user-initiated.
        /// </summary>
        public event EventHandler DisableStateActivated;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// _revocationSemaphore serializes revocation handling and waits; _connectSemaphore never
        /// waits (see ConnectAsync).
        /// </summary>
        private readonly SemaphoreSlim _revocationSemaphore = new(1, 1);
        private readonly SemaphoreSlim _connectSemaphore = new(1, 1);
        private readonly IConfigurationService _configurationService;
        private readonly IVpnConfigService _vpnConfigService;
        private readonly INetworksService _networksService;
        private readonly INetworkMonitoringService _networkMonitoringService;
        private readonly IAuthService _authService;
        private readonly IIpService _ipService;
        private readonly ISocketService _socketService;
        private readonly IUpdateService _updateService;
        private readonly ILogger _logger;
        private readonly IBannerService _bannerService;
        /// <summary>
        /// Guards _pendingSelectedNetwork, which event handlers write and the Disconnected handling
        /// reads and clears in one step, so a pending switch is taken by exactly one reader.
        /// </summary>
        private readonly object _pendingNetworkLock = new();
        /// <summary>
        /// Guards _lastToastedState so that, when two state reports race, only one of them sends
        /// the toast for a given state.
        /// </summary>
        private readonly object _toastLock = new();

        // A Connect() call that arrived while a connect attempt was holding _connectSemaphore.
        // The finishing attempt checks it and runs one follow-up attempt if still needed.
        private volatile bool _connectRequestedWhileBusy;
        /// <summary>
        /// Gateways that failed in the current cycle. Every GetFastestGateway call is passed this
        /// set so those gateways are skipped. It is cleared when a new cycle starts and whenever a
        /// cycle ends for good.
        /// </summary>
        private readonly HashSet<string> _exhaustedGatewayIds = new();
        /// <summary>
        /// Exhausted gateways that have already had their single extra attempt in
        /// TryNextOrFinishCycleAsync. It is cleared on every Connected and with the rest of the
        /// cycle state, so each gateway gets at most one such retry per cycle.
        /// </summary>
        private readonly HashSet<string> _resurrectionRetriedGatewayIds = new();
        /// <summary>
        /// Built from the application base directory. It is used only for the WireGuardClient's
        /// initial config; each dial passes its own freshly prepared config file.
        /// </summary>
        private string _wgConfigPath;
        private string _wgDllPath;
        /// <summary>
        /// Counts the connected time one second per tick. RestartTimer starts it on Connected, and
        /// the Disconnecting and Disconnected handling stop it.
        /// </summary>
        private DispatcherTimer _timer;
        /// <summary>
        /// Owned by the newest health-check loop. StartHealthCheckAsync cancels and replaces it, so
        /// only one loop keeps probing. Connect, internet loss, revocation and every non-Connected
        /// state cancel it.
        /// </summary>
        private CancellationTokenSource _healthCheckCts;
        /// <summary>
        /// The probe address of the last started checker, kept so the loop can be resumed on the
        /// same gateway when the internet returns with the tunnel still up.
        /// </summary>
        private string _healthCheckPrivateIp;

        // Network on/off while connected. Set on the offline edge so the gateway in use is kept;
        // cleared on the online edge, where the tunnel is resumed or reconnected to that gateway.
        private bool _isInternetDown;
        private (Guid networkId, string gatewayId)? _offlinePin;

        // A gateway to reconnect to directly on the next connect attempt instead of re-selecting.
        private string _pinnedGatewayId;

        // The in-flight dial, as (network the Connect was for, when it was issued). A second Connect for
        // the same network within the time bound is ignored instead of cancelling it.
        private static readonly TimeSpan _connectAttemptWindow = TimeSpan.FromSeconds(ApplicationConstants.ConnectionTimeoutSeconds);
        private (Guid networkId, DateTime issuedAt)? _inFlightConnect;

        // The tunnel currently being torn down was cancelled by our own reconnect, not failed by its
        // gateway: its teardown is not treated as a gateway failure.
        private bool _supersededDialTeardown;

        /// <summary>
        /// Cancels a session registration still running when a newer one starts; it is set back to
        /// null once a registration finishes.
        /// </summary>
        private CancellationTokenSource _createSessionCts;
        /// <summary>
        /// Per-attempt token. Disconnect, a newer ConnectAsync, EnterNoNetworkAccessState and
        /// turning Always-On off cancel it. HandleGatewayExhaustedAsync replaces it after its
        /// teardown so the cycle's own delays are not born cancelled.
        /// </summary>
        private CancellationTokenSource _connectCts;
        /// <summary>
        /// Non-null exactly while the reconnecting banner opened by OpenReconnectingBanner is
        /// showing; CloseReconnectingBanner sets it back to null.
        /// </summary>
        private CancellationTokenSource _reconnectingBannerCts;
        /// <summary>
        /// Cancelling it withdraws the error notification currently shown; a newer error and every
        /// Connecting report do so.
        /// </summary>
        private CancellationTokenSource _networkAccessNotificationCts;
        /// <summary>
        /// Created by callers that must wait for a teardown (ReleaseAsync,
        /// ReconnectForConfigChangeAsync, HandleGatewayExhaustedAsync). It is completed by the
        /// Disconnected handling, or by Disconnect itself when nothing is connected. Every wait on
        /// it is bounded at 5 seconds.
        /// </summary>
        private TaskCompletionSource<bool> _disconnectCompletionSource;
        /// <summary>
        /// A network to dial once the current tunnel reports Disconnected; null means the next
        /// Disconnected is not a network switch.
        /// </summary>
        private NetworkModel _pendingSelectedNetwork;

        // WireGuard "connected" is reported as soon as the tunnel interface exists, before the peer
        // handshakes. VerifyWireGuardHandshakeThenReportAsync holds off reporting Connected until a peer
        // shows a real LastHandshake; on timeout it tears the tunnel down and reports Disconnected.
        private volatile bool _wgHandshakeVerifyInProgress;
        /// <summary>
        /// Set just before a timed-out tunnel is torn down, so ClientStateChanged can turn that
        /// teardown into a failed connect; it is cleared when the final Disconnected arrives or
        /// when Disconnect throws.
        /// </summary>
        private volatile bool _wgHandshakeTimedOut;
        /// <summary>
        /// The last state a toast was sent for; a repeat of the same state sends no second toast.
        /// </summary>
        private ConnectionState? _lastToastedState;

        // Set the first time a tunnel actually connects (session registered), reset at every connect attempt.
        private bool _sessionRegisteredForCurrentConnection;

        // Health check: per-gateway gate that keeps a live gateway from being marked dead by single misses
        private const int HealthFailuresBeforeDeath = 5;
        /// <summary>
        /// With these values, the silence from the last good probe to a dead verdict is about 10 s
        /// (working interval) + 4 × 1 s (the retry probes for misses 2 to 5) + 6 s (confirmation) =
        /// 20 s, plus the time each probe takes.
        /// </summary>
        private const int HealthConfirmationDelaySeconds = 6;
        private const int HealthGracePeriodSeconds = 20;   // probes suppressed after the network path changes
        private const int HealthWorkingIntervalSeconds = 10;
        private const int HealthRetryIntervalSeconds = 1;

        /// <summary>
        /// Cancels the background poll that runs while no network is accessible; StartNoNetworkPoll
        /// and each ConnectAsync cancel it.
        /// </summary>
        private CancellationTokenSource _noNetworkPollCts;
        private const int NoNetworkPollSeconds = 30;
        /// <summary>
        /// Misses probed before this UTC time are forgiven; DateTime.MinValue means no grace period
        /// is active.
        /// </summary>
        private DateTime _healthGraceUntil = DateTime.MinValue;

        /// <summary>
        /// HealthFlowIntervalSeconds maps Working to the 10-second interval and every other value
        /// to the 1-second retry interval. The loop sets First after a counted miss and Working
        /// after a success or a forgiven miss.
        /// </summary>
        private enum HealthFlow
        {
            First,
            Second,
            Third,
            Working
        }

        private ConnectionState _state;
        private VpnProtocol _vpnProtocol;
        private TimeSpan _elapsedTime;

        private bool _suppressNetworkChangeReconnect;

        /// <summary>
        /// True when the last InvokeDisconnectEvent came with a sender that is not an IVpnService.
        /// The Disconnected handling then ends quietly instead of cycling. ConnectAsync resets it,
        /// and so does the quiet Disconnected path.
        /// </summary>
        private bool _userInitiatedDisconnect;

        // Set when no gateway could be reached with Always-On off; automatic connect requests are ignored then.
        private bool _autoReconnectHalted;

        public VPNManager.WireGuard.WireGuardClient WireguardClient { get; private set; }
        public VPNManager.OpenVpn.OpenVpnClient OpenVpnClient { get; private set; }

        public NetworkModel CurrentNetwork { get; private set; }

        /// <summary>
        /// Only a real change mirrors the value into CurrentNetwork.State and raises
        /// ConnectionStateChanged and PropertyChanged; assigning the same value does nothing.
        /// </summary>
        public ConnectionState State
        {
            get => _state;
            private set
            {
                if (_state != value)
                {
                    _state = value;
                    if (CurrentNetwork != null)
                    {
                        CurrentNetwork.State = _state;
                    }
                    ConnectionStateChanged?.Invoke(this, value);
                    OnPropertyChanged(nameof(State));
                }
            }
        }

        /// <summary>
        /// Set from configuration at each dial, so it holds the protocol of the latest tunnel.
        /// Disconnect and OnProtocolChanged rely on it rather than on the configured protocol,
        /// which may already have changed.
        /// </summary>
        public VpnProtocol VpnProtocol
        {
            get => _vpnProtocol;
            private set
            {
                if (_vpnProtocol != value)
                {
                    _vpnProtocol = value;
                    VpnProtocolChanged?.Invoke(this, value);
                }
            }
        }

        /// <summary>
        /// Gives "City, Code" of the current gateway, for example "Oslo, NO", and an empty string
        /// when no gateway is set.
        /// </summary>
        public string CurrentRegion
        {
            get
            {
                if (CurrentNetwork?.CurrentGateway != null)
                {
                    return $"{CurrentNetwork.CurrentGateway?.Region.City}, {CurrentNetwork.CurrentGateway?.Region.Code}";
                }
                return string.Empty;
            }
        }

        /// <summary>
        /// Hours are not wrapped at 24: an elapsed 90061 seconds gives (int)TotalHours 25, Minutes
        /// 1 and Seconds 1, shown as "25:01:01".
        /// </summary>
        public string ConnectedTime => $"{(int)_elapsedTime.TotalHours:D2}:{_elapsedTime.Minutes:D2}:{_elapsedTime.Seconds:D2}";

        /// <summary>
        /// True while a reconnect or cycle is running. It lets ConnectAsync proceed while State is
        /// still active, and it makes the Disconnected handling take the quiet path instead of
        /// treating the teardown as a failure.
        /// </summary>
        public bool IsReconnecting
        {
            get => _isReconnecting;
            private set
            {
                if (_isReconnecting == value) return;
                _isReconnecting = value;
                OnPropertyChanged(nameof(IsReconnecting));
            }
        }

        public VpnService(
            IConfigurationService configurationService,
            INetworksService networksService,
            INetworkMonitoringService networkMonitoringService,
            IAuthService authService,
            IVpnConfigService vpnConfigService,
            ISocketService socketService,
            IIpService ipService,
            IUpdateService updateService,
            ILogger logger,
            IBannerService bannerService)
        {
            _configurationService = configurationService;
            _networksService = networksService;
            _networkMonitoringService = networkMonitoringService;
            _authService = authService;
            _vpnConfigService = vpnConfigService;
            _socketService = socketService;
            _ipService = ipService;
            _updateService = updateService;
            _logger = logger;
            _bannerService = bannerService;

            _elapsedTime = TimeSpan.Zero;

            // One-second ticks drive OnTimerElapsed, which adds a second to the elapsed time on
            // each tick.
            _timer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1)
            };

            _wgDllPath = AppDomain.CurrentDomain.BaseDirectory;
            _wgConfigPath = Path.Combine(_wgDllPath, "Lorrinia.conf");

            // Both clients exist for the whole life of the service and report through the same
            // ClientStateChanged handler, which tells them apart by sender.
            OpenVpnClient = new OpenVpnClient(ApplicationConstants.OpenVpnFolder, "Lorrinia", new Logger("OpenVPN", true));
            WireguardClient = new WireGuardClient(new WireGuardConfig(_wgConfigPath), "Lorrinia", _wgDllPath, new Logger("WireGuard", true));
            OpenVpnClient.StateReceived += ClientStateChanged;
            WireguardClient.StateReceived += ClientStateChanged;

            _networksService.SelectedNetworkChanged += OnSelectedNetworkChanged;
            _networksService.NetworkDisconnectRequired += OnNetworkDisconnectRequested;
            _configurationService.ProtocolChanged += OnProtocolChanged;
            _networkMonitoringService.InternetConnectionStateChanged += OnInternetConnectionStateChanged;
            _networkMonitoringService.NetworkPathChanged += OnNetworkPathChanged;

            // The returned task is not awaited, so the constructor does not wait for the
            // probe-host addresses to be learned.
            ProbeRouteGuard.LearnAddressesAsync(_networkMonitoringService.ProbeHosts);

            _socketService.VpnConfigChangedEvent += OnVpnConfigChanged;
            _socketService.FirewallEvent += OnFirewallSocketEvent;
            // Both socket handlers drop the sender; the granted-access task is discarded, so its
            // failures are not observed here.
            _socketService.RemoveNetworkEvent += (_, eventType) => OnRemovedNetworkSocketEvent(eventType);
            _socketService.GrantNetworkEvent += (_, eventArgs) => OnNetworkAccessGrantedAsync();
            _configurationService.AlwaysOnParametersChanged += OnAlwaysOnParametersChanged;

            _timer.Tick += OnTimerElapsed;

            // Tell PingProbeManager whether the tunnel is currently connected.
            PingProbeManager.VpnConnectedProvider = () => State == ConnectionState.Connected;
        }

        /// <summary>
        /// Acts only when a leftover WireGuard adapter with the app's name exists at launch. Signed
        /// in with Always-On off, it starts a connect cycle without awaiting it; signed in with
        /// Always-On on, it does nothing; in any other auth state, it terminates the other
        /// instances.
        /// </summary>
        public void UpdateStateOnLaunch(AuthState authState)
        {
            // Acts only when a "Lorrinia" adapter of this type, described as a WireGuard tunnel,
            // already exists at launch.
            if (NetworkInterface.GetAllNetworkInterfaces().Where(i => i.NetworkInterfaceType == (NetworkInterfaceType)ApplicationConstants.VpnAdapterType).Where(i => i.Name == "Lorrinia").Where(i => i.Description == "WireGuard Tunnel").FirstOrDefault() == null)
            {
                return;
            }
            if (authState == AuthState.Ok)
            {
                if(_configurationService.AlwaysOnVpn)
                {
                    return;
                }
                ConnectAsync(true);
                return;
            }
            ProcessUtility.TerminateOtherInstances();
        }

        /// <summary>
        /// Asks the active client to stop; the resulting states arrive later through
        /// ClientStateChanged. When already Disconnected no report will come, so a pending
        /// completion source is completed here. Otherwise the connect token is cancelled first, so
        /// an attempt still awaiting sees it. The WireGuard stop runs on the thread pool, while the
        /// OpenVPN stop runs inline.
        /// </summary>
        public void Disconnect()
        {
            // A request that reaches this method ends the in-flight attempt on purpose.
            _inFlightConnect = null;
            if (State == ConnectionState.Disconnected)
            {
                _disconnectCompletionSource?.TrySetResult(true);
                return;
            }
            _connectCts?.SafeCancel();
            switch (VpnProtocol)
            {
                case VpnProtocol.WireGuard:
                    Task.Run(() => WireguardClient.Disconnect());
                    break;
                case VpnProtocol.OpenVpn:
                    OpenVpnClient.Disconnect();
                    break;
            }
        }

        /// <summary>
        /// A false action does nothing beyond logging. A true action starts a new connect cycle on
        /// the thread pool, unless auto-reconnect was halted while Always-On is off.
        /// </summary>
        public void AlwaysOnActionRequired(bool action)
        {
            _logger.LogInfoAsync($"[DIAG-VPN] AlwaysOnActionRequired action={action} " +
                $"| _autoReconnectHalted={_autoReconnectHalted} cfg.AlwaysOnVpn={_configurationService.AlwaysOnVpn} " +
                $"_updateService.IsUpdateAvailable={_updateService.IsUpdateAvailable} State={State} IsReconnecting={IsReconnecting}");

            if (action && _autoReconnectHalted && !_configurationService.AlwaysOnVpn)
            {
                _logger.LogInfoAsync("Auto-reconnect halted (no gateways, Always-On off). Ignoring automatic connect request.");
                return;
            }

            if (action)
            {
                _logger.LogInfoAsync("[DIAG-VPN] AlwaysOnActionRequired -> Task.Run(ConnectAsync())");
                Task.Run(() => ConnectAsync(true));
                return;
            }
        }

        /// <summary>
        /// Whether the teardown is user-initiated depends only on the sender: null or an
        /// IVpnService is not, anything else is. Several internal paths pass new object() on
        /// purpose, so the Disconnected report that follows ends quietly instead of cycling to
        /// another gateway.
        /// </summary>
        public void InvokeDisconnectEvent(object sender = null)
        {
            _userInitiatedDisconnect = sender != null && sender is not IVpnService;
            if (_userInitiatedDisconnect)
            {
                // A deliberate tear-down ends any reconnect flow on screen.
                CloseReconnectingBanner();
            }
            DisableStateActivated?.Invoke(sender ?? this, EventArgs.Empty);
        }

        /// <summary>
        /// Shutdown path: it marks the teardown user-initiated, creates the completion source
        /// before calling Disconnect (so an already-Disconnected state can complete it at once),
        /// and waits up to 5 seconds. If no Disconnected arrives in time and the state is still
        /// active, it kills the tunnel process for the protocol in use.
        /// </summary>
        public async Task ReleaseAsync()
        {
            InvokeDisconnectEvent(new());
            _disconnectCompletionSource = new TaskCompletionSource<bool>();

            Disconnect();

            var completed = await Task.WhenAny(_disconnectCompletionSource.Task, Task.Delay(TimeSpan.FromSeconds(5)));

            if (completed != _disconnectCompletionSource.Task)
            {
                if (State.IsActive())
                {
                    if (_vpnProtocol == VpnProtocol.OpenVpn)
                    {
                        ProcessUtility.TerminateByName("openvpn.exe");
                    }
                    else if (_vpnProtocol == VpnProtocol.WireGuard)
                    {
                        ProcessUtility.TerminateOtherInstances();
                    }
                }

                _disconnectCompletionSource?.TrySetResult(true);
            }
        }

        // `isNewCycle` = a genuinely new attempt (manual retry, always-on watch, cycle start): it clears the
        // gateway exhaustion history. Cycle-internal re-entries pass false and keep it.
        public async Task ConnectAsync(bool isNewCycle = true)
        {
            _logger.LogInfoAsync($"[DIAG-VPN] ConnectAsync ENTER isNewCycle={isNewCycle} | State={State} " +
                $"IsReconnecting={IsReconnecting} _autoReconnectHalted={_autoReconnectHalted} " +
                $"_userInitiatedDisconnect={_userInitiatedDisconnect} " +
                $"_sessionRegisteredForCurrentConnection={_sessionRegisteredForCurrentConnection} " +
                $"_exhausted=[{string.Join(",", _exhaustedGatewayIds)}] " +
                $"cfg.AlwaysOnVpn={_configurationService.AlwaysOnVpn} cfg.VpnProtocol={_configurationService.VpnProtocol} " +
                $"SelectedNetwork={_networksService.SelectedNetwork?.Name ?? "<null>"}");
            // An active state without a reconnect means a tunnel is up or being set up; the
            // reconnect flows set IsReconnecting first so that their calls get past this check.
            if (State.IsActive() && !IsReconnecting)
            {
                _logger.LogInfoAsync("[DIAG-VPN] ConnectAsync EARLY RETURN: State.IsActive && !IsReconnecting");
                return;
            }

            // In-flight attempt for THIS network → don't cancel it: the re-entry belongs to the dial already up.
            if (_inFlightConnect is { } inFlight
                && inFlight.networkId == (_networksService.SelectedNetwork?.Id ?? Guid.Empty)
                && DateTime.UtcNow - inFlight.issuedAt < _connectAttemptWindow)
            {
                _logger.LogInfoAsync($"Connect to {_networksService.SelectedNetwork?.Name} ignored — an attempt for this network is already in flight");
                return;
            }

            // A zero timeout makes this a try-acquire. A caller that finds an attempt running only
            // sets the follow-up flag and returns; it never waits.
            if (!await _connectSemaphore.WaitAsync(0))
            {
                _connectRequestedWhileBusy = true;
                _logger.LogInfoAsync($"[DIAG-VPN] ConnectAsync: semaphore busy (already connecting) — queued a follow-up attempt instead of dropping it");
                return;
            }
            _connectRequestedWhileBusy = false;

            // A connect attempt supersedes the no-network poll, which would otherwise start its
            // own connect later.
            _noNetworkPollCts?.SafeCancel();

            try
            {
                _healthCheckCts?.Cancel();
                _userInitiatedDisconnect = false;

                // A (re)connect reports a fresh connection — allow the session registration again.
                _sessionRegisteredForCurrentConnection = false;

                // A fresh cycle starts clean: clear prior exhaustion + resurrection history.
                if (isNewCycle)
                {
                    ClearGatewayCycleState();
                    PingProbeManager.ResurrectGateways();
                    _autoReconnectHalted = false;
                }

                // Any dial still in flight here is older than the window or belongs to another
                // network. Its coming teardown is marked as our own cancellation, so the
                // Disconnected handling does not mark its gateway dead.
                if (_inFlightConnect is not null)
                {
                    _supersededDialTeardown = true;
                    _logger.LogInfoAsync($"[DIAG-VPN] ConnectAsync: cancelling an in-flight dial — its teardown will not be blamed on the gateway");
                }
                // The old attempt's token is cancelled before a new one is made. The checks below
                // read _connectCts, so a later Disconnect or ConnectAsync that cancels or replaces
                // it stops this attempt at its next check.
                _connectCts?.SafeCancel();
                _connectCts = new CancellationTokenSource();
                CurrentNetwork = _networksService.SelectedNetwork;
                // Connecting is reported before any await, so the UI shows progress and a
                // concurrent call meets the active-state guard.
                State = ConnectionState.Connecting;

                // Under Always-On this may return, and select, a different network from the one
                // requested; null means no usable gateway was found.
                var networkToConnect = await EnsureNetworkIsAvailable(CurrentNetwork);
                if (networkToConnect == null)
                {
                    // With Always-On on, an empty network list leads to the no-access state;
                    // otherwise the cycle continues in the background with IsReconnecting set.
                    // With Always-On off, auto-reconnect is halted, the error is shown and the
                    // state ends as Disconnected.
                    if (_configurationService.AlwaysOnVpn)
                    {
                        if (!HasAnyAccessibleNetwork())
                        {
                            EnterNoNetworkAccessState("ConnectAsync: Always-On on, no accessible networks");
                            return;
                        }
                        IsReconnecting = true;
                        _ = TryNextOrFinishCycleAsync();
                        return;
                    }
                    lock (_pendingNetworkLock)
                    {
                        _pendingSelectedNetwork = null;
                    }
                    IsReconnecting = false;
                    _autoReconnectHalted = true;
                    ShowNoGatewaysError();
                    InvokeDisconnectEvent(new object());
                    State = ConnectionState.Disconnected;
                    CurrentNetwork = null;
                    return;
                }
                // When the attempt moved to another network, the model it left is reset to
                // Disconnected so it no longer shows as connecting.
                if (CurrentNetwork.Id != networkToConnect.Id)
                {
                    CurrentNetwork.State = ConnectionState.Disconnected;
                }
                CurrentNetwork = networkToConnect;
                CurrentNetwork.State = ConnectionState.Connecting;
                VpnProtocol = _configurationService.VpnProtocol;

                var gateway = CurrentNetwork.GetFastestGateway(_exhaustedGatewayIds);
                // A re-measure is triggered when any active, non-exhausted gateway has no RTT or
                // an RTT at or above UnreachableGatewayRtt. If the re-measured pick is null, the
                // earlier pick is kept.
                bool needsRetest = CurrentNetwork.Gateways?.Any(g => g?.Id != null && g.IsActive() && !_exhaustedGatewayIds.Contains(g.Id) && (g.RoundtripTime is null || g.RoundtripTime >= ApplicationConstants.UnreachableGatewayRtt)) ?? false;
                if (needsRetest)
                {
                    await _logger.LogInfoAsync("Gateway selection: a candidate has no measured latency — re-testing gateways (3× avg) before choosing");
                    await CurrentNetwork.RefreshGatewaysRTT();
                    gateway = CurrentNetwork.GetFastestGateway(_exhaustedGatewayIds) ?? gateway;
                }
                // A pinned gateway is reconnected to directly; the pin is consumed here.
                if (!string.IsNullOrEmpty(_pinnedGatewayId))
                {
                    var pinned = CurrentNetwork.Gateways?.FirstOrDefault(g => g?.Id == _pinnedGatewayId);
                    _pinnedGatewayId = null;
                    if (pinned != null)
                    {
                        // The pinned gateway is forced alive in the probe manager, so a dead mark
                        // left from the offline period does not hold against it.
                        PingProbeManager.MarkAsAliveIfDead(pinned.Id);
                        gateway = pinned;
                        await _logger.LogInfoAsync($"Gateway selection: pinned — reconnecting to {pinned.PublicIp} in {CurrentNetwork.Name}, not re-selecting");
                    }
                }

                var networkId = CurrentNetwork?.Id.ToString();

                if (gateway == null || networkId == null || CurrentNetwork == null)
                {
                    State = ConnectionState.Disconnected;
                    return;
                }

                // The cancellation check catches a Disconnect or newer connect that arrived while
                // the sign-in context was being fetched.
                var signInContext = await _authService.GetSignInContextAsync();
                if (signInContext == null || _connectCts.IsCancellationRequested)
                {
                    State = ConnectionState.Disconnected;
                    return;
                }

                CurrentNetwork.CurrentGateway = gateway;
                _networksService.UpdateLastNetworksCallback(CurrentNetwork);
                OnPropertyChanged(nameof(CurrentRegion));

                // Wait (bounded) for the internet, then confirm the gateway actually answers before dialing it.
                var internetWaitStarted = DateTime.UtcNow;
                while (!_connectCts.IsCancellationRequested && !await _networkMonitoringService.CheckInternetConnectionAsync(true))
                {
                    if ((DateTime.UtcNow - internetWaitStarted).TotalSeconds > 5)
                    {
                        break;
                    }
                    await Task.Delay(500);
                }
                // A gateway that fails the quick probe never gets a dial: it is marked dead and
                // exhausted, State goes straight to Disconnected, and the cycle continues in the
                // background.
                if (!_connectCts.IsCancellationRequested && !await gateway.IsGatewayReachableQuickAsync())
                {
                    await _logger.LogInfoAsync(
                        $"Pre-connect probe failed for {gateway.Id} ({gateway.PublicIp}). Marking dead and cycling.");
                    PingProbeManager.MarkAsDied(gateway.Id);
                    _exhaustedGatewayIds.Add(gateway.Id);
                    CurrentNetwork.CurrentGateway = null;
                    State = ConnectionState.Disconnected;
                    _ = HandleGatewayExhaustedAsync();
                    return;
                }

                // The probe-host route guard is installed before the tunnel comes up, and again on
                // Connected; RemoveAllAsync undoes it on Disconnected.
                await ProbeRouteGuard.InstallAsync(_networkMonitoringService.ProbeHosts,
                    m => _logger.LogInfoAsync(m));

                // Called before the tunnel is up.
                await _ipService.SavePublicIp(signInContext);

                // The random name loses its dot and takes the protocol's extension, so a random
                // name "abcd1234.xyz" becomes "abcd1234xyz.conf" for WireGuard and
                // "abcd1234xyz.ovpn" for OpenVPN.
                var fileName = $"{Path.GetRandomFileName().Replace(".", string.Empty)}.{(VpnProtocol == VpnProtocol.OpenVpn ? "ovpn" : "conf")}";

                await _logger.LogInfoAsync(
                    $"Connecting VPN. Protocol: {_configurationService.VpnProtocol}.\n" +
                    $"Gateway: {gateway.Id} {gateway.Region.City}, {gateway.Region.Code}.\n" +
                    $"RTT: {gateway.RoundtripTime}ms.\n" +
                    $"Split Tunneling enabled: {CurrentNetwork.SplitTunnelling}\n" +
                    $"Filename: {fileName}");

                switch (VpnProtocol)
                {
                    case VpnProtocol.WireGuard:
                        (string fileFullPath, string privateIp) = await _vpnConfigService.PrepareWireGuardConfigAsync(signInContext, networkId, gateway.Id, fileName);
                        _ipService.RefreshPrivateIp(privateIp);
                        if (fileFullPath == null)
                        {
                            await HandleRefusedConfigAsync("WireGuard");
                            return;
                        }
                        // The dial and its handshake backstop share the attempt token, so
                        // cancelling the attempt stops both.
                        WireguardClient.Connect(new WireGuardConfig(fileFullPath), _connectCts.Token);
                        _ = EnforceWireGuardHandshakeDeadlineAsync(_connectCts.Token);
                        break;
                    case VpnProtocol.OpenVpn:
                        OpenVpnConfig configOpenVpn = await _vpnConfigService.PrepareOpenVPNConfigAsync(signInContext, networkId, gateway.Id, fileName);
                        if (configOpenVpn == null)
                        {
                            await HandleRefusedConfigAsync("OpenVPN");
                            return;
                        }
                        OpenVpnClient.Connect(configOpenVpn);
                        break;
                }

                // Track the dial for its whole cancellable life (see _inFlightConnect).
                _inFlightConnect = (CurrentNetwork.Id, DateTime.UtcNow);
            }
            finally
            {
                _connectSemaphore.Release();
                // The follow-up runs only when this attempt gave up while a reconnect is still
                // wanted. Any other outcome drops it, because a live or user-stopped connection
                // does not need it.
                if (_connectRequestedWhileBusy)
                {
                    _connectRequestedWhileBusy = false;
                    // Run it only when the finished attempt gave up (Disconnected + still reconnecting, nobody halted).
                    if (!State.IsActive() && IsReconnecting && !_userInitiatedDisconnect && !_autoReconnectHalted)
                    {
                        _logger.LogInfoAsync("[DIAG-VPN] ConnectAsync: running the follow-up attempt queued while the semaphore was busy");
                        _ = ConnectAsync(isNewCycle: false);
                    }
                    else
                    {
                        _ = _logger.LogInfoAsync($"[DIAG-VPN] ConnectAsync: dropping queued follow-up (State={State} IsReconnecting={IsReconnecting} _userInitiatedDisconnect={_userInitiatedDisconnect} _autoReconnectHalted={_autoReconnectHalted})");
                    }
                }
            }
        }

        /// <summary>
        /// Without Always-On, a refused config ends the attempt with an error; the network refresh
        /// is not awaited, and the disconnect event carries no sender, so it is not user-initiated.
        /// With Always-On on, a retry is scheduled in the background: after a fresh network list
        /// and a 10-second delay that the current connect token can cancel, it retries only if
        /// Always-On is still on, no user disconnect happened and the state is still Disconnected.
        /// </summary>
        private async Task HandleRefusedConfigAsync(string protocolName)
        {
            if (!_configurationService.AlwaysOnVpn)
            {
                await _logger.LogErrorAsync($"Failed to get {protocolName} config. Showing TitleConnectionFailed notification.");
                _networksService.RefreshAllNetworksAsync();
                ShowErrorVpnConnection("TitleConnectionFailed", closable: true, message: "MessageConnectionFailed");
                InvokeDisconnectEvent();
                State = ConnectionState.Disconnected;
                return;
            }

            // Always-On: a refused config only cycles, retrying against a fresh network list.
            await _logger.LogErrorAsync($"Failed to get {protocolName} config with Always-On on — retrying in 10s against a fresh network list");
            IsReconnecting = true;
            OpenReconnectingBanner();
            State = ConnectionState.Disconnected;
            var token = _connectCts?.Token ?? CancellationToken.None;
            _ = Task.Run(async () =>
            {
                try
                {
                    await _networksService.RefreshAllNetworksAsync();
                    await Task.Delay(TimeSpan.FromSeconds(10), token);
                    if (_configurationService.AlwaysOnVpn && !_userInitiatedDisconnect && State == ConnectionState.Disconnected)
                    {
                        if (!HasAnyAccessibleNetwork())
                        {
                            EnterNoNetworkAccessState("connect attempt refused and no gateway is left");
                        }
                        else
                        {
                            _ = ConnectAsync(isNewCycle: false);
                        }
                    }
                }
                catch (OperationCanceledException) { }
            });
        }

        /// <summary>
        /// Registers the current connection as a session. The sign-in context is fetched before the
        /// new token is created, and the call is skipped when there is no current network or no
        /// sign-in context. Cancellation ends it silently.
        /// </summary>
        public async Task CreateActiveSessionAsync()
        {
            _createSessionCts?.SafeCancel();

            var signInContext = await _authService.GetSignInContextAsync();
            _createSessionCts = new CancellationTokenSource();
            var token = _createSessionCts.Token;

            try
            {
                if (CurrentNetwork != null && signInContext != null)
                {
                    PublicIpChanged?.Invoke(this, EventArgs.Empty);

                    await SessionRepository.CreateSessionAsync(
                        signInContext,
                        new Entities.DTOs.Sessions.CreateSessionContext
                        (
                            deviceId: OperatingSystemDataUtility.GetOsData()?.SerialNumber,
                            deviceModel: "DESKTOP",
                            deviceOsName: "WINDOWS",
                            deviceOsVersion: OperatingSystemDataUtility.GetOsData()?.Version,
                            deviceOsArch: ApplicationConstants.Architecture.ToString(),
                            deviceSource: "AGENT",
                            deviceAgentVersion: ApplicationConstants.Version.ToString(),
                            networkId: CurrentNetwork?.Id.ToString(),
                            networkName: CurrentNetwork?.Name,
                            gatewayPublicIp: CurrentNetwork?.CurrentGateway?.PublicIp,
                            gatewayCityLocated: CurrentNetwork?.CurrentGateway?.Region.City,
                            gatewayCountryCode: CurrentNetwork?.CurrentGateway?.Region.Code,
                            userPublicIp: _ipService.CachedPublicIp,
                            userPrivateIp: _ipService.PrivateIp
                        ),
                        token
                    );
                }
            }
            catch (OperationCanceledException) { }
            // A failed registration lets the next Connected report of this connection register again.
            catch (Exception) { _sessionRegisteredForCurrentConnection = false; }
            finally
            {
                _createSessionCts = null;
            }
        }

        /// <summary>
        /// Polls every 350 ms. Any exception, cancellation included, ends the wait silently, so
        /// callers cannot tell a timeout from a real Disconnected.
        /// </summary>
        public async Task WaitForDisconnectAsync(CancellationToken token)
        {
            try
            {
                while (State != ConnectionState.Disconnected)
                {
                    await Task.Delay(350, token);
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Storing the current network as pending makes the Disconnected handling dial the same
        /// network again. IsReconnecting is set before the teardown starts, so the drop is not
        /// treated as a failure.
        /// </summary>
        public void Reconnect(object sender = null)
        {
            lock (_pendingNetworkLock)
            {
                _pendingSelectedNetwork = CurrentNetwork;
            }
            IsReconnecting = true;
            InvokeDisconnectEvent(sender);
            Disconnect();
        }

        /// <summary>
        /// Returns the network itself when it has a non-exhausted gateway. Under Always-On it
        /// otherwise searches the quick-access networks and then all networks, skipping the same
        /// id, and assigns the hit to SelectedNetwork. Without Always-On it raises the disconnect
        /// event before returning null.
        /// </summary>
        private async Task<NetworkModel> EnsureNetworkIsAvailable(NetworkModel network)
        {
            if (network == null)
            {
                return null;
            }

            await EnsureGatewaysProbedAsync(network);
            LogGatewaysRTT(network);

            if (network.GetFastestGateway(_exhaustedGatewayIds) != null)
            {
                return network;
            }

            if (_configurationService.AlwaysOnVpn)
            {
                _ = _logger.LogInfoAsync("Always On is enabled. Looking for another network...");

                foreach (var nextNetwork in _networksService.QuickAccessNetworks)
                {
                    if (nextNetwork.Id == network.Id) continue;
                    await EnsureGatewaysProbedAsync(nextNetwork);
                    if (nextNetwork.GetFastestGateway(_exhaustedGatewayIds) != null)
                    {
                        return _networksService.SelectedNetwork = nextNetwork;
                    }
                }
                foreach (var nextNetwork in _networksService.Networks)
                {
                    if (nextNetwork.Id == network.Id) continue;
                    await EnsureGatewaysProbedAsync(nextNetwork);
                    if (nextNetwork.GetFastestGateway(_exhaustedGatewayIds) != null)
                    {
                        return _networksService.SelectedNetwork = nextNetwork;
                    }
                }
            }

            if (!_configurationService.AlwaysOnVpn)
            {
                InvokeDisconnectEvent();
            }

            return null;
        }

        private void LogGatewaysRTT(NetworkModel selectedNetwork)
        {
            var strBuilder = new System.Text.StringBuilder($"Selected network: {selectedNetwork.Name}. Gateways:");
            foreach (var gateway in selectedNetwork.Gateways)
            {
                strBuilder.Append($"\n{gateway?.Region.City},{gateway?.Region.Code} ({gateway.PublicIp}) - {gateway?.RoundtripTime?.ToString() ?? "null "}ms");
            }
            _ = _logger.LogInfoAsync(strBuilder.ToString());
        }

        // Restores cached RTTs and picks the fastest gateway; measures the gateways only when no cached
        // latency yields a candidate.
        private async Task EnsureGatewaysProbedAsync(NetworkModel network)
        {
            if (network == null)
                return;
            // Cached RTTs are restored first, so a freshly loaded network model can be ranked
            // without measuring; measuring happens only if that ranking finds nothing.
            PingProbeManager.RestoreCachedRtt(network);
            var selectedGateway = network.GetFastestGateway(_exhaustedGatewayIds);

            if (selectedGateway == null)
            {
                await _logger.LogInfoAsync(
                    $"Gateway selection: no cached latency in {network.Name} — measuring gateways now");
                await network.RefreshGatewaysRTT();
                var measured = network.GetFastestGateway(_exhaustedGatewayIds);
                if (measured != null)
                    await _logger.LogInfoAsync(
                        $"Gateway selection: chose {measured.PublicIp} ({measured.Region?.City}) — {measured.RoundtripTime}ms (fastest after measuring)");
                else
                    await _logger.LogInfoAsync(
                        $"Gateway selection: no usable gateway in {network.Name} (all unreachable or unmeasured)");
            }
            else
            {
                await _logger.LogInfoAsync(
                    $"Gateway selection: chose {selectedGateway.PublicIp} ({selectedGateway.Region?.City}) — {selectedGateway.RoundtripTime}ms (fastest cached latency)");
            }
        }

        /// <summary>
        /// priorState is captured before State changes, so HandleReceivedStateAsync can tell a
        /// failed dial (Connecting to Disconnected) from a drop (Connected to Disconnected).
        /// </summary>
        private void ClientStateChanged(object sender, VpnState state)
        {
            var priorState = State;
            var mapped = state.MapToConnectionState();

            // WireGuard Up is only reported once a peer handshake is confirmed.
            if (mapped == ConnectionState.Connected && sender is WireGuardClient && priorState != ConnectionState.Connected && !_wgHandshakeVerifyInProgress)
            {
                _ = VerifyWireGuardHandshakeThenReportAsync(priorState);
                return;
            }

            // After a handshake timeout, swallow the teardown's intermediate Disconnecting and report the
            // final Disconnected as a failed connect.
            if (_wgHandshakeTimedOut)
            {
                if (mapped == ConnectionState.Disconnecting)
                {
                    _ = _logger.LogInfoAsync($"[WG-HS] (teardown) swallowing intermediate Disconnecting");
                    return;
                }
                if (mapped == ConnectionState.Disconnected)
                {
                    _wgHandshakeTimedOut = false;
                    _ = _logger.LogInfoAsync($"[WG-HS] (teardown) reporting Disconnected with priorState=Connecting -> failure path");
                    State = ConnectionState.Disconnected;
                    _ = HandleReceivedStateAsync(ConnectionState.Disconnected, ConnectionState.Connecting);
                    return;
                }
            }

            State = mapped;
            _ = HandleReceivedStateAsync(State, priorState);
        }

        /// <summary>
        /// Polls the runtime config every 100 ms for up to 5000 ms, about fifty polls. It stops
        /// early if the attempt is cancelled or the state leaves Connecting/Connected. A confirmed
        /// handshake reports Connected with the original prior state.
        /// </summary>
        private async Task VerifyWireGuardHandshakeThenReportAsync(ConnectionState priorState)
        {
            _wgHandshakeVerifyInProgress = true;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            int attempt = 0;

            await _logger.LogInfoAsync("[WG-HS] ===== Local WireGuard tunnel up — verifying handshake before reporting Connected (timeout=5000ms, interval=100ms) =====");

            try
            {
                while (sw.ElapsedMilliseconds < 5000)
                {
                    if (_connectCts == null || _connectCts.IsCancellationRequested)
                    {
                        await _logger.LogInfoAsync($"[WG-HS] Aborted after {sw.ElapsedMilliseconds}ms — connect cancelled / disconnect requested");
                        return;
                    }
                    if (_state != ConnectionState.Connecting && _state != ConnectionState.Connected)
                    {
                        await _logger.LogInfoAsync($"[WG-HS] Aborted after {sw.ElapsedMilliseconds}ms — state changed to {_state} during handshake wait");
                        return;
                    }

                    attempt++;

                    bool confirmed = TryGetWireGuardLastHandshake(out var detail);
                    await _logger.LogInfoAsync($"[WG-HS] poll #{attempt} @ {sw.ElapsedMilliseconds}ms: {detail}");

                    if (confirmed)
                    {
                        await _logger.LogInfoAsync($"[WG-HS] Handshake CONFIRMED after {sw.ElapsedMilliseconds}ms ({attempt} polls) -> reporting Connected");
                        State = ConnectionState.Connected;
                        await HandleReceivedStateAsync(ConnectionState.Connected, priorState);
                        return;
                    }

                    await Task.Delay(100);
                }

                await _logger.LogErrorAsync($"[WG-HS] Handshake TIMED OUT after {sw.ElapsedMilliseconds}ms ({attempt} polls) — peer unreachable. Tearing down tunnel -> failed to connect");
                // The flag is set before the teardown so that ClientStateChanged turns the coming
                // Disconnecting and Disconnected into one failed connect. If Disconnect throws, no
                // such reports will come, so the failure is reported here instead.
                _wgHandshakeTimedOut = true;
                try
                {
                    WireguardClient.Disconnect();
                }
                catch (Exception ex)
                {
                    _wgHandshakeTimedOut = false;
                    await _logger.LogErrorAsync($"[WG-HS] Disconnect after timeout threw: {ex.GetFullMessage()}. Forcing Disconnected failure directly.");
                    State = ConnectionState.Disconnected;
                    await HandleReceivedStateAsync(ConnectionState.Disconnected, ConnectionState.Connecting);
                }
            }
            finally
            {
                _wgHandshakeVerifyInProgress = false;
            }
        }

        // Backstop for a tunnel that comes up locally but never handshakes. Ticks only while state is still
        // Connecting and bails while VerifyWireGuardHandshakeThenReportAsync runs so the two paths don't fight.
        private async Task EnforceWireGuardHandshakeDeadlineAsync(CancellationToken attempt)
        {
            DateTime? localUpAt = null;
            try
            {
                while (!attempt.IsCancellationRequested && _state == ConnectionState.Connecting)
                {
                    if (_wgHandshakeVerifyInProgress)
                    {
                        return;
                    }

                    if (TryGetWireGuardLastHandshake(out var detail))
                    {
                        return;
                    }

                    // Peers in the runtime config mean the local tunnel is up and only the peer has not handshaken yet.
                    if (!localUpAt.HasValue && detail.StartsWith("peers=", StringComparison.Ordinal))
                    {
                        localUpAt = DateTime.UtcNow;
                        await _logger.LogInfoAsync("[WG-HS] local WireGuard tunnel up — waiting for the peer handshake (timeout=5000ms)");
                    }

                    if (localUpAt.HasValue && DateTime.UtcNow - localUpAt.Value >= TimeSpan.FromMilliseconds(5000))
                    {
                        if (_wgHandshakeVerifyInProgress || attempt.IsCancellationRequested || _state != ConnectionState.Connecting)
                        {
                            return;
                        }
                        await _logger.LogErrorAsync("[WG-HS] Handshake TIMED OUT 5000ms after the local tunnel came up — peer unreachable. Tearing down tunnel -> failed to connect");
                        _wgHandshakeTimedOut = true;
                        try
                        {
                            WireguardClient.Disconnect();
                        }
                        catch (Exception disconnectEx)
                        {
                            _wgHandshakeTimedOut = false;
                            await _logger.LogErrorAsync($"[WG-HS] Disconnect after timeout threw: {disconnectEx.GetFullMessage()}. Forcing Disconnected failure directly.");
                            State = ConnectionState.Disconnected;
                            await HandleReceivedStateAsync(ConnectionState.Disconnected, ConnectionState.Connecting);
                        }
                        return;
                    }

                    await Task.Delay(100, attempt);
                }
            }
            catch (OperationCanceledException) { }
        }

        // A peer's LastHandshake is populated only after it completes the handshake with the remote endpoint.
        private bool TryGetWireGuardLastHandshake(out string detail)
        {
            try
            {
                var adapter = WireguardClient?.Adapter;
                if (adapter == null)
                {
                    detail = "adapter=null (not ready)";
                    return false;
                }
                var runtime = adapter.GetConfiguration();
                var peers = runtime?.Peers;
                if (peers == null || peers.Length == 0)
                {
                    detail = "no peers in runtime config";
                    return false;
                }
                var lastHandshake = DateTime.MinValue;
                foreach (var peer in peers)
                {
                    if (peer.LastHandshake > lastHandshake)
                    {
                        lastHandshake = peer.LastHandshake;
                    }
                }
                bool gotHandshake = lastHandshake > DateTime.UnixEpoch.AddSeconds(1);
                detail = $"peers={peers.Length} lastHandshake={lastHandshake:O} -> {(gotHandshake ? "HANDSHAKE" : "none yet")}";
                return gotHandshake;
            }
            catch (Exception ex)
            {
                detail = $"runtime-config read error: {ex.Message}";
                return false;
            }
        }

        private void ShowNoGatewaysError()
        {
            ShowErrorVpnConnection("TitleNoGateways", closable: true, message: "MessageNoGateways");
        }

        /// <summary>
        /// Title and message are resource keys looked up through NotificationText. The previous
        /// error notification's token is cancelled first, so only the newest error stays on screen.
        /// </summary>
        private void ShowErrorVpnConnection(string title, bool closable = false, string message = "Message1")
        {
            _networkAccessNotificationCts?.SafeCancel();
            _networkAccessNotificationCts = new CancellationTokenSource();

            ServiceLocator.GetNotificationService().SendNotification(new NotificationContext()
            {
                ColoredTitle = NotificationText.GetText(title),
                Message = NotificationText.GetText(message),
                Type = NotificationType.Error,
                CancellationToken = _networkAccessNotificationCts.Token,
                Closable = closable
            });
        }

        /// <summary>
        /// Adds a fixed second per tick instead of measuring wall-clock time.
        /// </summary>
        private void OnTimerElapsed(object sender, EventArgs e)
        {
            _elapsedTime = _elapsedTime.Add(TimeSpan.FromSeconds(1));
            OnPropertyChanged(nameof(ConnectedTime));
        }

        private void OnNetworkDisconnectRequested(object sender, EventArgs e)
        {
            InvokeDisconnectEvent(_networksService);
            Disconnect();
        }

        /// <summary>
        /// When the suppression flag is set, one notification is consumed and reset. If nothing is
        /// connected, the selection is dialed at once. If a different network is selected while
        /// connected, the tunnel is torn down as a reconnect (no sender, not user-initiated), and
        /// the Disconnected handling then dials the pending network.
        /// </summary>
        public void OnSelectedNetworkChanged(object sender, NetworkModel selectedNetwork)
        {
            if (_suppressNetworkChangeReconnect)
            {
                _suppressNetworkChangeReconnect = false;
                return;
            }

            lock (_pendingNetworkLock)
            {
                _pendingSelectedNetwork = selectedNetwork;
            }

            if (State == ConnectionState.Disconnected)
            {
                NetworkModel networkToConnect;
                lock (_pendingNetworkLock)
                {
                    networkToConnect = _pendingSelectedNetwork;
                    _pendingSelectedNetwork = null;
                }

                if (networkToConnect != null)
                {
                    _networksService.SelectedNetwork = networkToConnect;
                    _ = Task.Run(() => ConnectAsync(true));
                }
                return;
            }

            if (CurrentNetwork?.Id != selectedNetwork?.Id)
            {
                IsReconnecting = true;
                InvokeDisconnectEvent();
                if (State.IsActive())
                {
                    Disconnect();
                }
            }
        }

        /// <summary>
        /// Acts only on edges; a repeated report for the same direction returns early. Going
        /// offline halts the health checker and pins the gateway of a live session. Coming online
        /// resumes the checker when the tunnel survived, and otherwise reconnects straight to the
        /// pinned gateway, as long as its network still lists it.
        /// </summary>
        private async void OnInternetConnectionStateChanged(object sender, bool hasInternet)
        {
            if (!hasInternet)
            {
                if (_isInternetDown)
                {
                    return;
                }
                _isInternetDown = true;
                _healthCheckCts?.Cancel();
                bool hasLiveSession = (State == ConnectionState.Connected || State == ConnectionState.Connecting) && !_userInitiatedDisconnect;
                var gatewayId = CurrentNetwork?.CurrentGateway?.Id;
                if (hasLiveSession && CurrentNetwork != null && !string.IsNullOrEmpty(gatewayId))
                {
                    _offlinePin = (CurrentNetwork.Id, gatewayId);
                    await _logger.LogInfoAsync($"[NET] internet went away while on {CurrentNetwork.Name} via {CurrentNetwork.CurrentGateway?.PublicIp} — health checker halted, that gateway pinned, no failover until the link is back");
                }
                else
                {
                    _offlinePin = null;
                    await _logger.LogInfoAsync($"[NET] internet went away with no live session (State={State}) — nothing to pin");
                }
                return;
            }

            if (!_isInternetDown)
            {
                return;
            }
            _isInternetDown = false;

            // A surviving tunnel keeps its gateway, so the pin is dropped and the checker restarts
            // on the remembered probe address.
            if (State == ConnectionState.Connected)
            {
                _offlinePin = null;
                await _logger.LogInfoAsync("[NET] internet is back and the tunnel survived — resuming the health checker on the same gateway");
                _ = StartHealthCheckAsync(_healthCheckPrivateIp ?? string.Empty);
                return;
            }

            var pin = _offlinePin;
            _offlinePin = null;
            if (!pin.HasValue)
            {
                return;
            }

            var pinnedNetwork = _networksService.QuickAccessNetworks.FirstOrDefault(n => n.Id == pin.Value.networkId)
                                ?? _networksService.Networks.FirstOrDefault(n => n.Id == pin.Value.networkId);
            if (pinnedNetwork == null || !(pinnedNetwork.Gateways?.Any(g => g?.Id == pin.Value.gatewayId) ?? false))
            {
                await _logger.LogInfoAsync("[NET] internet is back but the pinned gateway is gone from the network list — falling back to normal selection");
                return;
            }

            await _logger.LogInfoAsync($"[NET] internet is back — reconnecting to the same gateway in {pinnedNetwork.Name} (Always-On={_configurationService.AlwaysOnVpn})");
            // The pin is consumed by the next ConnectAsync, which dials that gateway instead of
            // re-ranking. If the state is still Connecting for the same network inside the attempt
            // window, that ConnectAsync is ignored instead.
            _pinnedGatewayId = pin.Value.gatewayId;
            ClearGatewayCycleState();
            _networksService.SelectedNetwork = pinnedNetwork;
            _ = ConnectAsync(true);
        }

        /// <summary>
        /// Example: a path change at time t forgives misses until t + 20 s; a later change moves
        /// the end of the window further out.
        /// </summary>
        private void OnNetworkPathChanged(object sender, EventArgs e)
        {
            _healthGraceUntil = DateTime.UtcNow.AddSeconds(HealthGracePeriodSeconds);
            _ = _logger.LogInfoAsync($"[HEALTH] network path changed — suppressing gateway misses for {HealthGracePeriodSeconds}s");
        }

        /// <summary>
        /// Only a change to the active network matters. A private-DNS change for a different region
        /// than the session's gateway (RegionId, else Region.Id, compared case-insensitively) is
        /// ignored. When the session region is unknown, the tunnel is always rebuilt.
        /// </summary>
        private async void OnVpnConfigChanged(object sender, VpnConfigEventData eventType)
        {
            if (!Guid.TryParse(eventType.NetworkId, out var networkId))
            {
                return;
            }
            if (networkId == CurrentNetwork?.Id && State.IsActive())
            {
                if (eventType is PrivateDnsEventData privateDns && !string.IsNullOrEmpty(privateDns.RegionId))
                {
                    var sessionRegionId = CurrentNetwork?.CurrentGateway?.RegionId;
                    if (string.IsNullOrEmpty(sessionRegionId))
                    {
                        sessionRegionId = CurrentNetwork?.CurrentGateway?.Region?.Id;
                    }
                    if (!string.IsNullOrEmpty(sessionRegionId) && !string.Equals(sessionRegionId, privateDns.RegionId, StringComparison.OrdinalIgnoreCase))
                    {
                        _ = _logger.LogInfoAsync($"[DIAG-VPN] OnVpnConfigChanged: private DNS changed for region {privateDns.RegionId} of " +
                            $"network {CurrentNetwork?.Name} but this session rides region {sessionRegionId} — model refreshed, no reconnect.");
                        return;
                    }
                }
                await ReconnectForConfigChangeAsync("OnVpnConfigChanged");
            }
        }

        /// <summary>
        /// A firewall toggle only refreshes the network models; the tunnel is left up, and a failed
        /// refresh is just logged.
        /// </summary>
        private async void OnFirewallSocketEvent(object sender, SocketFirewallEventArgs e)
        {
            if (Guid.TryParse(e.NetworkId, out var networkId) && networkId == CurrentNetwork?.Id && State.IsActive())
            {
                _ = _logger.LogInfoAsync($"[DIAG-VPN] OnFirewallSocketEvent: firewall toggled for network {CurrentNetwork?.Name} — refreshing /networks/me WITHOUT touching the tunnel (no reconnect).");
                try
                {
                    await _networksService.RefreshAllNetworksAsync();
                }
                catch (Exception ex)
                {
                    _ = _logger.LogErrorAsync($"[DIAG-VPN] OnFirewallSocketEvent refresh failed: {ex.GetFullMessage()}");
                }
            }
        }

        /// <summary>
        /// The order matters: the target id is saved first, the tunnel is torn down as a reconnect
        /// (waiting at most 5 s), the networks are refreshed while it is down, and the target is
        /// re-selected by id from the refreshed lists before a new cycle starts. If the id is gone
        /// from both lists, the current selection is dialed instead.
        /// </summary>
        private async Task ReconnectForConfigChangeAsync(string trigger)
        {
            var targetId = CurrentNetwork?.Id;
            await _logger.LogInfoAsync($"[DIAG-VPN] {trigger}: rebuilding tunnel for network {CurrentNetwork?.Name ?? "<null>"} — disconnect → /networks/me → connect.");
            IsReconnecting = true;
            InvokeDisconnectEvent();
            _disconnectCompletionSource = new TaskCompletionSource<bool>();
            Disconnect();
            await Task.WhenAny(_disconnectCompletionSource.Task, Task.Delay(TimeSpan.FromSeconds(5)));
            await RefreshNetworksAfterDisconnectAsync(trigger);

            var targetNetwork = targetId.HasValue
                ? _networksService.QuickAccessNetworks.FirstOrDefault(n => n.Id == targetId)
                  ?? _networksService.Networks.FirstOrDefault(n => n.Id == targetId)
                : null;
            if (targetNetwork != null)
            {
                _networksService.SelectedNetwork = targetNetwork;
            }
            await ConnectAsync(true);
        }

        /// <summary>
        /// The refresh gets a bounded wait. On timeout it keeps running unobserved, and the connect
        /// that follows uses whatever config is already loaded. Failures are only logged.
        /// </summary>
        private async Task RefreshNetworksAfterDisconnectAsync(string trigger)
        {
            const int refreshTimeoutSeconds = ApplicationConstants.ConfigChangeRefreshTimeoutSeconds;
            try
            {
                var refresh = _networksService.RefreshAllNetworksAsync();
                if (await Task.WhenAny(refresh, Task.Delay(TimeSpan.FromSeconds(refreshTimeoutSeconds))) != refresh)
                {
                    await _logger.LogErrorAsync($"[DIAG-VPN] {trigger}: /networks/me did not complete within {refreshTimeoutSeconds}s with the tunnel down — connecting with the config we already have (new DNS / split values may be stale).");
                    return;
                }
                if (refresh.IsFaulted)
                {
                    await _logger.LogErrorAsync($"[DIAG-VPN] {trigger}: /networks/me failed: {refresh.Exception.GetFullMessage()}");
                    return;
                }
                await _logger.LogInfoAsync($"[DIAG-VPN] {trigger}: /networks/me refreshed with tunnel down — connecting with the new config.");
            }
            catch (Exception ex)
            {
                await _logger.LogErrorAsync($"[DIAG-VPN] {trigger}: /networks/me failed: {ex.GetFullMessage()}");
            }
        }

        /// <summary>
        /// Compared against the protocol of the last dial. An inactive tunnel is left alone, since
        /// the next ConnectAsync reads the configured protocol anyway.
        /// </summary>
        private void OnProtocolChanged(object sender, VpnProtocol protocol)
        {
            if (VpnProtocol == protocol)
            {
                return;
            }
            if (State.IsActive())
            {
                Reconnect(sender);
            }
        }

        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Resetting to zero and notifying before starting makes the display show 00:00:00 at once,
        /// instead of keeping the previous connection's time.
        /// </summary>
        private void RestartTimer()
        {
            if (_timer.IsEnabled)
            {
                _timer.Stop();
            }
            _elapsedTime = TimeSpan.Zero;
            OnPropertyChanged(nameof(ConnectedTime));
            _timer.Start();
        }

        /// <summary>
        /// Revocations are handled one at a time, and they are ignored unless a tunnel is active.
        /// Network ids are matched as Guid.ToString strings, while gateway ids are parsed as Guids,
        /// so their case or format need not match.
        /// </summary>
        private async void OnRemovedNetworkSocketEvent(SocketNetworkEvent eventType)
        {
            await _revocationSemaphore.WaitAsync();
            try
            {
                if (!State.IsActive())
                {
                    return;
                }

                if (eventType is RemoveNetworkAccessEvent revokeNetwork)
                {
                    if (revokeNetwork.RemovedNetworksIds.Contains(CurrentNetwork?.Id.ToString()))
                    {
                        await OnGrantedNetworkRemovedEventAsync();
                    }
                }
                else if (eventType is RemoveGatewayAccessEvent revokeGateway)
                {
                    var currentGatewayId = CurrentNetwork?.CurrentGateway?.Id;
                    if (currentGatewayId != null
                        && Guid.TryParse(currentGatewayId, out var currentGuid)
                        && revokeGateway.RemovedGatewayIds.Any(rid => Guid.TryParse(rid, out var removedGuid) && removedGuid == currentGuid))
                    {
                        await _logger.LogInfoAsync($"Current gateway {currentGatewayId} access revoked. Cycling.");
                        _healthCheckCts?.Cancel();
                        await HandleGatewayExhaustedAsync(gatewayRevokedBySocket: true);
                    }
                }
            }
            finally
            {
                _revocationSemaphore.Release();
            }
        }

        /// <summary>
        /// The new object() sender makes the teardown user-initiated, so its Disconnected report
        /// does not start gateway cycling. Afterwards the first remaining network becomes current,
        /// and a new cycle starts only under Always-On and when the current router is not trusted.
        /// </summary>
        private async Task OnGrantedNetworkRemovedEventAsync()
        {
            InvokeDisconnectEvent(new object());
            Disconnect();
            // Cleared before the wait, so the teardown is not attributed to the revoked network.
            CurrentNetwork = null;
            _ = _logger.LogErrorAsync("Socket event received. Showing TitleRemovedNetworkAccess notification.");
            ShowErrorVpnConnection("TitleRemovedNetworkAccess", closable: true, message: "Message1");
            // Awaited, not blocked on, and bounded at 5 s like the other teardowns, so a teardown
            // that never reports Disconnected does not hold the revocation semaphore for good.
            using var wait = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            await WaitForDisconnectAsync(wait.Token);
            CurrentNetwork = _networksService.QuickAccessNetworks.FirstOrDefault() ?? _networksService.Networks.FirstOrDefault();
            _networksService.UpdateLastNetworksCallback(CurrentNetwork);
            if (_configurationService.AlwaysOnVpn && !IsCurrentRouterTrusted(_configurationService))
            {
                if (HasAnyAccessibleNetwork())
                {
                    _ = ConnectAsync(true);
                }
                else
                {
                    EnterNoNetworkAccessState("socket: last network revoked");
                }
            }
        }

        private async Task UpdateDeviceInfoAsync(string status)
        {
            var signInContext = await _authService.GetSignInContextAsync();
            if (signInContext == null)
                return;

            await DeviceRepository.SendDeviceStatusAsync(signInContext, status);
        }

        /// <summary>
        /// The connect decision is taken before the refresh: it reconnects only if nothing was
        /// current and Always-On was on, and the current router is not trusted.
        /// </summary>
        private async Task OnNetworkAccessGrantedAsync()
        {
            bool connectAfterInit = CurrentNetwork == null && _configurationService.AlwaysOnVpn;
            await _networksService.RefreshAllNetworksAsync(false);
            if (connectAfterInit && !IsCurrentRouterTrusted(_configurationService))
            {
                _ = ConnectAsync();
            }
        }

        /// <summary>
        /// True only when the trusted-routers option is on, the current gateway's MAC address is
        /// found, and a listed entry with Value true matches it exactly; the comparison is
        /// case-sensitive.
        /// </summary>
        internal static bool IsCurrentRouterTrusted(IConfigurationService configurationService)
        {
            if (!configurationService.TrustedRouters) 
                return false;

            var macGateway = NetworkInterfaceUtility.GetGatewayMacAddress(NetworkInterfaceUtility.GetCurrentNetworkInterface());
            if (string.IsNullOrEmpty(macGateway))
                return false;

            var listMacTrusted = configurationService.UserConfig?.MacAddresses;
            if (listMacTrusted == null) 
                return false;

            return listMacTrusted.Any(a => a.Value && a.MacAddress.Equals(macGateway));
        }

        /// <summary>
        /// Acts on each state report from the clients or the verifier. Connecting ends the
        /// reconnect flag, Disconnecting stops the timer, Connected sets up the live connection
        /// once, and Disconnected decides between a pending switch, failure cycling and a quiet
        /// end.
        /// </summary>
        private async Task HandleReceivedStateAsync(ConnectionState state, ConnectionState priorState = ConnectionState.Disconnected)
        {
            _ = _logger.LogInfoAsync($"Received VPN state {state}");

            // Health check only runs while the tunnel is actually up.
            if (state != ConnectionState.Connected)
            {
                _healthCheckCts?.Cancel();
            }

            if (state == ConnectionState.Connecting)
            {
                // The reconnect flow counts as finished once a client reports Connecting, so later
                // drops are treated as failures again.
                IsReconnecting = false;
                _networkAccessNotificationCts?.SafeCancel();
                return;
            }

            if (state == ConnectionState.Disconnecting)
            {
                _healthCheckCts?.Cancel();
                _timer.Stop();
                _ipService.RefreshPrivateIp(string.Empty);
                return;
            }

            // Once the connection is registered, a repeated Connected report is ignored entirely,
            // so timer, toast and health checker are not restarted.
            if (state == ConnectionState.Connected && _sessionRegisteredForCurrentConnection)
            {
                return;
            }

            // Dedup the toast against the last state we toasted.
            if (_configurationService.Notifications)
            {
                bool shouldToast = false;
                lock (_toastLock)
                {
                    if (_lastToastedState != state)
                    {
                        _lastToastedState = state;
                        shouldToast = true;
                    }
                }
                if (shouldToast)
                {
                    ToastNotificationUtility.SendToastNotification(state);
                }
            }

            switch (state)
            {
                case ConnectionState.Connected:
                    _inFlightConnect = null;
                    _supersededDialTeardown = false;
                    CloseReconnectingBanner();
                    _resurrectionRetriedGatewayIds.Clear();
                    RestartTimer();

                    _ipService.RefreshPublicIp(CurrentNetwork?.CurrentGateway?.PublicIp);

                    // WireGuard's private IP was already set from its prepared config; for OpenVPN
                    // it is refreshed here with null.
                    if (VpnProtocol == VpnProtocol.OpenVpn)
                    {
                        _ipService.RefreshPrivateIp(null);
                    }

                    // Sends "CONNECTED", the state name in upper case.
                    await UpdateDeviceInfoAsync(state.ToString().ToUpperInvariant());

                    // Register the session once per genuine connection; the flag is reset at every connect attempt.
                    if (!_sessionRegisteredForCurrentConnection)
                    {
                        _sessionRegisteredForCurrentConnection = true;
                        await CreateActiveSessionAsync();
                    }

                    // Gateway health checker: starts on the guessed <network>.1 private IP and switches to the
                    // gateway's real private IP once the backend reports it.
                    {
                        var guessedIp = GatewayPrivateIpFromUserIp(_ipService.PrivateIp);
                        _ = SwitchHealthCheckToBackendPrivateIpAsync(CurrentNetwork, VpnProtocol, guessedIp);
                        _ = ProbeRouteGuard.InstallAsync(_networkMonitoringService.ProbeHosts, m => _logger.LogInfoAsync(m));
                        _ = StartHealthCheckAsync(guessedIp);
                    }

                    // Runs in the background; it re-measures every known gateway now that the
                    // tunnel is up.
                    _ = PingProbeManager.ProbeAllGatewaysAsync(_networksService.QuickAccessNetworks.Concat(_networksService.Networks));
                    break;
                case ConnectionState.Disconnected:
                    _inFlightConnect = null;
                    // Read and cleared together, so the superseded mark applies to this one
                    // teardown only.
                    bool supersededTeardown = _supersededDialTeardown;
                    _supersededDialTeardown = false;
                    _timer.Stop();
                    _elapsedTime = TimeSpan.Zero;
                    _healthCheckCts?.Cancel();
                    _ = ProbeRouteGuard.RemoveAllAsync(m => _logger.LogInfoAsync(m));
                    await _logger.LogInfoAsync($"Received Disconnected, taking actions.");
                    NetworkModel networkToConnect;
                    lock (_pendingNetworkLock)
                    {
                        networkToConnect = _pendingSelectedNetwork;
                        _pendingSelectedNetwork = null;
                    }

                    // A pending network wins over every other outcome: the drop was a planned
                    // switch, so the waiter is released and the new network is dialed.
                    if (networkToConnect != null)
                    {
                        await _logger.LogInfoAsync($"Selected network changed, attempting to connect.");
                        _networksService.SelectedNetwork = networkToConnect;
                        _disconnectCompletionSource?.TrySetResult(true);
                        _ = ConnectAsync();
                    }
                    else if (priorState != ConnectionState.Disconnected && !IsReconnecting && !_userInitiatedDisconnect)
                    {
                        _disconnectCompletionSource?.TrySetResult(true);
                        if (supersededTeardown)
                        {
                            await _logger.LogInfoAsync($"That teardown was our own cancellation (superseding connect), not a gateway failure — not blaming the gateway.");
                            break;
                        }
                        if (priorState == ConnectionState.Connecting && !_configurationService.AlwaysOnVpn)
                        {
                            await _logger.LogInfoAsync($"Tunnel establishment failed (Connecting → Disconnected, Always-On=off). Showing TitleConnectionFailed.");
                            ShowErrorVpnConnection("TitleConnectionFailed", closable: true, message: "MessageConnectionFailed");
                            InvokeDisconnectEvent(new object());
                            _autoReconnectHalted = true;
                            ClearGatewayCycleState();
                            break;
                        }
                        if (_isInternetDown)
                        {
                            await _logger.LogInfoAsync("Tunnel dropped while this machine has no internet — not blaming the gateway, will return to it when the link is back.");
                            break;
                        }
                        await _logger.LogInfoAsync($"Tunnel dropped unexpectedly. Cycling (wasFailure).");
                        await HandleGatewayExhaustedAsync();
                    }
                    else
                    {
                        await UpdateDeviceInfoAsync("ONLINE");
                        _disconnectCompletionSource?.TrySetResult(true);
                        _userInitiatedDisconnect = false;
                    }
                    break;
            }
        }

        // Refine the health checker's probe IP to the gateway's real private IP from the backend, if it
        // differs from the guessed <network>.1, and restart the probe loop on the backend IP.
        private async Task SwitchHealthCheckToBackendPrivateIpAsync(NetworkModel network, VpnProtocol protocol, string guessedIp)
        {
            var gatewayId = network?.CurrentGateway?.Id;
            if (network == null || string.IsNullOrEmpty(gatewayId))
            {
                return;
            }
            try
            {
                var signInContext = await _authService.GetSignInContextAsync();
                if (signInContext == null)
                {
                    return;
                }
                string vpnProtocol = protocol == VpnProtocol.OpenVpn ? "openvpn" : "wireguard";
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                string backendIp = await NetworkRepository.GetGatewayPrivateIpAsync(
                    signInContext, network.Id.ToString(), gatewayId, vpnProtocol, timeout.Token);
                if (State != ConnectionState.Connected || CurrentNetwork?.CurrentGateway?.Id != gatewayId)
                {
                    return;
                }
                if (string.IsNullOrEmpty(backendIp))
                {
                    await _logger.LogInfoAsync($"VPN: failed to fetch gateway private IP from backend — keeping {guessedIp ?? "<none>"}");
                    return;
                }
                await _logger.LogInfoAsync($"VPN: gateway private IP from backend = {backendIp}" +
                    (backendIp == guessedIp ? " (same as the local guess)" : $" (local guess was {guessedIp ?? "<none>"})"));
                if (backendIp != guessedIp)
                {
                    _ = StartHealthCheckAsync(backendIp);
                }
            }
            catch (Exception ex)
            {
                await _logger.LogInfoAsync($"VPN: failed to fetch gateway private IP from backend: {ex.Message} — keeping {guessedIp ?? "<none>"}");
            }
        }

        // The tunnel-side guess: "<network>.1" of the assigned address.
        private static string GatewayPrivateIpFromUserIp(string userIp)
        {
            if (string.IsNullOrWhiteSpace(userIp))
            {
                return null;
            }
            var parts = userIp.Split('/')[0].Split('.');
            if (parts.Length != 4)
            {
                return null;
            }
            parts[3] = "1";
            return string.Join('.', parts);
        }

        private static int HealthFlowIntervalSeconds(HealthFlow flow) =>
            flow == HealthFlow.Working ? HealthWorkingIntervalSeconds : HealthRetryIntervalSeconds;

        // Probes the connected gateway's private IP. A gateway is declared dead only after
        // HealthFailuresBeforeDeath consecutive misses and a failed confirmation probe; misses while this
        // machine is offline halt the checker, misses inside the grace window are forgiven.
        private async Task StartHealthCheckAsync(string privateIp)
        {
            // The old loop is cancelled even when this call then returns early for an empty
            // address or no internet, so those calls also stop a running checker.
            _healthCheckCts?.Cancel();
            _healthCheckCts = new CancellationTokenSource();
            var attempt = _healthCheckCts.Token;
            if (string.IsNullOrEmpty(privateIp))
            {
                await _logger.LogInfoAsync("[HEALTH] Skipped — gateway has no private IP yet");
                return;
            }
            // Saved before the offline check, so the online edge can restart the checker on this
            // address.
            _healthCheckPrivateIp = privateIp;
            if (_isInternetDown)
            {
                await _logger.LogInfoAsync("[HEALTH] not starting — this machine has no internet; will start when it returns");
                return;
            }

            HealthFlow flow = HealthFlow.First;
            int consecutiveMisses = 0;
            bool internetSuppressedMiss = false;
            await _logger.LogInfoAsync($"[HEALTH] ===== Gateway health checker started (probe {privateIp}:9090/probe; working={HealthWorkingIntervalSeconds}s, retry={HealthRetryIntervalSeconds}s x{HealthFailuresBeforeDeath} -> confirm after {HealthConfirmationDelaySeconds}s -> dead) =====");
            try
            {
                while (!attempt.IsCancellationRequested)
                {
                    int delaySeconds = HealthFlowIntervalSeconds(flow);
                    await Task.Delay(TimeSpan.FromSeconds(delaySeconds), attempt);
                    if (attempt.IsCancellationRequested)
                    {
                        return;
                    }
                    // Captured before the probe, so a gateway or network switch during the probe
                    // is noticed and ends this loop instead of blaming the new gateway.
                    var probedGatewayId = CurrentNetwork?.CurrentGateway?.Id;
                    var probedNetworkId = CurrentNetwork?.Id;
                    bool alive = await privateIp.IsAliveAsync(1);
                    if (attempt.IsCancellationRequested) return;
                    await _logger.LogInfoAsync($"[HEALTH] probe (flow={flow}, interval={delaySeconds}s) -> {(alive ? "ALIVE" : "MISS")}");
                    if (alive)
                    {
                        flow = HealthFlow.Working;
                        consecutiveMisses = 0;
                        internetSuppressedMiss = false;
                        continue;
                    }
                    if (CurrentNetwork?.CurrentGateway?.Id != probedGatewayId || CurrentNetwork?.Id != probedNetworkId)
                    {
                        await _logger.LogInfoAsync("[HEALTH] gateway/network changed during probe — stopping this checker");
                        return;
                    }
                    // A miss with no internet says nothing about the gateway: halt; the online edge restarts the checker.
                    if (!await _networkMonitoringService.CheckInternetConnectionAsync(true))
                    {
                        if (!internetSuppressedMiss)
                        {
                            await _logger.LogInfoAsync($"[HEALTH] MISS suppressed — this machine has no internet, so nothing can be concluded about the gateway. Halting; will restart when the link returns.");
                            internetSuppressedMiss = true;
                        }
                        return;
                    }
                    // A miss inside the grace window is not counted and the cadence returns to the
                    // working interval. One flag makes both kinds of suppressed miss log only once
                    // until a probe succeeds.
                    if (DateTime.UtcNow < _healthGraceUntil)
                    {
                        if (!internetSuppressedMiss)
                        {
                            await _logger.LogInfoAsync("[HEALTH] MISS suppressed — the network path changed or this machine just woke up");
                            internetSuppressedMiss = true;
                        }
                        flow = HealthFlow.Working;
                        continue;
                    }

                    consecutiveMisses++;
                    await _logger.LogInfoAsync($"[HEALTH] connected gateway did not respond ({consecutiveMisses} of {HealthFailuresBeforeDeath})");
                    if (consecutiveMisses < HealthFailuresBeforeDeath)
                    {
                        // Dropping back to First switches to the 1-second retry cadence until the
                        // fifth consecutive miss.
                        flow = HealthFlow.First;
                        continue;
                    }

                    // Probe the same gateway once more after a settle before declaring it dead.
                    await _logger.LogInfoAsync($"[HEALTH] {HealthFailuresBeforeDeath} missed probes — re-checking the same gateway in {HealthConfirmationDelaySeconds}s before giving up on it");
                    await Task.Delay(TimeSpan.FromSeconds(HealthConfirmationDelaySeconds), attempt);
                    if (attempt.IsCancellationRequested) return;
                    if (CurrentNetwork?.CurrentGateway?.Id != probedGatewayId || CurrentNetwork?.Id != probedNetworkId)
                    {
                        await _logger.LogInfoAsync("[HEALTH] gateway/network changed before the confirmation probe — stopping this checker");
                        return;
                    }
                    if (await privateIp.IsAliveAsync(1))
                    {
                        await _logger.LogInfoAsync("[HEALTH] confirmation probe ALIVE — gateway is fine, back to normal cadence");
                        flow = HealthFlow.Working;
                        consecutiveMisses = 0;
                        internetSuppressedMiss = false;
                        continue;
                    }

                    // Truly down: mark it dead, drop the tunnel and cycle to the next gateway / network.
                    await _logger.LogErrorAsync($"[HEALTH] Gateway {probedGatewayId} still silent on the confirmation probe — treating it as unreachable -> markAsDied + cycle");
                    // HandleGatewayExhaustedAsync takes the gateway to mark dead from
                    // CurrentNetwork, which was checked above to be the gateway probed here.
                    await HandleGatewayExhaustedAsync();
                    return;
                }
            }
            catch (OperationCanceledException)
            {
                await _logger.LogInfoAsync("[HEALTH] cancelled");
            }
        }

        /// <summary>
        /// Clears both the exhausted set and the resurrection-retry set.
        /// </summary>
        private void ClearGatewayCycleState()
        {
            _exhaustedGatewayIds.Clear();
            _resurrectionRetriedGatewayIds.Clear();
        }

        // gatewayRevokedBySocket: true when the cycle-out was triggered by a revocation of the current
        // gateway's access; it selects the notification shown when nothing is left to try.
        private async Task HandleGatewayExhaustedAsync(bool gatewayRevokedBySocket = false)
        {
            // Setting the flag before the teardown makes that teardown's Disconnected report take
            // the quiet path, so the failure is not handled a second time.
            IsReconnecting = true;

            var currentGatewayId = CurrentNetwork?.CurrentGateway?.Id;
            if (currentGatewayId != null)
            {
                _exhaustedGatewayIds.Add(currentGatewayId);
                PingProbeManager.MarkAsDied(currentGatewayId);
            }

            // The completion source is created before Disconnect, so even an immediate
            // Disconnected completes it. Because the wait is bounded at 5 s, a teardown that never
            // reports still lets the cycle go on.
            _disconnectCompletionSource = new TaskCompletionSource<bool>();

            Disconnect();

            await Task.WhenAny(_disconnectCompletionSource.Task, Task.Delay(TimeSpan.FromSeconds(5)));

            // Disconnect cancelled the previous token, so a fresh one is needed for this cycle's
            // 10-second wait in TryNextOrFinishCycleAsync to be cancellable again.
            _connectCts = new CancellationTokenSource();

            await TryNextOrFinishCycleAsync(gatewayRevokedBySocket);
        }

        private async Task TryNextOrFinishCycleAsync(bool gatewayRevokedBySocket = false)
        {
            // The network model is looked up again by id, because refreshed lists may hold new
            // objects; the old model is kept if the id is gone from both lists.
            if (CurrentNetwork != null)
            {
                CurrentNetwork = _networksService.QuickAccessNetworks.FirstOrDefault(n => n.Id == CurrentNetwork.Id)
                             ?? _networksService.Networks.FirstOrDefault(n => n.Id == CurrentNetwork.Id)
                             ?? CurrentNetwork;
            }
            if (CurrentNetwork != null)
            {
                await EnsureGatewaysProbedAsync(CurrentNetwork);
            }

            var gateway = CurrentNetwork?.GetFastestGateway(_exhaustedGatewayIds);

            if (gateway != null)
            {
                await _logger.LogInfoAsync($"Trying next gateway in network {CurrentNetwork?.Name}: {gateway.Id}");
                // isNewCycle false keeps the exhausted set, so the next dial skips the gateways
                // already tried.
                _ = ConnectAsync(isNewCycle: false);
                return;
            }

            // Resurrection retry: give an exhausted gateway that is still ready ONE more attempt before
            // declaring the network exhausted.
            var resurrectable = CurrentNetwork?.Gateways?.FirstOrDefault(g => g != null
                && _exhaustedGatewayIds.Contains(g.Id)
                && !_resurrectionRetriedGatewayIds.Contains(g.Id)
                && g.IsReady());
            if (resurrectable != null)
            {
                _resurrectionRetriedGatewayIds.Add(resurrectable.Id);
                _exhaustedGatewayIds.Remove(resurrectable.Id);
                await _logger.LogInfoAsync($"Gateway {resurrectable.Id} answered its probe again after the health-check failure ({resurrectable.RoundtripTime}ms) — the host is alive, only the tunnel session died. Retrying it once before declaring {CurrentNetwork?.Name} exhausted.");
                _ = ConnectAsync(isNewCycle: false);
                return;
            }

            await _logger.LogInfoAsync($"All gateways in network {CurrentNetwork?.Name} are exhausted.");

            _ = _logger.LogInfoAsync($"[DIAG-VPN] TryNextOrFinishCycleAsync AlwaysOn-check | " +
                $"cfg.AlwaysOnVpn={_configurationService.AlwaysOnVpn} " +
                $"cfg.UserConfig.AlwaysOnVPN=[HasInPlan={_configurationService.UserConfig?.AlwaysOnVPN?.HasInPlan},CanUserChange={_configurationService.UserConfig?.AlwaysOnVPN?.CanUserChange},Value={_configurationService.UserConfig?.AlwaysOnVPN?.Value}] " +
                $"CurrentNetwork={CurrentNetwork?.Name ?? "<null>"} " +
                $"_exhausted=[{string.Join(",", _exhaustedGatewayIds)}] " +
                $"gateways=[{string.Join(",", (CurrentNetwork?.Gateways ?? new ObservableCollection<Gateway>()).Select(g => $"{g.Id}:RTT={g.RoundtripTime}"))}] " +
                $"_autoReconnectHalted={_autoReconnectHalted} _userInitiatedDisconnect={_userInitiatedDisconnect}");

            // Without Always-On, the cycle ends here: pending switches are dropped, auto-reconnect
            // is halted, and the notification depends on whether a revocation or tunnel failures
            // caused the exhaustion.
            if (!_configurationService.AlwaysOnVpn)
            {
                // Always-On is off and no gateway is left to try: end the cycle and halt auto-reconnect.
                IsReconnecting = false;
                lock (_pendingNetworkLock)
                {
                    _pendingSelectedNetwork = null;
                }
                _autoReconnectHalted = true;
                _ = _logger.LogInfoAsync($"[DIAG-VPN] TryNextOrFinishCycleAsync: _autoReconnectHalted := true (terminal cycle-exhaust)");

                // Pick the notification title from the source of the cycle-out so the user knows
                // whether retrying can help.
                if (gatewayRevokedBySocket)
                {
                    await _logger.LogErrorAsync($"Always-On is disabled. Backend revoked the last gateway via socket. Showing TitleNoGateways.");
                    ShowNoGatewaysError();
                }
                else
                {
                    await _logger.LogErrorAsync($"Always-On is disabled. All gateways exhausted via tunnel failures. Showing TitleConnectionFailed.");
                    ShowErrorVpnConnection("TitleConnectionFailed", closable: true, message: "MessageConnectionFailed");
                }

                InvokeDisconnectEvent(new object());
                // The setter ignores unchanged values, so when the state is already Disconnected
                // the event is raised directly to still signal the end of the cycle.
                if (_state != ConnectionState.Disconnected)
                {
                    State = ConnectionState.Disconnected;
                }
                else
                {
                    ConnectionStateChanged?.Invoke(this, ConnectionState.Disconnected);
                }
                ClearGatewayCycleState();
                return;
            }

            // Under Always-On the search moves to other networks, and stays on the same network
            // only through a new cycle.
            var nextNetworkWithGateways = await FindNextNetworkWithAvailableGatewayAsync();
            if (nextNetworkWithGateways != null)
            {
                await _logger.LogInfoAsync($"Switching to next network: {nextNetworkWithGateways.Name}");
                _networksService.SelectedNetwork = nextNetworkWithGateways;
                _ = ConnectAsync(isNewCycle: false);
                return;
            }

            if (!HasAnyAccessibleNetwork())
            {
                EnterNoNetworkAccessState("TryNextOrFinishCycle: no accessible networks");
                return;
            }

            // Every network is exhausted but some exist: the lists are refreshed in the background
            // and the banner is shown. After 10 s a new cycle clears the exhaustion history;
            // cancelling the connect token during the wait ends the cycle instead.
            await _logger.LogInfoAsync($"All gateways in all networks are exhausted. Waiting {HealthWorkingIntervalSeconds}s before starting a new cycle.");
            _ = _networksService.RefreshAllNetworksAsync();
            OpenReconnectingBanner();
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(10), _connectCts?.Token ?? CancellationToken.None);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            _ = ConnectAsync(isNewCycle: true);
        }

        private async Task<NetworkModel> FindNextNetworkWithAvailableGatewayAsync()
        {
            // Quick-access networks come first, duplicates by id are dropped, and the current
            // network is excluded. Networks are probed one after another until the first one with
            // a usable gateway.
            var networks = _networksService.QuickAccessNetworks
                .Concat(_networksService.Networks)
                .Where(n => n != null && n.Id != CurrentNetwork?.Id)
                .GroupBy(n => n.Id)
                .Select(g => g.First())
                .ToList();

            foreach (var network in networks)
            {
                await _logger.LogInfoAsync($"Updating RTT for network {network.Name}...");
                await EnsureGatewaysProbedAsync(network);
                if (network.GetFastestGateway(_exhaustedGatewayIds) != null)
                {
                    return network;
                }
            }

            return null;
        }

        /// <summary>
        /// Any earlier banner's token is cancelled first. The message's "&lt;br&gt;" markers become
        /// newlines, and the banner is shown on the Home page only.
        /// </summary>
        private void OpenReconnectingBanner()
        {
            _reconnectingBannerCts?.SafeCancel();
            _reconnectingBannerCts = new CancellationTokenSource();
            _bannerService.OpenBanner(new BannerContext
            {
                BannerType = BannerType.Reconnecting,
                Title = NotificationText.GetText("KillSwitchReconnectTitle") ?? string.Empty,
                Message = NotificationText.GetText("KillSwitchReconnectMessage")?.Replace("<br>", Environment.NewLine) ?? string.Empty,
                ProcessingMessage = NotificationText.GetText("KillSwitchReconnectProcessingMessage"),
                DisplayScope = [ApplicationPage.Home],
                CancellationToken = _reconnectingBannerCts.Token
            });
        }

        /// <summary>
        /// Does nothing when no banner was opened here, so repeated calls do not close some other
        /// banner through CloseBanner.
        /// </summary>
        private void CloseReconnectingBanner()
        {
            if (_reconnectingBannerCts == null)
                return;
            _reconnectingBannerCts.SafeCancel();
            _reconnectingBannerCts = null;
            _bannerService.CloseBanner();
        }

        /// <summary>
        /// Checks only that a network list is non-empty, not that any gateway in it is usable.
        /// </summary>
        private bool HasAnyAccessibleNetwork()
        {
            return _networksService.Networks.Count > 0 || _networksService.QuickAccessNetworks.Count > 0;
        }

        // Poll while in the no-access state (Always-On only) so a newly granted network is noticed and connected to.
        private void StartNoNetworkPoll()
        {
            _noNetworkPollCts?.SafeCancel();
            if (!_configurationService.AlwaysOnVpn)
            {
                return;
            }
            var cts = _noNetworkPollCts = new CancellationTokenSource();
            _ = Task.Run(async () =>
            {
                try
                {
                    do
                    {
                        await Task.Delay(TimeSpan.FromSeconds(NoNetworkPollSeconds), cts.Token);
                        if (!_configurationService.AlwaysOnVpn
                            || _authService.State != AuthState.Ok
                            || State != ConnectionState.Disconnected)
                        {
                            return;
                        }
                        await _networksService.RefreshAllNetworksAsync();
                        if (cts.IsCancellationRequested)
                        {
                            return;
                        }
                    }
                    while (!HasAnyAccessibleNetwork());

                    await _logger.LogInfoAsync("No-access poll: a network with an active gateway is back — reconnecting (Always-On)");
                    if (!IsCurrentRouterTrusted(_configurationService))
                    {
                        _ = ConnectAsync();
                    }
                }
                catch (OperationCanceledException) { }
                catch (Exception ex)
                {
                    _ = _logger.LogErrorAsync($"No-access poll failed: {ex.GetFullMessage()}");
                }
            });
        }

        // Disconnected with no accessible network: stop cycling and wait for a network to be granted.
        private void EnterNoNetworkAccessState(string reason)
        {
            StartNoNetworkPoll();
            _logger.LogInfoAsync($"No accessible networks ({reason}). Showing no-access placeholder; not reconnecting until a network is granted.");
            CloseReconnectingBanner();
            _connectCts?.SafeCancel();
            IsReconnecting = false;
            ClearGatewayCycleState();
            CurrentNetwork = null;
            if (_state != ConnectionState.Disconnected)
            {
                State = ConnectionState.Disconnected;
            }
            else
            {
                ConnectionStateChanged?.Invoke(this, ConnectionState.Disconnected);
            }
        }

        /// <summary>
        /// Turning Always-On on lifts the halt. Turning it off while a cycle or banner is active
        /// stops the cycle: the backing field is written directly and ConnectionStateChanged is
        /// raised by hand, so the event fires even when the state already reads Disconnected;
        /// PropertyChanged is not raised here.
        /// </summary>
        private void OnAlwaysOnParametersChanged(object sender, string e)
        {
            if (_configurationService.AlwaysOnVpn)
            {
                _autoReconnectHalted = false;
            }

            if (!_configurationService.AlwaysOnVpn)
            {
                if (IsReconnecting || _reconnectingBannerCts != null)
                {
                    CloseReconnectingBanner();
                    _connectCts?.SafeCancel();
                    IsReconnecting = false;
                    _state = ConnectionState.Disconnected;
                    ConnectionStateChanged?.Invoke(this, ConnectionState.Disconnected);
                    ClearGatewayCycleState();
                }
            }
        }
    }
}
