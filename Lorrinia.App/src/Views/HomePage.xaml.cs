/*
 * Gives the home page its HomeViewModel from the service locator as data context, set before the
 * markup loads.
 */
using Lorrinia.App.Views.Common;
using Lorrinia.Services;
using Lorrinia.ViewModels.Views;

namespace Lorrinia.App.Views;

public partial class HomePage : BasePage
{
    public HomePage() {
        DataContext = ServiceLocator.GetService<HomeViewModel>();
        InitializeComponent();
    }
}
