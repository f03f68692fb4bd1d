/*
 * Gives the support page its SupportViewModel from the service locator, assigned before
 * InitializeComponent loads the markup.
 */
using Lorrinia.App.Views.Common;
using Lorrinia.Services;
using Lorrinia.ViewModels.Views;

namespace Lorrinia.App.Views;

public partial class SupportPage : BasePage
{
    public SupportPage() {
        DataContext = ServiceLocator.GetService<SupportViewModel>();
        InitializeComponent();
    }
}
