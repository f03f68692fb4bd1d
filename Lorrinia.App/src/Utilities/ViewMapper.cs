using Lorrinia.App.Views;
using Lorrinia.Entities.Enums;

namespace Lorrinia.App.Utilities;

/// <summary>
/// Maps each application page to its view. A new view is made on every call, because the window
/// keeps the old page in a second frame while it fades out, and one page cannot sit in both.
/// </summary>
public static class ViewMapper
{
    public static object GetView(ApplicationPage page) {
        return page switch {
            ApplicationPage.Login => new LoginPage(),
            ApplicationPage.Splash => new SplashPage(),
            ApplicationPage.Home => new HomePage(),
            ApplicationPage.Networks => new NetworksPage(),
            ApplicationPage.Support => new SupportPage(),
            ApplicationPage.Settings => new SettingsPage(),
            _ => throw new ArgumentOutOfRangeException(nameof(page), page, null)
        };
    }
}
