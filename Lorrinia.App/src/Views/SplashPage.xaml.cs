/*
 * Gives the splash page its SplashViewModel from the service locator, set before the page's markup
 * is loaded.
 */
using Lorrinia.App.Views.Common;
using Lorrinia.Services;
using Lorrinia.ViewModels.Views;

namespace Lorrinia.App.Views;

public partial class SplashPage : BasePage
{
    public SplashPage() {
        DataContext = ServiceLocator.GetService<SplashViewModel>();
        InitializeComponent();
    }
}
