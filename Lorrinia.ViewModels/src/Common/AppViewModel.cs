using System.Windows;
using Lorrinia.Entities.Enums;
using Lorrinia.Entities.EventArgs;
using Lorrinia.Entities.Services;
using Lorrinia.Services;
using Lorrinia.ViewModels.Components;

namespace Lorrinia.ViewModels.Common;

/// <summary>
/// The main window's view model: page navigation, the sidebar, banner and notification strip, and
/// the application's shutdown.
/// </summary>
public class AppViewModel : BaseViewModel
{
    private readonly IDialogService _dialogService;
    private Task? _shutdownTask;

    public event EventHandler<PageChangedEventArgs<ApplicationPage>>? PageChanged;

    public SidebarViewModel SidebarViewModel { get; }

    public BannerViewModel BannerViewModel { get; }

    public NotificationViewModel NotificationViewModel { get; }

    /// <summary>
    /// Nothing else navigates on sign-in or sign-out, so the auth state drives the page here.
    /// </summary>
    public AppViewModel(IAuthService authService, IConfigurationService configurationService, IDialogService dialogService,
        BannerViewModel bannerViewModel, NotificationViewModel notificationViewModel)
    {
        _dialogService = dialogService;
        BannerViewModel = bannerViewModel;
        NotificationViewModel = notificationViewModel;
        SidebarViewModel = new SidebarViewModel(this, authService, configurationService, dialogService);
        authService.AuthStateChanged += OnAuthStateChanged;
    }

    /// <summary>
    /// Called before the window's InitializeComponent, so it only sets the dialogs' owner and
    /// raises no PageChanged.
    /// </summary>
    public void Init(Window owner)
    {
        _dialogService.Init(owner);
    }

    public void GoToPage(ApplicationPage page)
    {
        BannerViewModel.PageChangingCallback(page);
        PageChanged?.Invoke(this, new PageChangedEventArgs<ApplicationPage>(page));
    }

    /// <summary>
    /// Called from the tray, the single-instance port and OnExit, so the first call's task is kept
    /// and returned again. OnExit blocks the UI thread on it, so the services are released on the
    /// thread pool; the application is then ended on the dispatcher whether or not that succeeded.
    /// </summary>
    public Task Shutdown()
    {
        return _shutdownTask ??= Task.Run(ServiceLocator.ReleaseAsync)
            .ContinueWith(_ => Application.Current.Dispatcher.BeginInvoke(new Action(Application.Current.Shutdown)));
    }

    private void OnAuthStateChanged(object? sender, AuthStateChangedEventArgs e)
    {
        if (e.State == AuthState.Ok)
        {
            GoToPage(ApplicationPage.Home);
        }
        else if (e.State == AuthState.None)
        {
            GoToPage(ApplicationPage.Login);
        }
    }
}
