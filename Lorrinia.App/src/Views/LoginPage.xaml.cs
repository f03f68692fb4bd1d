/*
 * Gives the login page its LoginViewModel from the service locator, assigned before
 * InitializeComponent loads the markup.
 */
using Lorrinia.App.Views.Common;
using Lorrinia.Services;
using Lorrinia.ViewModels.Views;

namespace Lorrinia.App.Views;

public partial class LoginPage : BasePage
{
    public LoginPage() {
        DataContext = ServiceLocator.GetService<LoginViewModel>();
        InitializeComponent();
    }
}
