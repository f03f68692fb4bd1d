using System.Windows;
using System.Windows.Media;

namespace Lorrinia.SharedResources.Styles;

/// <summary>
/// Points every Inter font-family resource key used across the app XAML at the system font.
/// </summary>
public static class FontLoader
{
    private const string SystemFamilyName = "Segoe UI";

    /// <summary>
    /// Returns false when there is no Application. Replaces app-level resources, so StaticResource
    /// lookups that already resolved keep the old font.
    /// </summary>
    public static bool Apply()
    {
        Application app = Application.Current;
        if (app is null)
            return false;

        var family = new FontFamily(SystemFamilyName);
        foreach (string key in Keys)
        {
            app.Resources[key] = family;
        }
        return true;
    }

    /// <summary>
    /// Every weight key maps to the same family, so the weight comes from each style's FontWeight.
    /// </summary>
    private static readonly string[] Keys =
    {
        "Inter",
        "InterLight",
        "InterRegular",
        "InterMedium",
        "InterSemiBold",
        "InterBold",
        "InterExtraBold"
    };
}
