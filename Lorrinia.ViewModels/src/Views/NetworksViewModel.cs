using System.Windows.Input;
using Lorrinia.Entities;
using Lorrinia.Entities.Models.Network;
using Lorrinia.Entities.Services;
using Lorrinia.ViewModels.Common;

namespace Lorrinia.ViewModels.Views;

/// <summary>
/// The networks page binds the service's lists (QuickAccessNetworks, Networks); a click on a
/// network connects to it, or disconnects it when it is the one in use.
/// </summary>
public class NetworksViewModel : BaseViewModel
{
    public INetworksService NetworksService { get; }

    public ICommand NetworkClickCommand { get; }

    public NetworksViewModel(INetworksService networksService)
    {
        NetworksService = networksService;
        NetworkClickCommand = new RelayCommand(parameter => NetworksService.ConnectDisconnectNetwork(parameter as NetworkModel));
    }
}
