/*
 * Takes the page from the auth service's state once when built, then again on each
 * AuthStateChanged; Pending and every other state that isn't Ok show Login.
 */
using Lorrinia.Entities.Enums;
using Lorrinia.Entities.Services;
using Lorrinia.ViewModels.Minimized;

namespace Lorrinia.ViewModels.Common;

/// <summary>
/// The compact window's view model: its page follows the auth state, Main when signed in and Login
/// otherwise.
/// </summary>
public class MinimizedAppViewModel : BaseViewModel
{
    private MinimizedApplicationPage _currentPage;

    public MinimizedApplicationPage CurrentPage
    {
        get => _currentPage;
        private set
        {
            // Setting the same page again raises no PropertyChanged, so a repeated state such as a
            // second None leaves the view untouched.
            if (_currentPage != value)
            {
                _currentPage = value;
                OnPropertyChanged();
            }
        }
    }

    public LoginViewModel LoginViewModel { get; }

    public MainViewModel MainViewModel { get; }

    public MinimizedAppViewModel(IAuthService authService, LoginViewModel loginViewModel, MainViewModel mainViewModel)
    {
        LoginViewModel = loginViewModel;
        MainViewModel = mainViewModel;
        // Read now, since the service may already be signed in; the handler below only sees later
        // changes.
        CurrentPage = GetPage(authService.State);
        authService.AuthStateChanged += (s, e) => CurrentPage = GetPage(e.State);
    }

    private static MinimizedApplicationPage GetPage(AuthState state)
        => state == AuthState.Ok ? MinimizedApplicationPage.Main : MinimizedApplicationPage.Login;
}
