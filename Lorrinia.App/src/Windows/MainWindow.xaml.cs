/*
 * Hosts the app's page content bound to AppViewModel, swapping pages through two frames so the
 * outgoing page can animate out. Closing only hides the window, and App watches that to switch
 * tray clicks to the minimized window. The window can be dragged by pressing the left button on it
 * and is pulled back inside the screen's working area when the drag ends. On load it opens Home
 * when signed in and Login otherwise.
 */
using System.Windows;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Interop;
using Lorrinia.App.Utilities;
using Lorrinia.App.Views;
using Lorrinia.App.Views.Common;
using Lorrinia.Entities.Enums;
using Lorrinia.Entities.EventArgs;
using Lorrinia.Services;
using Lorrinia.ViewModels.Common;
namespace Lorrinia.App.Windows;

/// <summary>
/// Interaction logic for MainWindow.xaml
/// </summary>
public partial class MainWindow : Window
{
    private AppViewModel _viewModel;

    public MainWindow() {
        _viewModel = ViewModelLocator.Instance.AppViewModel;
        _viewModel.PageChanged += OnPageChanged;
        DataContext = _viewModel;

        MouseLeftButtonDown += OnMouseLeftButtonDown;
        MouseLeftButtonUp += OnMouseLeftButtonUp;

        // Cancelling the close keeps the window and its view model alive; it is hidden instead,
        // and App's visibility handler then selects the minimized window for the next tray click.
        Closing += (sender, e) => {
            e.Cancel = true;
            Hide();
        };

        _viewModel.Init(this);
        InitializeComponent();
    }

    /// <summary>
    /// Shows and activates first, so the sidebar command runs with the window visible; any action
    /// other than Quit or SignOut only shows the window.
    /// </summary>
    public void Show(string action) {
        Show();
        Activate();
        if (action == "Quit") _viewModel.SidebarViewModel.QuitCommand.Execute(null);
        else if (action == "SignOut") _viewModel.SidebarViewModel.SignOutCommand.Execute(null);
    }

    public void Show(ApplicationPage page) {
        _viewModel.GoToPage(page);
        Show();
        Activate();
    }

    /// <summary>
    /// Dispatcher.Invoke lets the page change be raised from any thread. The new view goes into
    /// NewPageFrame, and the previous content moves to OldPageFrame and is flagged to animate out.
    /// </summary>
    private void OnPageChanged(object? sender, PageChangedEventArgs<ApplicationPage> e) {
        System.Windows.Application.Current.Dispatcher.Invoke(() => {
            var oldContent = NewPageFrame.Content;
            NewPageFrame.Content = ViewMapper.GetView(e.NewPage);
            OldPageFrame.Content = oldContent;
            if (oldContent is BasePage oldPage) {
                oldPage.ShouldAnimateOut = true;
            }
        });
    }
    private void OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
        if (e.ChangedButton == MouseButton.Left)
            DragMove();
    }

    /// <summary>
    /// Example at 150% scale: a 1920×1040 working area becomes 1280×693.3 units, so a window with
    /// Left 1200 and Width 200 ends at 1400 and Left becomes 1080. If a window is wider than the
    /// area, the right-edge rule runs last and wins.
    /// </summary>
    private void OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e) {
        // The working area is in device pixels; Left, Top, Width and Height are in device-independent units.
        var area = Screen.FromHandle(new WindowInteropHelper(this).Handle).WorkingArea;
        var dpi = System.Windows.Media.VisualTreeHelper.GetDpi(this);
        var screen = new Rect(area.Left / dpi.DpiScaleX, area.Top / dpi.DpiScaleY, area.Width / dpi.DpiScaleX, area.Height / dpi.DpiScaleY);
        var left = Left;
        var top = Top;
        var right = left + Width;
        var bottom = top + Height;

        if (left < screen.Left) Left = screen.Left;
        if (top < screen.Top) Top = screen.Top;
        if (right > screen.Right) Left = screen.Right - Width;
        if (bottom > screen.Bottom) Top = screen.Bottom - Height;
    }

    /// <summary>
    /// Only AuthState.Ok opens Home; every other state opens Login.
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs e) {
        var state = ServiceLocator.GetAuthService().State;
        switch(state) {
            case AuthState.Ok:
                ViewModelLocator.Instance.AppViewModel.GoToPage(ApplicationPage.Home);
                break;
            default:
                ViewModelLocator.Instance.AppViewModel.GoToPage(ApplicationPage.Login);
                break;
        }
    }
    private void OnMinimizeClick(object sender, RoutedEventArgs e) {
        WindowState = WindowState.Minimized;
    }

    /// <summary>
    /// Hides rather than closes, so the app stays in the tray.
    /// </summary>
    private void OnCloseClick(object sender, RoutedEventArgs e) {
        Hide();
    }
}
