/*
 * Groups the three settings tabs for the page to bind. Each tab is passed in already built and
 * keeps its own subscription to the configuration service, so this class adds no state or events
 * of its own.
 */
using Lorrinia.ViewModels.Common;

namespace Lorrinia.ViewModels.Settings;

/// <summary>
/// The settings page: the three tabs' view models.
/// </summary>
public class SettingsViewModel : BaseViewModel
{
    public GeneralViewModel GeneralViewModel { get; }

    public NetworkViewModel NetworkViewModel { get; }

    public ProtocolsViewModel ProtocolsViewModel { get; }

    public SettingsViewModel(GeneralViewModel generalViewModel, NetworkViewModel networkViewModel, ProtocolsViewModel protocolsViewModel)
    {
        GeneralViewModel = generalViewModel;
        NetworkViewModel = networkViewModel;
        ProtocolsViewModel = protocolsViewModel;
    }
}
