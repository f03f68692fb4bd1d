using System.Windows;
using Lorrinia.App.Windows;
using Lorrinia.Entities.Enums;
using Lorrinia.ViewModels.Common;

namespace Lorrinia.App.Views;

/// <summary>
/// The compact tray window: sign-in, or the networks to connect to. Anything more opens the main
/// window, which this window hides for.
/// </summary>
public partial class MinimizedWindow : Window
{
    private readonly MainWindow _mainWindow;

    public MinimizedWindow(MainWindow mainWindow) {
        _mainWindow = mainWindow;
        DataContext = ViewModelLocator.Instance.MinimizedAppViewModel;

        // The app shows this same window again from the tray, so closing only hides it.
        Closing += (sender, e) => {
            e.Cancel = true;
            Hide();
        };
        // Kept in the work area's bottom-right corner, by the tray, as its height follows the page.
        SizeChanged += (sender, e) => {
            Left = SystemParameters.WorkArea.Right - ActualWidth;
            Top = SystemParameters.WorkArea.Bottom - ActualHeight;
        };

        InitializeComponent();
    }

    private void OnOpenClick(object sender, RoutedEventArgs e) {
        Hide();
        _mainWindow.Show();
        _mainWindow.Activate();
    }

    private void OnQuitClick(object sender, RoutedEventArgs e) {
        Hide();
        _mainWindow.Show("Quit");
    }

    private void OnSignOutClick(object sender, RoutedEventArgs e) {
        Hide();
        _mainWindow.Show("SignOut");
    }

    private void OnSettingsClick(object sender, RoutedEventArgs e) {
        Hide();
        _mainWindow.Show(ApplicationPage.Settings);
    }
}
