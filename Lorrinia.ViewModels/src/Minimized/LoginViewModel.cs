using Lorrinia.Entities.Services;

namespace Lorrinia.ViewModels.Minimized;

/// <summary>
/// The compact window's sign-in view; the same commands as the full-window page.
/// </summary>
public class LoginViewModel : Views.LoginViewModel
{
    public LoginViewModel(IAuthService authService) : base(authService)
    {
    }
}
