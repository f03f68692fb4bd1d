using Lorrinia.Entities.Services;
using Lorrinia.ViewModels.Common;

namespace Lorrinia.ViewModels.Settings;

/// <summary>
/// The General tab passes the configuration's settings through; a "SetByAdmin" flag is true where
/// the admin's config does not let the user change that setting.
/// </summary>
public class GeneralViewModel : BaseViewModel
{
    private readonly IConfigurationService _configurationService;

    public bool ConnectOnLaunch { get => _configurationService.ConnectOnLaunch; set => _configurationService.ConnectOnLaunch = value; }
    public bool Notifications { get => _configurationService.Notifications; set => _configurationService.Notifications = value; }
    public bool AutomaticUpdates { get => _configurationService.AutomaticUpdates; set => _configurationService.AutomaticUpdates = value; }
    public bool CrashReport { get => _configurationService.CrashReport; set => _configurationService.CrashReport = value; }

    public bool IsConnectOnLaunchSetByAdmin => _configurationService.UserConfig?.ConnectOnLaunch?.CanUserChange == false;
    public bool IsNotificationsSetByAdmin => _configurationService.UserConfig?.ConnectDisconnectNotification?.CanUserChange == false;
    public bool IsAutomaticUpdatesSetByAdmin => _configurationService.UserConfig?.WindowsConfig?.AgentUpdate?.CanUserChange == false;
    public bool IsCrashReportSetByAdmin => _configurationService.UserConfig?.CrashReport?.CanUserChange == false;

    /// <summary>
    /// Any change, including a new user config, refreshes every binding of the tab.
    /// </summary>
    public GeneralViewModel(IConfigurationService configurationService)
    {
        _configurationService = configurationService;
        _configurationService.PropertyChanged += (s, e) => OnPropertyChanged(string.Empty);
    }
}
