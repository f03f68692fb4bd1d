using Lorrinia.Entities.Services;
using Lorrinia.ViewModels.Common;

namespace Lorrinia.ViewModels.Views;

/// <summary>
/// The networks page binds the service's lists (QuickAccessNetworks, Networks) and its
/// SelectedNetwork, two-way, for the selection.
/// </summary>
public class NetworksViewModel : BaseViewModel
{
    public INetworksService NetworksService { get; }

    public NetworksViewModel(INetworksService networksService)
    {
        NetworksService = networksService;
    }
}
