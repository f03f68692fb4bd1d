/*
 * Gives the networks page its NetworksViewModel from the service locator, set before the page's
 * markup is loaded.
 */
using Lorrinia.App.Views.Common;
using Lorrinia.Services;
using Lorrinia.ViewModels.Views;

namespace Lorrinia.App.Views;

public partial class NetworksPage : BasePage
{
    public NetworksPage() {
        DataContext = ServiceLocator.GetService<NetworksViewModel>();
        InitializeComponent();
    }
}
