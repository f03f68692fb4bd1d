/*
 * Gives the settings page its SettingsViewModel from the service locator, assigned before
 * InitializeComponent loads the markup.
 */
using Lorrinia.App.Views.Common;
using Lorrinia.Services;
using Lorrinia.ViewModels.Settings;

namespace Lorrinia.App.Views;

public partial class SettingsPage : BasePage
{
    public SettingsPage() {
        DataContext = ServiceLocator.GetService<SettingsViewModel>();
        InitializeComponent();
    }
}
