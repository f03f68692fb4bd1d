using System.Windows.Input;
using Lorrinia.Entities;
using Lorrinia.Entities.Services;
using Lorrinia.ViewModels.Common;

namespace Lorrinia.ViewModels.Views;

/// <summary>
/// The sign-in page: both commands open the browser, and the sign-in result comes back through the
/// URI scheme.
/// </summary>
public class LoginViewModel : BaseViewModel
{
    public ICommand SignInCommand { get; }

    public ICommand SignUpCommand { get; }

    public LoginViewModel(IAuthService authService)
    {
        SignInCommand = new RelayCommand(() => authService.OpenSignInWindowAsync());
        SignUpCommand = new RelayCommand(authService.OpenSignUpWindow);
    }
}
