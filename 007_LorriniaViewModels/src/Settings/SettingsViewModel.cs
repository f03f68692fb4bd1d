using System.Windows.Input;
using Lorrinia.Entities;
using Lorrinia.Entities.Enums;
using Lorrinia.ViewModels.Common;

namespace Lorrinia.ViewModels.Settings;

/// <summary>
/// The settings page: the tab shown and the three tabs' view models.
/// </summary>
public class SettingsViewModel : BaseViewModel
{
    private ApplicationSettingsPage _currentPage;

    public ApplicationSettingsPage CurrentPage
    {
        get => _currentPage;
        set
        {
            if (_currentPage != value)
            {
                _currentPage = value;
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// The parameter is the ApplicationSettingsPage to show.
    /// </summary>
    public ICommand SelectPageCommand { get; }

    public GeneralViewModel GeneralViewModel { get; }

    public NetworkViewModel NetworkViewModel { get; }

    public ProtocolsViewModel ProtocolsViewModel { get; }

    public SettingsViewModel(GeneralViewModel generalViewModel, NetworkViewModel networkViewModel, ProtocolsViewModel protocolsViewModel)
    {
        GeneralViewModel = generalViewModel;
        NetworkViewModel = networkViewModel;
        ProtocolsViewModel = protocolsViewModel;
        SelectPageCommand = new RelayCommand(parameter =>
        {
            if (parameter is ApplicationSettingsPage page)
            {
                CurrentPage = page;
            }
        });
    }
}
