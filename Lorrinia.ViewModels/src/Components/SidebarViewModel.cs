using System.Windows.Input;
using Lorrinia.Entities;
using Lorrinia.Entities.Enums;
using Lorrinia.Entities.Services;
using Lorrinia.Infrastructure.Repositories;
using Lorrinia.ViewModels.Common;
using Lorrinia.ViewModels.Dialogs;

namespace Lorrinia.ViewModels.Components;

/// <summary>
/// The sidebar: page navigation, and Quit and Sign out behind a confirm dialog that asks for the
/// admin's code as a second step when the server disables sign-out.
/// </summary>
public class SidebarViewModel : BaseViewModel
{
    private readonly AppViewModel _appViewModel;
    private readonly IAuthService _authService;
    private readonly IConfigurationService _configurationService;
    private readonly IDialogService _dialogService;
    /// <summary>
    /// Kept, so a second step still counting down after a wrong code is shown again when reopened.
    /// </summary>
    private readonly DialogContextBuilder _dialogContextBuilder = new();

    public ICommand QuitCommand { get; }

    public ICommand SignOutCommand { get; }

    /// <summary>
    /// The parameter is the ApplicationPage to show.
    /// </summary>
    public ICommand GoToPageCommand { get; }

    public SidebarViewModel(AppViewModel appViewModel, IAuthService authService, IConfigurationService configurationService, IDialogService dialogService)
    {
        _appViewModel = appViewModel;
        _authService = authService;
        _configurationService = configurationService;
        _dialogService = dialogService;
        QuitCommand = new RelayCommand(() => OpenConfirmDialog(quit: true));
        SignOutCommand = new RelayCommand(() => OpenConfirmDialog(quit: false));
        GoToPageCommand = new RelayCommand(parameter =>
        {
            if (parameter is ApplicationPage page)
            {
                _appViewModel.GoToPage(page);
            }
        });
    }

    private void OpenConfirmDialog(bool quit)
    {
        var singleStep = _configurationService.DisableSignOut != true;
        // A command of its own: reusing Quit/SignOut here would reopen the dialog.
        var confirmCommand = new RelayCommand(step => OnConfirmed(step as Step2ViewModel, quit));
        _dialogService.OpenDialog(quit
            ? _dialogContextBuilder.CreateQuitContext(confirmCommand, singleStep)
            : _dialogContextBuilder.CreateSignOutContext(confirmCommand, singleStep));
    }

    /// <summary>
    /// The dialog passes null with one step (and closes itself), or the second step on each press
    /// there. A press during the retry countdown is ignored; a wrong code restarts it.
    /// </summary>
    private async void OnConfirmed(Step2ViewModel? step, bool quit)
    {
        if (step is not null)
        {
            if (step.HasValidationError || !step.IsCodeValid)
            {
                return;
            }
            var context = await _authService.GetSignInContextAsync();
            if (!await AuthRepository.VerifySignOutCodeAsync(context, step.Code))
            {
                step.ShowValidationError();
                return;
            }
            _dialogService.CloseDialog();
        }

        if (quit)
        {
            await _appViewModel.Shutdown();
        }
        else
        {
            await _authService.SignOutAsync(true);
        }
    }
}
