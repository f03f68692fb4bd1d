using Lorrinia.Entities.Enums;
using Lorrinia.Entities.Services;
using Lorrinia.ViewModels.Common;

namespace Lorrinia.ViewModels.Settings;

/// <summary>
/// The Protocols tab: the protocols to choose from and the one in use, locked when the admin set it.
/// </summary>
public class ProtocolsViewModel : BaseViewModel
{
    private readonly IConfigurationService _configurationService;

    public VpnProtocol[] Protocols { get; } = Enum.GetValues<VpnProtocol>();

    public VpnProtocol VpnProtocol { get => _configurationService.VpnProtocol; set => _configurationService.VpnProtocol = value; }

    public bool IsProtocolLockedByAdmin => _configurationService.IsProtocolLockedByAdmin;

    public ProtocolsViewModel(IConfigurationService configurationService)
    {
        _configurationService = configurationService;
        _configurationService.PropertyChanged += (s, e) => OnPropertyChanged(string.Empty);
    }
}
