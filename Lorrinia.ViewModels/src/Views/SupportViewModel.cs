/*
 * Drives the support page's three actions. Troubleshooting first opens a consent dialog, and only
 * that dialog's confirm command starts the package build. The build sets IsProcessing around an
 * await and stores the resulting path in PackagePath; both raise change notifications for the
 * page. Each logs request opens a new window, and the guide opens a link.
 */
using System.Windows.Input;
using Lorrinia.Entities;
using Lorrinia.Entities.Services;
using Lorrinia.Infrastructure.Constants;
using Lorrinia.Infrastructure.Utilities;
using Lorrinia.Services;
using Lorrinia.SharedResources.UserControls.Dialogs;
using Lorrinia.ViewModels.Common;
using Lorrinia.ViewModels.Dialogs;

namespace Lorrinia.ViewModels.Views;

/// <summary>
/// The support page: the troubleshooting package (after the consent dialog), the log viewer and the
/// user guide.
/// </summary>
public class SupportViewModel : BaseViewModel
{
    private readonly IDialogService _dialogService;
    private readonly DialogContextBuilder _dialogContextBuilder = new();
    private bool _isProcessing;
    private string? _packagePath;

    /// <summary>
    /// True while the package is being built.
    /// </summary>
    public bool IsProcessing
    {
        get => _isProcessing;
        private set
        {
            _isProcessing = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// The last package written, for the page to show.
    /// </summary>
    public string? PackagePath
    {
        get => _packagePath;
        private set
        {
            _packagePath = value;
            OnPropertyChanged();
        }
    }

    public ICommand TroubleshootingCommand { get; }

    public ICommand OpenLogsCommand { get; }

    public ICommand OpenUserGuideCommand { get; }

    public SupportViewModel(IDialogService dialogService)
    {
        _dialogService = dialogService;
        // The build command is created for each dialog, so BuildSupportPackage runs only when the
        // dialog confirms, never from this command itself.
        TroubleshootingCommand = new RelayCommand(() => _dialogService.OpenDialog(
            _dialogContextBuilder.CreateTroubleshootingContext(new RelayCommand(BuildSupportPackage))));
        OpenLogsCommand = new RelayCommand(() => new LogsWindow().Show());
        OpenUserGuideCommand = new RelayCommand(() => ProcessUtility.OpenUrl(ApplicationConstants.UserGuideLink));
    }

    private async void BuildSupportPackage()
    {
        IsProcessing = true;
        try
        {
            PackagePath = await new SupportPackageBuilder().BuildAsync();
        }
        finally
        {
            // Reset in finally, so the page leaves its busy state even when the build throws;
            // PackagePath then keeps its earlier value.
            IsProcessing = false;
        }
    }
}
