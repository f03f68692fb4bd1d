using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Lorrinia.Entities;
using Lorrinia.Entities.Enums;
using Lorrinia.Entities.Models.Network;
using Lorrinia.Entities.Services;
using Lorrinia.Infrastructure.Extensions;
using Lorrinia.Services;
using Lorrinia.ViewModels.Common;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;

namespace Lorrinia.ViewModels.Minimized;

/// <summary>
/// ViewModel for the main application page.
/// Manages network lists, VPN connection state, and network selection.
/// Handles network connection/disconnection, filtering, and UI visibility logic.
/// </summary>
public class MainViewModel : BaseViewModel
{
    private bool _isPopupOpened;
    private IAuthService _authService;
    private IConfigurationService _configurationService;
    private IAlwaysOnService _alwaysOnService;
    private ObservableCollection<NetworkModel> _networks;
    private ObservableCollection<NetworkModel> _filteredNetworks;
    private readonly ConditionalWeakTable<NetworkModel, object> _subscribedNetworks = new();

    /// <summary>
    /// Indicates whether the popup is currently opened.
    /// </summary>
    public bool IsPopupOpened
    {
        get => _isPopupOpened;
        set
        {
            if (_isPopupOpened != value)
            {
                _isPopupOpened = value;
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// Determines if the connection block is visible based on the VPN state.
    /// </summary>
    public bool IsConnectionBlockVisible
    {
        get
        {
            return VpnService.State != ConnectionState.Disconnected || VpnService.IsReconnecting;
        }
    }

    /// <summary>
    /// Bound by the view to show the networks button; it is raised again by FilterNetworks each
    /// time the filtered list is rebuilt.
    /// </summary>
    public bool NetworksButtonVisible => FilteredNetworks.Count > 0;

    /// <summary>
    /// The button stays enabled unless all three hold: always-on or automatic Wi-Fi security is
    /// configured, the service connected forcibly, and the VPN is not disconnected. Any one false
    /// condition re-enables it.
    /// </summary>
    public bool IsButtonEnabled
        => (!_configurationService.AlwaysOnVpn && !_configurationService.AutomaticWiFiSecurity)
        || !_alwaysOnService.ConnectedForcibly
        || VpnService.State == ConnectionState.Disconnected;

    /// <summary>
    /// Command to handle network click events (connect/disconnect).
    /// </summary>
    public ICommand NetworkClickCommand { get; init; }

    /// <summary>
    /// Command to disconnect the current network.
    /// </summary>
    public ICommand DisconnectNetworkCommand { get; init; }

    /// <summary>
    /// Service for managing VPN connection.
    /// </summary>
    public IVpnService VpnService { get; init; }

    /// <summary>
    /// Service for managing network lists and actions.
    /// </summary>
    public INetworksService NetworksService { get; init; }

    /// <summary>
    /// Service for IP address and region management.
    /// </summary>
    public IIpService IpService { get; init; }

    /// <summary>
    /// Collection of all networks.
    /// </summary>
    public ObservableCollection<NetworkModel> Networks
    {
        get => _networks;
        set
        {
            if (_networks != value)
            {
                _networks = value;
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// Collection of filtered networks based on gateway activity and RTT.
    /// </summary>
    public ObservableCollection<NetworkModel> FilteredNetworks
    {
        get => _filteredNetworks;
        private set
        {
            if (_filteredNetworks != value)
            {
                _filteredNetworks = value;
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="MainViewModel"/> class.
    /// Subscribes to service events and updates the networks collection.
    /// </summary>
    public MainViewModel()
    {
        Networks = [];
        FilteredNetworks = [];
        _authService = ServiceLocator.GetAuthService();
        _configurationService = ServiceLocator.GetConfigurationService();
        _alwaysOnService = ServiceLocator.GetAlwaysOnService();
        NetworksService = ServiceLocator.GetNetworksService();
        VpnService = ServiceLocator.GetVpnService();
        IpService = ServiceLocator.Provider.GetRequiredService<IIpService>();
        NetworkClickCommand = new RelayCommand(OnNetworkClick);
        DisconnectNetworkCommand = new RelayCommand(DisconnectCurrentNetwork);

        // IsButtonEnabled is computed, so each input it reads raises its change here; dropping one
        // of these handlers leaves the button state stale.
        _alwaysOnService.ForcibleStateChanged += (s, e) => OnPropertyChanged(nameof(IsButtonEnabled));
        _configurationService.AlwaysOnParametersChanged += (s, e) => OnPropertyChanged(nameof(IsButtonEnabled));

        // Both computed properties read VpnService.State, so both are re-raised on every state
        // change.
        VpnService.ConnectionStateChanged += (s, e) =>
        {
            OnPropertyChanged(nameof(IsButtonEnabled));
            OnPropertyChanged(nameof(IsConnectionBlockVisible));
        };
        // Any change to either source list rebuilds Networks from scratch instead of applying the
        // delta.
        NetworksService.QuickAccessNetworks.CollectionChanged += (s, e) => UpdateNetworks();
        NetworksService.Networks.CollectionChanged += (s, e) => UpdateNetworks();
        // Wires gateways of networks that already exist before the first UpdateNetworks;
        // UpdateNetworks then skips the networks already subscribed.
        SubscribeToNetworkEvents();
        UpdateNetworks();
    }

    /// <summary>
    /// Subscribes to PropertyChanged events of all networks and their gateways to update the filtered list.
    /// </summary>
    private void SubscribeToNetworkEvents()
    {
        // Quick-access networks come first, matching the order UpdateNetworks uses to fill
        // Networks.
        foreach (var network in NetworksService.QuickAccessNetworks.Concat(NetworksService.Networks))
        {
            SubscribeToNetworkGatewayEvents(network);
        }
    }

    /// <summary>
    /// Subscribes to gateway changes for a given network.
    /// </summary>
    /// <param name="network">The network to subscribe to.</param>
    private void SubscribeToNetworkGatewayEvents(NetworkModel network)
    {
        // Each network is wired once, however often UpdateNetworks rebuilds the list; the table
        // holds networks weakly, so ones dropped from the lists are still collected.
        if (network == null || !_subscribedNetworks.TryAdd(network, network))
        {
            return;
        }

        network.Gateways.CollectionChanged += (s, e) =>
        {
            // Runs for any gateway change, including removals, so a network whose last active
            // gateway goes away drops out of the filtered list.
            FilterNetworks();
            if (e.NewItems != null)
            {
                foreach (var gateway in e.NewItems)
                {
                    if (gateway is INotifyPropertyChanged npc)
                    {
                        npc.PropertyChanged += (sender, args) =>
                        {
                            // Only a round-trip time change refilters; other gateway property
                            // changes are ignored.
                            if (args.PropertyName == nameof(Entities.DTOs.Networks.Gateway.RoundtripTime))
                            {
                                FilterNetworks();
                            }
                        };
                    }
                }
            }
        };

        // Gateways present before subscription get no CollectionChanged notification, so they are
        // wired directly here.
        foreach (var gateway in network.Gateways)
        {
            if (gateway is INotifyPropertyChanged npc)
            {
                npc.PropertyChanged += (sender, args) =>
                {
                    if (args.PropertyName == nameof(Entities.DTOs.Networks.Gateway.RoundtripTime))
                    {
                        FilterNetworks();
                    }
                };
            }
        }
    }

    /// <summary>
    /// Updates the Networks collection from QuickAccessNetworks and Networks services.
    /// Also subscribes to gateway events and filters the list.
    /// </summary>
    private void UpdateNetworks()
    {
        // Source collections may raise events off the UI thread; Invoke runs the rebuild
        // synchronously on the dispatcher because ObservableCollection bound to WPF must be
        // changed there.
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            Networks.Clear();
            foreach (var network in NetworksService.QuickAccessNetworks.Concat(NetworksService.Networks))
            {
                Networks.Add(network);
                SubscribeToNetworkGatewayEvents(network);
            }
            FilterNetworks();
        });
    }

    /// <summary>
    /// Filters networks to show only those with at least one active gateway.
    /// Updates the FilteredNetworks collection.
    /// </summary>
    private void FilterNetworks()
    {
        // A new collection is assigned rather than mutated, so the setter raises FilteredNetworks
        // and bindings swap the whole list.
        System.Windows.Application.Current.Dispatcher.Invoke(() => 
        {
            FilteredNetworks = new ObservableCollection<NetworkModel>(
            Networks.Where(network => network.Gateways != null && network.Gateways.Any(g => g.IsActive())));
            OnPropertyChanged(nameof(NetworksButtonVisible));
        });
    }

    /// <summary>
    /// Disconnects the current network and updates the service state.
    /// </summary>
    private void DisconnectCurrentNetwork()
    {
        // The disconnect event is raised before the disconnect call, so listeners see it while the
        // connection still exists.
        VpnService.InvokeDisconnectEvent(this);
        VpnService.Disconnect();
    }

    /// <summary>
    /// Handles network click events and executes disconnection or connect/disconnect actions.
    /// </summary>
    /// <param name="parameter">The clicked network as a parameter.</param>
    private void OnNetworkClick(object parameter)
    {
        if (parameter is NetworkModel network)
        {
            // While the connection was forced on, clicking an active network does nothing, so the
            // user cannot turn off an enforced connection from the list.
            if (_alwaysOnService.ConnectedForcibly && network.State.IsActive())
            {
                return;
            }
            NetworksService.ConnectDisconnectNetwork(network);
        }
    }
}
