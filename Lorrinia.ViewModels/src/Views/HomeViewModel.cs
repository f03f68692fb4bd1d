using System.Windows.Input;
using Lorrinia.Entities;
using Lorrinia.Entities.Services;
using Lorrinia.ViewModels.Common;

namespace Lorrinia.ViewModels.Views;

/// <summary>
/// The home page binds the services directly (they raise PropertyChanged): the selected network,
/// the connection state and the IPs; the button connects or disconnects the selected network.
/// </summary>
public class HomeViewModel : BaseViewModel
{
    public INetworksService NetworksService { get; }

    public IVpnService VpnService { get; }

    public IIpService IpService { get; }

    public ICommand ConnectDisconnectCommand { get; }

    public HomeViewModel(INetworksService networksService, IVpnService vpnService, IIpService ipService)
    {
        NetworksService = networksService;
        VpnService = vpnService;
        IpService = ipService;
        ConnectDisconnectCommand = new RelayCommand(() => NetworksService.ConnectDisconnectNetwork(NetworksService.SelectedNetwork));
    }
}
